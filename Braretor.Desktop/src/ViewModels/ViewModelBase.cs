/*
 * Base view model with page-header properties that default to empty text and the accent color, for
 * subclasses to override.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Braretor.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    public virtual string PageTitle => "";
    public virtual string PageSubtitle => "";
    public virtual string PageCrumb => "";
    public virtual string PageValueLabel => "";
    public virtual string PageValueText => "";
    public virtual string PageValueColor => Palette.Accent;

    /// <summary>
    /// Raises change notifications for all six header properties, because they are computed getters
    /// with no setters to raise them; use it when the state behind an override changes.
    /// </summary>
    protected void NotifyPageHeaderChanged()
    {
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        OnPropertyChanged(nameof(PageCrumb));
        OnPropertyChanged(nameof(PageValueLabel));
        OnPropertyChanged(nameof(PageValueText));
        OnPropertyChanged(nameof(PageValueColor));
    }
}
