namespace Braretor.Desktop.ViewModels;

/// <summary>Вид отчёта для списка выбора (значение + подпись).</summary>
public sealed record ReportKindOption(ReportKind Value, string Label)
{
    /// <summary>
    /// Returns Label, so a ComboBox without an item template shows the label.
    /// </summary>
    public override string ToString() => Label;
}
