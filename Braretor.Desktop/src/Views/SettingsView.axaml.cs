using Avalonia.Controls;

namespace Braretor.Desktop.Views;

/// <summary>Раздел «Настройки»: настройки книги и согласие на телеметрию.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
