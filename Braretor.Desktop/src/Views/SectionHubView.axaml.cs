/*
 * Code-behind whose only work is loading the markup of the section hub view.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

public partial class SectionHubView : UserControl
{
    public SectionHubView()
    {
        InitializeComponent();
    }
}
