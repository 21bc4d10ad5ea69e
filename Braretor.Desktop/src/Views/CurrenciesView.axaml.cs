/*
 * Code-behind whose only work is loading the markup of the exchange rates tab.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

/// <summary>Вкладка «Курсы».</summary>
public partial class CurrenciesView : UserControl
{
    public CurrenciesView()
    {
        InitializeComponent();
    }
}
