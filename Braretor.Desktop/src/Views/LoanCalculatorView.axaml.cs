using Avalonia.Controls;

namespace Braretor.Desktop.Views;

/// <summary>Инструменты → Калькулятор: расчёт кредита, в книге ничего не сохраняется.</summary>
public partial class LoanCalculatorView : UserControl
{
    public LoanCalculatorView()
    {
        InitializeComponent();
    }
}
