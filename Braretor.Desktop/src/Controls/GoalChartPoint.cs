/*
 * Immutable record pairing a month with optional planned and actual amounts.
 */
using System;

namespace Braretor.Desktop.Controls;

/// <summary>
/// Equality is by value, including null amounts.
/// </summary>
public sealed record GoalChartPoint(DateOnly Month, decimal? Planned, decimal? Actual);
