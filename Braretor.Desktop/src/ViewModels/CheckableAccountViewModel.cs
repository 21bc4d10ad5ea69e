/*
 * Holds an account id and name with an observable check flag. Every change of the flag raises
 * Changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Braretor.Desktop.ViewModels;

/// <summary>Счёт с галочкой в фильтре отчёта; <see cref="Changed"/> — при смене галочки.</summary>
public sealed partial class CheckableAccountViewModel : ViewModelBase
{
    public CheckableAccountViewModel(Guid id, string name, bool isChecked)
    {
        Id = id;
        Name = name;
        // The backing field is set directly, so the initial value raises neither PropertyChanged
        // nor Changed.
        this.isChecked = isChecked;
    }

    public Guid Id { get; }
    public string Name { get; }

    [ObservableProperty] private bool isChecked;

    public event Action? Changed;

    partial void OnIsCheckedChanged(bool value) => Changed?.Invoke();
}
