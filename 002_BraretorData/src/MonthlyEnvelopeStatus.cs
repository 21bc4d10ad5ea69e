using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>
/// Statusul unei cutii fixe într-o lună: ce s-a pompat automat,
/// ce ai făcut manual, cât s-a cheltuit.
/// </summary>
/// <param name="SpentThisMonth">
/// Valoare absolută a cheltuielilor din lună (semnul nu contează
/// vizual).
/// </param>
public sealed record MonthlyEnvelopeStatus(
    Envelope Envelope, string CategoryName, bool IsGoal,
    decimal Balance, decimal Size, decimal SpentThisMonth,
    decimal? RecommendedMonthly,
    decimal? MonthPlan,
    decimal AutoRefilledThisMonth = 0m,
    decimal DepositedThisMonth = 0m)
{
    /// <summary>
    /// Only a strictly positive automatic refill counts. The default of 0 leaves this false, and
    /// DepositedThisMonth never sets it.
    /// </summary>
    public bool WasAutoRefilled => AutoRefilledThisMonth > 0m;

    /// <summary>
    /// This looks at the balance alone, not SpentThisMonth against Size, so a balance of exactly 0
    /// is not overspent.
    /// </summary>
    public bool IsOverspent => Balance < 0m;

    /// <summary>Ținta goalului (null = cutie continuă).</summary>
    public decimal? TargetAmount => Envelope.TargetAmount;

    /// <summary>Cât s-a acumulat până acum (= soldul cutiei).</summary>
    public decimal Accumulated => Balance;

    /// <summary>Ce fracțiune din pompare a fost cheltuită.</summary>
    public double SpentFraction => Size <= 0m
        ? 0.0
        : Math.Clamp((double)(SpentThisMonth / Size), 0.0, 1.0);

    /// <summary>
    /// Ce fracțiune din țintă e acumulată (0 dacă nu e goal).
    /// </summary>
    public double TargetFraction => Envelope.TargetAmount is { } t
            and > 0m
        ? Math.Clamp((double)(Balance / t), 0.0, 1.0)
        : 0.0;
}
