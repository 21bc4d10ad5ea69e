namespace Braretor.Desktop.ViewModels;

/// <summary>Период отчёта для списка выбора (значение + подпись).</summary>
public sealed record PeriodOption(PeriodPreset Value, string Label)
{
    /// <summary>
    /// Returns Label, so a ComboBox without an item template shows the label.
    /// </summary>
    public override string ToString() => Label;
}
