using Braretor.Core;

namespace Braretor.Data;

/// <summary>
/// Путь целевого конверта к цели. Первые точки
/// (<see cref="Points"/>) — сколько накоплено в каждом прошедшем
/// месяце; последняя — прогноз к <see cref="Deadline"/>, если
/// сохранить рекомендуемый темп.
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
