/*
 * Code-behind whose only work is loading the markup of the database service view.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

public partial class DbServiceView : UserControl
{
    public DbServiceView()
    {
        InitializeComponent();
    }
}
