/*
 * Holds one envelope's period totals as preformatted text, plus a colour string for the closing
 * amount.
 */
namespace Braretor.Desktop.ViewModels;

public sealed record EnvelopeSummaryDisplayRow(
    string Name,
    string OpeningText,
    string DepositedText,
    string WithdrawnText,
    string SpentText,
    string ClosingText,
    string ClosingColor);
