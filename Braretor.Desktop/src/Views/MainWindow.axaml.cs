/*
 * Code-behind for the main window; its constructor only loads the XAML-defined layout.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
