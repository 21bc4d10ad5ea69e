/*
 * Code-behind whose only work is loading the markup of the debts tab.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

/// <summary>Вкладка «Долги».</summary>
public partial class DebtsView : UserControl
{
    public DebtsView()
    {
        InitializeComponent();
    }
}
