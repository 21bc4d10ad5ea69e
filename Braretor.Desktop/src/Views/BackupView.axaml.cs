/*
 * Code-behind of the backup view that only loads its markup.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
    }
}
