/*
 * Code-behind whose only work is loading the markup of the dashboard view.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
