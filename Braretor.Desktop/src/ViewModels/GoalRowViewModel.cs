/*
 * Immutable display records for goals: account options to choose from, and one row per goal with
 * progress, color and archive state.
 */
using System;

namespace Braretor.Desktop.ViewModels;

public sealed record GoalAccountOption(
    Guid? Id,
    string Label)
{
    /// <summary>
    /// Controls that render items through ToString show the Label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record GoalRowViewModel(
    Guid Id,
    string Name,
    string ProgressText,
    string DetailsText,
    double Fraction,
    bool IsCompleted,
    string BarColor,
    bool IsArchived)
{
    public string ArchiveActionLabel => IsArchived ? "Вернуть" : "В архив";
}
