namespace Braretor.Desktop.ViewModels;

/// <summary>Pilihan periode untuk ComboBox (nilai + label).</summary>
public sealed record PeriodOption(PeriodPreset Value, string Label)
{
    /// <summary>
    /// Returns Label, so a ComboBox without an item template shows the label.
    /// </summary>
    public override string ToString() => Label;
}
