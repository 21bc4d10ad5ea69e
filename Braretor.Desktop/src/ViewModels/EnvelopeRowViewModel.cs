/*
 * Immutable display row for one envelope: text, colours and Avalonia GridLength widths arrive
 * precomputed, and a few read-only flags are derived from them.
 */
using Avalonia.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Record equality compares every member by value, but Tags is compared by list reference, so two
/// rows with equal tag contents in different lists are unequal.
/// </summary>
public sealed record EnvelopeRowViewModel(
    Guid Id, string CategoryName, bool IsGoal,
    string BalanceText, string BalanceColor, bool IsUnfunded, bool IsOverspent, bool Underfunded,
    string FundingColor, string FundingText,
    GridLength FundingLeft, GridLength FundingRight,
    GridLength FundingBalanceLen, GridLength FundingSpentLen, GridLength FundingRemainderLen,
    bool ShowSpendingZone,
    bool ShowPacingMark, double SpentValue, GridLength PaceLeft, GridLength PaceRight, string PaceColor,
    string RemainingText, string RemainingColor, IReadOnlyList<EnvelopeTag> Tags,
    string BadgeText, string BadgeColor,
    string SpendCaption = "",
    double FundingFill = 0,
    string DepositedText = "",
    string PercentText = "",
    string GoalAlertText = "")
{
    public bool HasTags => Tags.Count > 0;
    /// <summary>
    /// The default empty PercentText yields false.
    /// </summary>
    public bool HasPercent => PercentText.Length > 0;
    public bool HasGoalAlert => GoalAlertText.Length > 0;
    /// <summary>
    /// Computed from IsOverspent, so it can never disagree with it.
    /// </summary>
    public bool IsNotOverspent => !IsOverspent;
}
