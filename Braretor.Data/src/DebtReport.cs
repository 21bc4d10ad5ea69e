/*
 * Immutable result pairing per-debt statuses with lent, borrowed, repaid and still-owed totals.
 */
namespace Braretor.Data;

public sealed record DebtReport(
    IReadOnlyList<DebtStatus> Debts, decimal LentOpened, decimal BorrowedOpened, decimal LentRepaid, decimal BorrowedRepaid, decimal OwedToMe, decimal OwedByMe
);
