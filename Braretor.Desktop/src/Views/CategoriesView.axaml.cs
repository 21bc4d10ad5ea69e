/*
 * Code-behind of the categories tab that only loads its markup.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.Views;

/// <summary>Вкладка «Статьи».</summary>
public partial class CategoriesView : UserControl
{
    public CategoriesView()
    {
        InitializeComponent();
    }
}
