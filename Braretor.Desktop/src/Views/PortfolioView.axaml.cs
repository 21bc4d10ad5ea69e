using Avalonia.Controls;

namespace Braretor.Desktop.Views;

/// <summary>Раздел «Портфель»: инструменты, сделки, позиции и структура.</summary>
public partial class PortfolioView : UserControl
{
    public PortfolioView()
    {
        InitializeComponent();
    }
}
