/*
 * Holds one ledger row for an envelope as preformatted display strings, plus an optional entry id
 * and account name.
 */
using System;

namespace Braretor.Desktop.ViewModels;

public sealed partial record EnvelopeLedgerDisplayRow(
    string DateText,
    string KindText,
    string Title,
    string Comment,
    string AmountText,
    string AmountColor,
    string BalanceText,
    Guid? EntryId = null,
    bool StartsMonth = false,
    string AccountName = "")
{
    /// <summary>
    /// An empty account name shows as a dash.
    /// </summary>
    public string AccountText => AccountName.Length > 0 ? AccountName : "—";
}
