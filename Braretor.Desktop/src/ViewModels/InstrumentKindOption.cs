using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>Вид инструмента для списка выбора (значение + подпись).</summary>
public sealed record InstrumentKindOption(InstrumentKind Value, string Label)
{
    public override string ToString() => Label;
}
