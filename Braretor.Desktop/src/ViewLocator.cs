using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop;

/// <summary>
/// Раздел XxxViewModel показывается своим Views.XxxView. Модели без своего вида (например,
/// AccountOption в списках выбора) этим шаблоном не подхватываются.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data) =>
        ViewTypeFor(data) is { } type ? (Control?)Activator.CreateInstance(type) : null;

    public bool Match(object? data) => data is ViewModelBase && ViewTypeFor(data) is not null;

    private static Type? ViewTypeFor(object? data) =>
        data is null ? null : typeof(ViewLocator).Assembly.GetType(
            data.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View"));
}
