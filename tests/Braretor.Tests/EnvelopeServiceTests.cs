/*
 * Checks envelope budgeting on a temporary book. The static helpers put accounts, transactions,
 * envelopes with deposit entries and seeded category ids into a BookSession. Each test then asks
 * EnvelopeService, BudgetAutopilot or ReportService to compute results from what that session
 * holds. The helpers are internal, so other test classes in the assembly can call them.
 */
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Tests;

public class EnvelopeServiceTests
{
    /// <summary>
    /// Converts a local wall-clock time to UTC, the form DateUtc holds. Ordinary postings use the
    /// noon default. Hour 0 gives local midnight, which the ledger test uses for its period bounds.
    /// </summary>
    internal static DateTime At(int year, int month, int day, int hour = 12) =>
        new DateTime(year, month, day, hour, 0, 0, DateTimeKind.Local).ToUniversalTime();

    internal static Account AddAccount(BookSession session, string name = "Карта", decimal opening = 0m, bool onBudget = true,
        AccountType type = AccountType.Card)
    {
        var account = new Account { Name = name, Type = type, CurrencyCode = "RUB", OpeningBalance = opening, OnBudget = onBudget };
        session.Accounts.Add(account);
        return account;
    }

    /// <summary>
    /// BaseAmount copies amount unless baseAmount is passed, so only such a caller makes the two
    /// differ. ToAccountId is set only when a destination account is given, as transfers need.
    /// </summary>
    internal static Transaction Post(BookSession session, Account account, TransactionType type, decimal amount, DateTime when,
        Guid? category = null, Guid? envelope = null, Account? to = null, decimal? baseAmount = null)
    {
        var tx = new Transaction { Type = type, AccountId = account.Id, Amount = amount, BaseAmount = baseAmount ?? amount,
            DateUtc = when, CategoryId = category, EnvelopeId = envelope, ToAccountId = to?.Id };
        session.Transactions.Add(tx);
        return tx;
    }

    /// <summary>
    /// The envelope is added before its entries because each deposit entry carries the envelope's
    /// Id. With no deposits the envelope starts empty.
    /// </summary>
    internal static Envelope AddEnvelope(BookSession session, Envelope envelope, params (DateOnly Date, decimal Amount)[] deposits)
    {
        session.Envelopes.Add(envelope);
        foreach (var (date, amount) in deposits)
            session.Envelopes.AddEntry(new EnvelopeEntry { EnvelopeId = envelope.Id, Date = date, Amount = amount });
        return envelope;
    }

    /// <summary>
    /// Relies on a category with exactly this name existing in a new book. First throws
    /// InvalidOperationException when none matches.
    /// </summary>
    internal static Guid Category(BookSession session, string name) => session.Categories.GetAll().First(c => c.Name == name).Id;

    [Fact]
    public void MoneyPutIntoAnEnvelopeIsSpentByItsOperationsAndCategory()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        var service = new EnvelopeService(session);
        // With no envelopes the feature reports off. The same service instance reports on once an
        // envelope exists, so the flag follows the data.
        Assert.False(service.IsEnabled);
        var card = AddAccount(session);
        var food = Category(session, "Продукты");
        var envelope = AddEnvelope(session, new Envelope { CategoryId = food, StartDate = new(2024, 3, 1) }, (new(2024, 3, 1), 3000m));
        Post(session, card, TransactionType.Income, 10000m, At(2024, 3, 1));
        Post(session, card, TransactionType.Expense, 1000m, At(2024, 3, 5), food, envelope.Id);

        Assert.True(service.IsEnabled);
        var overview = service.GetOverview(new(2024, 3, 31));
        var status = Assert.Single(overview.Envelopes);
        // Income 10000 minus the 3000 deposit leaves 7000 to budget. The 1000 expense tagged with
        // this envelope leaves its balance at 3000 − 1000 = 2000.
        Assert.Equal((7000m, 3000m, 1000m, 2000m, false), (overview.ToBeBudgeted, status.Size, status.Spent, status.Balance, status.IsOverspent));
        Assert.Equal("Продукты", status.CategoryName);

        // Операция без конверта списывается с конверта своей статьи.
        Post(session, card, TransactionType.Expense, 2500m, At(2024, 3, 20), food);
        // The untagged 2500 expense in the envelope's category takes the balance to 2000 − 2500 =
        // −500 and marks it overspent. ToBeBudgeted stays 7000: on-budget money falls to 6500 and
        // the envelope total to −500, so the difference between them is unchanged.
        overview = service.GetOverview(new(2024, 3, 31));
        status = Assert.Single(overview.Envelopes);
        Assert.Equal((7000m, -500m, true), (overview.ToBeBudgeted, status.Balance, status.IsOverspent));
    }

    [Fact]
    public void MonthlyEnvelopeResetsAtMonthEndAndAutoRefillCoversOverspending()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        var card = AddAccount(session);
        var monthly = AddEnvelope(session, new Envelope { Name = "Кафе", StartDate = new(2024, 1, 1), ResetPeriod = EnvelopeResetPeriod.Month },
            (new(2024, 1, 1), 1000m));
        var auto = AddEnvelope(session, new Envelope { Name = "Такси", StartDate = new(2024, 1, 1), AutoRefill = true }, (new(2024, 1, 1), 100m));
        Post(session, card, TransactionType.Income, 2000m, At(2024, 1, 1));
        var cafe = Post(session, card, TransactionType.Expense, 300m, At(2024, 1, 10), envelope: monthly.Id);
        Post(session, card, TransactionType.Expense, 250m, At(2024, 1, 15), envelope: auto.Id);
        var service = new EnvelopeService(session);

        // Generation runs twice, with the café expense raised from 300 to 400 in between. The
        // single PeriodReset asserted below shows that a rerun rebuilds the generated entry from
        // current data instead of adding a second one.
        service.EnsureGeneratedEntries();
        cafe.Amount = cafe.BaseAmount = 400m;
        session.Transactions.Update(cafe);
        service.EnsureGeneratedEntries();

        var reset = Assert.Single(session.Envelopes.GetEntries(monthly.Id), e => e.Kind == EnvelopeEntryKind.PeriodReset);
        // The month-end reset removes what is left: 1000 deposited − 400 spent = 600, booked as
        // −600 on the last day of January.
        Assert.Equal((new DateOnly(2024, 1, 31), -600m), (reset.Date, reset.Amount));
        var refill = Assert.Single(session.Envelopes.GetEntries(auto.Id), e => e.Kind == EnvelopeEntryKind.AutoRefill);
        // The auto-refill envelope held 100 and spent 250, going to −150. The refill of 150 is
        // dated on that expense's day.
        Assert.Equal((new DateOnly(2024, 1, 15), 150m), (refill.Date, refill.Amount));
        var overview = service.GetOverview(new(2024, 2, 1));
        Assert.All(overview.Envelopes, s => Assert.Equal(0m, s.Balance));
        // With the reset returning 600 and the refill taking 150, to-be-budgeted equals income
        // less both expenses: 2000 − 400 − 250 = 1350.
        Assert.Equal(2000m - 400m - 250m, overview.ToBeBudgeted);
    }

    [Fact]
    public void FederationBalancesOnConsistentDataAndShowsTheDifferenceOtherwise()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        var card = AddAccount(session, opening: 5000m);
        var savings = AddAccount(session, "Копилка", onBudget: false);
        var envelope = AddEnvelope(session, new Envelope { Name = "Дом", StartDate = new(2024, 3, 1) }, (new(2024, 3, 1), 3000m));
        Post(session, card, TransactionType.Income, 10000m, At(2024, 3, 1));
        Post(session, card, TransactionType.Expense, 1000m, At(2024, 3, 2), envelope: envelope.Id);
        Post(session, card, TransactionType.Expense, 500m, At(2024, 3, 3), Category(session, "Транспорт"));
        Post(session, card, TransactionType.Transfer, 2000m, At(2024, 3, 4), to: savings);
        var service = new EnvelopeService(session);
        service.SetMonthlyPlan(envelope.Id, 2024, 4, 700m, false);

        var check = service.CheckFederation(2024, 3);
        // On-budget money is 5000 opening + 10000 − 1000 − 500 − 2000 moved off budget = 11500.
        // The envelope holds 3000 − 1000 = 2000. That leaves 11500 − 2000 = 9500 to budget, so the
        // check balances.
        Assert.Equal((11500m, 2000m, 9500m, true), (check.OnBudgetMoney, check.EnvelopesTotal, check.ToBeBudgeted, check.IsBalanced));

        // An expense whose Amount (100) and BaseAmount (90) differ by 10 makes the check report a
        // Difference of −10 and stop balancing.
        Post(session, card, TransactionType.Expense, 100m, At(2024, 3, 5), baseAmount: 90m);
        check = service.CheckFederation(2024, 3);
        Assert.Equal((-10m, false), (check.Difference, check.IsBalanced));
    }

    [Fact]
    public void AutopilotDraftsMediansOverridesAndGoalContributionsAndApplyWritesThePlan()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        var card = AddAccount(session);
        var food = AddEnvelope(session, new Envelope { Name = "Еда", StartDate = new(2024, 1, 1) });
        var fun = AddEnvelope(session, new Envelope { Name = "Досуг", StartDate = new(2024, 1, 1) });
        var trip = AddEnvelope(session, new Envelope { Name = "Отпуск", Kind = EnvelopeKind.Goal, TargetAmount = 1200m,
            TargetDate = new(2024, 9, 15), StartDate = new(2024, 1, 1) });
        foreach (var (month, amount) in new[] { (1, 5000m), (2, 100m), (3, 900m), (4, 200m), (5, 700m) })
            Post(session, card, TransactionType.Expense, amount, At(2024, month, 10), envelope: food.Id);
        var today = new DateOnly(2024, 5, 15);
        var autopilot = new BudgetAutopilot(session);

        // With today in May and a window of 3, the food forecast of 200 is the median of February
        // to April (100, 900, 200). This leaves out January's 5000 and the current May. The goal's
        // 300 is its 1200 target split into four equal monthly parts.
        var draft = autopilot.BuildDraft(today, 3).ToDictionary(l => l.EnvelopeId);
        Assert.Equal((200m, AutopilotSource.Median), (draft[food.Id].Forecast, draft[food.Id].Source));
        Assert.Equal((300m, AutopilotSource.SavingTarget), (draft[trip.Id].Forecast, draft[trip.Id].Source));

        // The second amount of each line is what the May plan receives, so the fun envelope gets
        // 500 despite its 0. Apply returns 2 for the two lines.
        Assert.Equal(2, autopilot.Apply([new(food.Id, 200m, 200m), new(fun.Id, 500m, 0m)], today));
        var plans = session.Envelopes.GetMonthPlans(2024, 5);
        Assert.Equal((200m, 500m), (plans[food.Id], plans[fun.Id]));
        // A fresh autopilot now drafts the fun envelope from its remembered plan of 500. Food,
        // whose plan equals its median, keeps Median as the source.
        draft = new BudgetAutopilot(session).BuildDraft(today, 3).ToDictionary(l => l.EnvelopeId);
        Assert.Equal((500m, AutopilotSource.ManualMemory), (draft[fun.Id].Forecast, draft[fun.Id].Source));
        Assert.Equal(AutopilotSource.Median, draft[food.Id].Source);
    }

    [Fact]
    public void LedgersShowOpeningMovementsAndClosingAndManualEntriesCanBeEdited()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        var card = AddAccount(session);
        var food = Category(session, "Продукты");
        var envelope = AddEnvelope(session, new Envelope { CategoryId = food, StartDate = new(2024, 2, 1) },
            (new(2024, 2, 1), 1000m), (new(2024, 3, 2), 500m));
        // This envelope has no entries or spending, and the single summary asserted later shows it
        // is left out of the combined ledger.
        AddEnvelope(session, new Envelope { Name = "Пустой", StartDate = new(2024, 2, 1) });
        Post(session, card, TransactionType.Expense, 300m, At(2024, 3, 10), food, envelope.Id);
        var reports = new ReportService(session);
        DateTime from = At(2024, 3, 1, 0), to = At(2024, 4, 1, 0);

        var ledger = reports.EnvelopeLedger(envelope.Id, from, to);
        // Opening is the February deposit, 1000. The March rows run 1000 + 500 = 1500, then 1500 −
        // 300 = 1200 at closing.
        Assert.Equal((1000m, 1200m), (ledger.Opening, ledger.Closing));
        Assert.Equal([(EnvelopeLedgerKind.Deposit, 500m, 1500m), (EnvelopeLedgerKind.Spent, -300m, 1200m)],
            ledger.Rows.Select(r => (r.Kind, r.Amount, r.Balance)));
        // The spending row comes from a transaction, so it has no EntryId. Its account name joins
        // the account name and currency code.
        Assert.Equal(("Продукты", "Карта RUB", null), (ledger.Rows[1].Title, ledger.Rows[1].AccountName, ledger.Rows[1].EntryId));

        // Editing the March deposit from 500 to 400 lowers the closing to 1000 + 400 − 300 = 1100.
        new EnvelopeService(session).UpdateEntry(ledger.Rows[0].EntryId!.Value, new(2024, 3, 2), 400m, "правка");
        Assert.Equal(1100m, reports.EnvelopeLedger(envelope.Id, from, to).Closing);

        var all = reports.EnvelopesLedger(from, to);
        var summary = Assert.Single(all.Summaries);
        Assert.Equal(("Продукты", 1000m, 400m, 0m, -300m, 1100m),
            (summary.Name, summary.Opening, summary.Deposited, summary.Withdrawn, summary.Spent, summary.Closing));
        Assert.Equal([("Продукты", 400m, "правка"), ("Продукты", -300m, "")], all.Rows.Select(r => (r.EnvelopeName, r.Amount, r.Comment)));
    }
}
