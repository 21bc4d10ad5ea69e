using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>
/// Состояние конверта за месяц: сколько пополнено автоматически,
/// сколько внесено вручную, сколько потрачено.
/// </summary>
/// <param name="SpentThisMonth">
/// Абсолютная величина расходов за месяц (знак на экране не
/// важен).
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

    /// <summary>Целевая сумма (null — конверт без цели).</summary>
    public decimal? TargetAmount => Envelope.TargetAmount;

    /// <summary>Сколько накоплено (= остаток конверта).</summary>
    public decimal Accumulated => Balance;

    /// <summary>Какая доля пополнения потрачена.</summary>
    public double SpentFraction => Size <= 0m
        ? 0.0
        : Math.Clamp((double)(SpentThisMonth / Size), 0.0, 1.0);

    /// <summary>
    /// Какая доля цели накоплена (0, если конверт не целевой).
    /// </summary>
    public double TargetFraction => Envelope.TargetAmount is { } t
            and > 0m
        ? Math.Clamp((double)(Balance / t), 0.0, 1.0)
        : 0.0;
}
