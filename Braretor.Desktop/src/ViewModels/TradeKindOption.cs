using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>Вид сделки для списка выбора (значение + подпись).</summary>
public sealed record TradeKindOption(TradeKind Value, string Label)
{
    public override string ToString() => Label;
}
