/*
 * Immutable record grouping an envelope row, its captions and its expense rows.
 */
using System.Collections.Generic;
namespace Braretor.Desktop.ViewModels;

public sealed record EnvelopeDetailViewModel(
    EnvelopeRowViewModel Row,
    string MonthTitle,
    string FundingCaption,
    IReadOnlyList<EnvelopeExpenseRow> Expenses)
{
    /// <summary>
    /// False when the expense list is empty.
    /// </summary>
    public bool HasExpenses => Expenses.Count > 0;
}
