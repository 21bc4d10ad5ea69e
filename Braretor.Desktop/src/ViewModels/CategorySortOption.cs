using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>Порядок статей для списка выбора (значение + подпись).</summary>
public sealed record CategorySortOption(CategorySortMode Value, string Label)
{
    public override string ToString() => Label;
}
