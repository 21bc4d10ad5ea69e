/*
 * Code-behind whose only work is loading the markup of the counterparties tab.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

/// <summary>Вкладка «Контрагенты».</summary>
public partial class DebtPartiesView : UserControl
{
    public DebtPartiesView()
    {
        InitializeComponent();
    }
}
