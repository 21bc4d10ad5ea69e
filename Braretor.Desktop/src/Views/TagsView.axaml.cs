/*
 * Code-behind for the tags tab that only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Braretor.Desktop.Views;

/// <summary>Вкладка «Теги».</summary>
public partial class TagsView : UserControl
{
    public TagsView()
    {
        InitializeComponent();
    }
}
