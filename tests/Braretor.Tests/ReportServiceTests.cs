/*
 * Checks ReportService against one small book: a card opened with 1000 and an off-budget savings
 * account opened with 5000, then March income, two March expenses, a March transfer to savings and
 * an April expense. Category shares, monthly cash flow and net worth are each compared with
 * hand-computed values.
 */
using Braretor.Core.Model;
using Braretor.Data;
using static Braretor.Tests.EnvelopeServiceTests;

namespace Braretor.Tests;

public class ReportServiceTests
{
    [Fact]
    public void CategoryCashFlowAndNetWorthReports()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        var card = AddAccount(session, opening: 1000m);
        var savings = AddAccount(session, "Вклад", 5000m, onBudget: false, type: AccountType.Bank);
        Post(session, card, TransactionType.Income, 10000m, At(2024, 3, 1), Category(session, "Зарплата"));
        Post(session, card, TransactionType.Expense, 1000m, At(2024, 3, 5), Category(session, "Продукты"));
        Post(session, card, TransactionType.Expense, 500m, At(2024, 3, 6), Category(session, "Транспорт"));
        Post(session, card, TransactionType.Transfer, 2000m, At(2024, 3, 7), to: savings);
        Post(session, card, TransactionType.Expense, 300m, At(2024, 4, 2), Category(session, "Продукты"));
        var reports = new ReportService(session);

        // March expenses total 1500, so 1000 gives 66.7 % and 500 gives 33.3 %; the April 300
        // falls after the range end, and the transfer produces no category row.
        Assert.Equal([new CategoryReportRow("Продукты", 1000m, 66.7m, Category(session, "Продукты")),
                new CategoryReportRow("Транспорт", 500m, 33.3m, Category(session, "Транспорт"))],
            reports.ByCategory(CategoryKind.Expense, At(2024, 3, 1, 0), At(2024, 4, 1, 0)));
        Assert.Equal([new CashFlowRow(2024, 3, 10000m, 1500m), new CashFlowRow(2024, 4, 0m, 300m)],
            reports.CashFlow(At(2024, 3, 1, 0), At(2024, 5, 1, 0)));

        var worth = reports.NetWorthBreakdownNow();
        // Card: 1000 + 10000 − 1000 − 500 − 2000 − 300 = 7200; savings: 5000 + 2000 = 7000; only
        // the card is on budget.
        Assert.Equal((14200m, 7200m), (worth.Total, worth.OnBudgetMoney));
        Assert.Equal([new NetWorthGroup("Наличные и карты", 7200m), new NetWorthGroup("Сбережения", 7000m)], worth.MoneyGroups);
    }
}
