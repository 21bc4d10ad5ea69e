namespace Braretor.Data;

/// <summary>
/// Totals stay split by direction, borrowed and lent, alongside each debt's status.
/// </summary>
public sealed record DebtReport(
    IReadOnlyList<DebtStatus> Debts, decimal BorrowedOpened, decimal LentOpened, decimal BorrowedRepaid, decimal LentRepaid, decimal OwedByMe, decimal OwedToMe
);
