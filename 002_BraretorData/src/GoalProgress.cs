using Braretor.Core;

namespace Braretor.Data;

/// <summary>
/// Drumul unei cutii-obiectiv către țintă (fază 6.4). Primele
/// puncte (<see cref="Points"/>) = ce s-a economisit în fiecare
/// lună din trecut; ultimul = proiecția spre <see
/// cref="Deadline"/> dacă se continuă ritmul recomandat.
/// </summary>
public sealed record GoalProgress(
    Guid EnvelopeId, decimal Target, DateOnly Deadline,
    decimal Balance, decimal? MonthlyContribution,
    decimal? Deviation, IReadOnlyList<GoalProgressPoint> Points)
{
    /// <summary>
    /// Hitting the target exactly counts as reached.
    /// </summary>
    public bool IsReached => Balance >= Target;

    /// <summary>
    /// A null Deviation never counts as behind, and a reached goal never does either.
    /// </summary>
    public bool IsBehind => !IsReached
        && Deviation is < 0m;
}
