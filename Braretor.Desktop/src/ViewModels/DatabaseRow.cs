namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Строка списка книг. Даты файла — в UTC; null, когда файла нет или он недоступен,
/// тогда в строке прочерк.
/// </summary>
public sealed record DatabaseRow(string Name, string Path, bool IsActive, DateTime? CreatedUtc, DateTime? ModifiedUtc)
{
    public string CreatedText => DateText(CreatedUtc);
    public string ModifiedText => DateText(ModifiedUtc);

    private static string DateText(DateTime? utc) =>
        utc is { } value ? value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "—";
}
