/*
 * Holds one preformatted ledger row spanning several envelopes, so each row names its envelope.
 */
namespace Braretor.Desktop.ViewModels;

public sealed record EnvelopesLedgerDisplayRow(
    string DateText,
    string EnvelopeName,
    string KindText,
    string Title,
    string Comment,
    string AmountText,
    string AmountColor,
    bool StartsMonth = false);
