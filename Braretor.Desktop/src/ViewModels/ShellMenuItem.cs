using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Пункт бокового меню: подпись, иконка (путь SVG, см. <see cref="ShellIcons"/>), команда
/// и разделы, при которых пункт подсвечен (сам раздел, его вкладки и переходы из хаба).
/// </summary>
public partial class ShellMenuItem(string label, string iconPath, ICommand command, IReadOnlyList<ViewModelBase> sections)
    : ObservableObject
{
    public string Label { get; } = label;
    public string IconPath { get; } = iconPath;
    public ICommand Command { get; } = command;
    public IReadOnlyList<ViewModelBase> Sections { get; } = sections;

    /// <summary>Пункт начинает новую группу меню — над ним разделитель.</summary>
    public bool StartsGroup { get; init; }

    [ObservableProperty] private bool _isSelected;

    /// <summary>Подсвечивает пункт, если текущий раздел — один из его разделов.</summary>
    public void Sync(ViewModelBase? current) =>
        IsSelected = current is not null && Sections.Any(section => ReferenceEquals(section, current));
}
