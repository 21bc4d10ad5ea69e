/*
 * Immutable snapshot of an envelope's size, spending and balance, with an overspent flag and two
 * ratios clamped to 0–1.
 */
using Braretor.Core.Model;

namespace Braretor.Data;

public sealed record EnvelopeStatus(
    Envelope Envelope,
    string CategoryName,
    decimal Size,
    decimal Spent,
    decimal Balance,
    decimal? RecommendedMonthly,
    decimal AutoRefilled = 0m)
{
    public bool IsOverspent
    {
        get => Balance < 0m;
    }

    public double TargetFraction
    {
        get
        {
            if ((Envelope.TargetAmount ?? 0m) <= 0m) return 0.0;
            // Balance 150 of target 200 gives 0.75; negative balances clamp to 0.
            return Math.Clamp((double)(Balance / Envelope.TargetAmount!.Value), 0.0, 1.0);
        }
    }

    public double SpentFraction
    {
        get
        {
            // Avoids dividing by zero.
            if (Size <= 0m) return 0.0;
            return Math.Clamp((double)(Spent / Size), 0.0, 1.0);
        }
    }
}
