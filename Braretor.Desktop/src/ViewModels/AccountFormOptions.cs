using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>Вид счёта в форме счёта: значение и подпись.</summary>
public sealed record AccountTypeOption(AccountType Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Номинал счёта в форме: обычная валюта (Instrument = null), инструмент или пункт
/// «создать инструмент» (IsCreateNew).
/// </summary>
public sealed record InstrumentDenominationOption(Instrument? Instrument, string Label, bool IsCreateNew)
{
    public override string ToString() => Label;
}
