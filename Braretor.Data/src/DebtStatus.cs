/*
 * Pairs a debt with its party name and its repaid and remaining amounts.
 */
namespace Braretor.Data;

public sealed record DebtStatus(
    Braretor.Core.Model.Debt Debt, string PartyName, decimal Repaid, decimal Remaining, decimal RepaidBase, decimal RemainingBase
)
{
    public string CurrencyCode => Debt.CurrencyCode;

    public bool IsSettled => Debt.IsClosed || Remaining <= 0m;

    /// <summary>
    /// E.g. 30 repaid of 120 gives 0.25; overpayment is clamped to 1.
    /// </summary>
    public double Progress => Debt.Amount > 0 ? Math.Clamp((double)(Repaid / Debt.Amount), 0d, 1d) : 0d;
}
