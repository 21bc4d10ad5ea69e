/*
 * One month's planned and actual amounts; either may be null.
 */
namespace Braretor.Data;

public sealed record GoalProgressPoint(DateOnly Month, decimal? Planned, decimal? Actual);
