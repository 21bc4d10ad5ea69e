namespace Braretor.Desktop.ViewModels;

/// <summary>Разрез структуры портфеля для списка выбора (значение + подпись).</summary>
public sealed record AllocationDimensionOption(AllocationDimension Value, string Label)
{
    public override string ToString() => Label;
}
