/*
 * Monthly reconciliation figures; counts as balanced only when Difference is exactly zero.
 */
namespace Braretor.Data;

public sealed record FederationCheck(
    int Year,
    int Month,
    decimal OnBudgetMoney,
    decimal EnvelopesTotal,
    decimal ToBeBudgeted,
    decimal Difference)
{
    public bool IsBalanced
    {
        get => Difference == 0m;
    }
}
