using Avalonia.Controls;

namespace Braretor.Desktop.Views;

/// <summary>Раздел «Имущество»: объекты, переоценки и итог в учётной валюте.</summary>
public partial class AssetsView : UserControl
{
    public AssetsView()
    {
        InitializeComponent();
    }
}
