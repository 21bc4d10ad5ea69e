using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Короткая сводка плитки хаба. Total — крупное значение, Note — подпись к нему,
/// Alert — напоминание; Tone — ключ кисти палитры для значения и напоминания (по умолчанию акцент).
/// </summary>
public sealed record HubStat(
    string Total = "",
    string Note = "",
    string Detail = "",
    string Alert = "",
    string Tone = Palette.Accent)
{
    /// <summary>Число с подписью, например «12» и «первого уровня».</summary>
    public static HubStat Count(int count, string caption) => new(count.ToString(), caption);
}

/// <summary>Плитка хаба: ссылка на раздел и его сводка, которая перечитывается при открытии хаба.</summary>
public partial class HubEntry(string title, string description, string iconPath, ICommand command, Func<HubStat> stat)
    : ObservableObject
{
    public string Title { get; } = title;
    public string Description { get; } = description;
    public string IconPath { get; } = iconPath;
    public ICommand Command { get; } = command;

    [ObservableProperty] private HubStat? _stat;

    public void Refresh() => Stat = stat();
}

/// <summary>Раздел-хаб («Инструменты», «Справочники»): плитки со ссылками на разделы.</summary>
public class SectionHubViewModel(string title, IReadOnlyList<HubEntry> entries) : ViewModelBase
{
    public string Title { get; } = title;
    public IReadOnlyList<HubEntry> Entries { get; } = entries;

    public override string PageTitle => Title;

    /// <summary>Перечитывает сводки всех плиток.</summary>
    public void Refresh()
    {
        foreach (var entry in Entries)
            entry.Refresh();
    }
}
