using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>Порядок счетов для списка выбора (значение + подпись).</summary>
public sealed record AccountSortOption(AccountSortMode Value, string Label)
{
    public override string ToString() => Label;
}
