using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>Счёт в разборе дня: остаток на конец дня и движение за день.</summary>
public sealed record DayReviewRow(Account Account, string BalanceText, string ChangeText)
{
    public Guid Id => Account.Id;
    public string Name => Account.DisplayName;
    public override string ToString() => Name;
}
