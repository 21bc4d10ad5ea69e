/*
 * Tests of account balances and debts against a book session. They rely on the Ledger helper,
 * which makes cash RUB accounts, transactions dated on one fixed day, and debts opened through
 * DebtService together with an origin transaction. The balance tests step through each transaction
 * type and check the account totals after every step. They also check that unposted and
 * later-dated operations are left out where expected. The debt tests cover repayment in parts up
 * to settlement, and the refusal of an origin whose type or amount does not fit.
 */
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Tests;

internal static class Ledger
{
    /// <summary>
    /// This is the default date of every Op without an explicit date; tests shift it with AddDays
    /// to get later operations.
    /// </summary>
    public static readonly DateTime Day = new(2024, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    public static Account Account(BookSession s, decimal opening)
    {
        // The name includes the opening amount, so accounts with different openings get different
        // names.
        var account = new Account { Name = "Счёт " + opening, Type = AccountType.Cash, CurrencyCode = "RUB", OpeningBalance = opening };
        s.Accounts.Add(account);
        return account;
    }

    /// <summary>
    /// BaseAmount is set equal to Amount, so balances in these tests involve no currency
    /// conversion.
    /// </summary>
    public static Transaction Op(TransactionType type, Account account, decimal amount, DateTime? date = null) =>
        new() { Type = type, AccountId = account.Id, Amount = amount, BaseAmount = amount, DateUtc = date ?? Day };

    /// <summary>
    /// Every call creates its own party named Иван. By default the origin operation gets the type
    /// DebtService.OriginType returns for the direction and an amount equal to the debt. The
    /// originType and originAmount parameters let a test pass a mismatch instead.
    /// </summary>
    public static Debt OpenDebt(BookSession s, DebtDirection direction, Account account, decimal amount,
        TransactionType? originType = null, decimal? originAmount = null)
    {
        var party = new DebtParty { Name = "Иван" };
        s.Debts.AddParty(party);
        var debt = new Debt { PartyId = party.Id, Direction = direction, Amount = amount, CurrencyCode = "RUB", BaseAmount = amount, Date = DateOnly.FromDateTime(Day) };
        return new DebtService(s).OpenDebt(debt, Op(originType ?? DebtService.OriginType(direction), account, originAmount ?? amount));
    }
}

public class AccountBalanceTests
{
    [Fact]
    public void EachTransactionTypeMovesTheBalanceItsWay()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var a = Ledger.Account(s, 1000);
        var b = Ledger.Account(s, 0);
        void Expect(decimal balanceA, decimal balanceB)
        {
            Assert.Equal(balanceA, s.Accounts.GetBalance(a.Id));
            Assert.Equal(balanceB, s.Accounts.GetBalance(b.Id));
        }

        // Balance of A: 1000 plus income 500 gives 1500, then expense 200 gives 1300.
        s.Transactions.Add(Ledger.Op(TransactionType.Income, a, 500)); Expect(1500, 0);
        s.Transactions.Add(Ledger.Op(TransactionType.Expense, a, 200)); Expect(1300, 0);
        var transfer = Ledger.Op(TransactionType.Transfer, a, 300);
        transfer.ToAccountId = b.Id;
        transfer.ToAmount = 250;
        // The transfer takes 300 from A (1300 − 300 = 1000) but credits B with its ToAmount of
        // 250, not 300.
        s.Transactions.Add(transfer); Expect(1000, 250);
        var plain = Ledger.Op(TransactionType.Transfer, b, 50);
        plain.ToAccountId = a.Id;
        // With no ToAmount, the transfer credits the same 50 it debits: B goes 250 − 50 = 200 and
        // A goes 1000 + 50 = 1050.
        s.Transactions.Add(plain); Expect(1050, 200);
        // A negative adjustment amount lowers the balance: 1050 − 50 = 1000.
        s.Transactions.Add(Ledger.Op(TransactionType.BalanceAdjustment, a, -50)); Expect(1000, 200);
        // The origin of a borrowed debt adds 400 to A (1400), and the origin of a lent debt takes
        // 100 out (1300).
        Ledger.OpenDebt(s, DebtDirection.Borrowed, a, 400); Expect(1400, 200);
        Ledger.OpenDebt(s, DebtDirection.Lent, a, 100); Expect(1300, 200);
    }

    [Fact]
    public void PlannedAndLaterOperationsStayOutOfTheBalance()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var a = Ledger.Account(s, 100);
        var planned = Ledger.Op(TransactionType.Expense, a, 30);
        planned.IsPosted = false;
        s.Transactions.Add(planned);
        s.Transactions.Add(Ledger.Op(TransactionType.Income, a, 10, Ledger.Day.AddDays(1)));

        // GetBalance counts the posted income dated a day later (100 + 10 = 110) but not the
        // unposted expense.
        Assert.Equal(110m, s.Accounts.GetBalance(a.Id));
        // includePlanned also counts the unposted expense: 110 − 30 = 80.
        Assert.Equal(80m, s.Accounts.GetBalance(a.Id, includePlanned: true));
        // On the base day the next-day income is not counted yet, which leaves the opening 100.
        Assert.Equal(100m, s.Accounts.GetBalanceOn(a.Id, DateOnly.FromDateTime(Ledger.Day)));
    }
}

public class DebtServiceTests
{
    [Fact]
    public void LentDebtIsRepaidInPartsUntilSettled()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var a = Ledger.Account(s, 1000);
        var debts = new DebtService(s);
        var debt = Ledger.OpenDebt(s, DebtDirection.Lent, a, 300);
        // Opening the debt links its origin transaction back to it through DebtId.
        Assert.Equal(debt.Id, s.Transactions.GetById(debt.OriginTransactionId!.Value)!.DebtId);

        // Тип погашения берётся по направлению долга: выданный долг возвращается поступлением.
        var repayment = debts.Repay(debt.Id, Ledger.Op(TransactionType.Expense, a, 100));
        Assert.Equal(TransactionType.DebtIn, repayment.Type);
        var status = debts.GetStatus(debt.Id)!;
        // After 100 of 300 has come back, 100 is repaid and 200 remains both in the debt currency
        // and in base. The debt is not settled.
        Assert.Equal((100m, 200m, 200m, false, "Иван"),
            (status.Repaid, status.Remaining, status.RemainingBase, status.IsSettled, status.PartyName));
        // 1000 − 300 lent + 100 returned = 800.
        Assert.Equal(800m, s.Accounts.GetBalance(a.Id));

        debts.Repay(debt.Id, Ledger.Op(TransactionType.DebtIn, a, 200));
        // The remaining 200 settles the debt.
        Assert.True(debts.GetStatus(debt.Id)!.IsSettled);
        // A settled debt is still listed by GetStatuses, but not when openOnly is set.
        Assert.Single(debts.GetStatuses());
        Assert.Empty(debts.GetStatuses(openOnly: true));
    }

    [Fact]
    public void DebtIsNotKeptWhenItsOriginIsRefused()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var a = Ledger.Account(s, 1000);

        // A borrowed debt whose origin is a DebtOut is refused, and so is a lent debt with a zero
        // origin amount; both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => Ledger.OpenDebt(s, DebtDirection.Borrowed, a, 100, TransactionType.DebtOut));
        Assert.Throws<ArgumentException>(() => Ledger.OpenDebt(s, DebtDirection.Lent, a, 100, originAmount: 0));
        // After either refusal, neither the debt nor its origin transaction is stored.
        Assert.Empty(s.Debts.GetDebts());
        Assert.Equal(0, s.Transactions.Count());
    }
}
