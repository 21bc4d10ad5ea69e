/*
 * Code-behind whose only work is loading the markup of the goals view.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

public partial class GoalsView : UserControl
{
    public GoalsView()
    {
        InitializeComponent();
    }
}
