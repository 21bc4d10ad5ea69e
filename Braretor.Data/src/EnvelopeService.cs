using Braretor.Core;
using Braretor.Core.Model;
using Spending = (System.Guid EnvelopeId, System.DateOnly Date, decimal Amount, System.Guid TransactionId);

namespace Braretor.Data;

/// <summary>
/// Бюджет по конвертам (zero-based), суммы в учётной валюте. Остаток конверта — сумма его записей
/// (пополнения и изъятия, план месяца, авто-пополнения, сбросы периода) минус проведённые расходы
/// бюджетных счетов, привязанные к нему. «К распределению» — начальные остатки бюджетных счетов и всё,
/// что прошло по ним мимо конвертов, за вычетом всех записей конвертов; поэтому деньги бюджетных
/// счетов = конверты + «к распределению» (<see cref="CheckFederation"/>).
/// </summary>
public sealed class EnvelopeService(BookSession session)
{
    /// <summary>Загруженное для расчёта: конверты, их записи, расходы и движения «к распределению».</summary>
    private sealed record State(
        List<Envelope> Envelopes, List<EnvelopeEntry> Entries, List<Spending> Spending,
        Dictionary<Guid, Account> Budget, List<(DateOnly Date, TransactionType Type, decimal Amount)> Flows,
        Dictionary<Guid, string> Categories);

    /// <summary>Бюджет по конвертам включён, когда есть хоть один действующий конверт.</summary>
    public bool IsEnabled => session.Envelopes.GetAll().Count > 0;

    /// <summary>Имя конверта: своё, а без него — имя статьи.</summary>
    public static string DisplayName(Envelope envelope, string categoryName) =>
        string.IsNullOrWhiteSpace(envelope.Name) ? categoryName : envelope.Name;

    /// <summary>Состояние конвертов на <paramref name="today"/>: остаток, наполнение и расход месяца.</summary>
    public ZbbOverview GetOverview(DateOnly today)
    {
        var state = Load();
        var month = new DateOnly(today.Year, today.Month, 1);
        var statuses = state.Envelopes.Where(e => !e.IsArchived).Select(e =>
        {
            var balance = Balance(state, e.Id, today);
            return new EnvelopeStatus(e, NameOf(state, e), Size(state, e.Id, month), Spent(state, e.Id, month, today),
                balance, EnvelopeRules.MonthlyContribution(e, Balance(state, e.Id, month.AddDays(-1)), month), AutoRefilled(state, e.Id, month));
        }).ToList();
        return new ZbbOverview(ToBeBudgetedOn(state, today), statuses);
    }

    /// <summary>Месяц целиком (на его последний день): откуда взялось «к распределению» и конверты.</summary>
    public MonthlyZbbOverview GetMonthlyOverview(int year, int month)
    {
        var state = Load();
        var start = new DateOnly(year, month, 1);
        var end = start.AddMonths(1).AddDays(-1);
        var flows = state.Flows.Where(f => f.Date >= start && f.Date <= end).ToList();
        decimal Flow(TransactionType type) => flows.Where(f => f.Type == type).Sum(f => f.Amount);
        var plans = session.Envelopes.GetMonthPlans(year, month);
        var auto = session.Envelopes.AutoRefillMonthSums(year, month);
        var deposited = session.Envelopes.DepositMonthSums(year, month);
        var statuses = state.Envelopes.Where(e => !e.IsArchived).Select(e =>
        {
            var balance = Balance(state, e.Id, end);
            return new MonthlyEnvelopeStatus(e, NameOf(state, e), e.IsGoal, balance, Size(state, e.Id, start),
                Spent(state, e.Id, start, end), EnvelopeRules.MonthlyContribution(e, Balance(state, e.Id, start.AddDays(-1)), start),
                plans.GetValueOrDefault(e.Id), auto.GetValueOrDefault(e.Id), deposited.GetValueOrDefault(e.Id));
        }).ToList();
        var opening = ToBeBudgetedOn(state, start.AddDays(-1));
        var toBeBudgeted = ToBeBudgetedOn(state, end);
        var deposits = state.Entries.Where(e => e.Date >= start && e.Date <= end).Sum(e => e.Amount);
        decimal income = Flow(TransactionType.Income), debtIn = Flow(TransactionType.DebtIn);
        decimal transfers = Flow(TransactionType.Transfer), unrouted = -Flow(TransactionType.Expense);
        // Прочее — корректировки, долговые списания мимо конвертов и курсовые разницы: остаток тождества.
        var other = toBeBudgeted - opening - income - debtIn - transfers + unrouted + deposits;
        return new MonthlyZbbOverview(year, month, toBeBudgeted, opening, income,
            PlannedIncomeOperations(year, month).Sum(p => p.Amount), deposits, statuses,
            transfers, unrouted, other, debtIn);
    }

    /// <summary>Путь целевого конверта к цели: по точке на конец прошлых месяцев, текущий месяц и
    /// проекция на срок при рекомендованном взносе; null — не целевой конверт.</summary>
    public GoalProgress? GetGoalProgress(Guid envelopeId, DateOnly today)
    {
        var envelope = session.Envelopes.GetAll(includeArchived: true).FirstOrDefault(e => e.Id == envelopeId);
        if (envelope is not { IsGoal: true, TargetAmount: { } target, TargetDate: { } deadline }) return null;
        var entries = session.Envelopes.GetEntries(envelopeId);
        var spending = GetEnvelopeSpending([envelope]);
        decimal BalanceOn(DateOnly date) => entries.Where(e => e.Date <= date).Sum(e => e.Amount)
            - spending.Where(s => s.Date <= date).Sum(s => s.Amount);
        var balance = BalanceOn(today);
        var start = new DateOnly(envelope.StartDate.Year, envelope.StartDate.Month, 1);
        var current = new DateOnly(today.Year, today.Month, 1);
        // Взнос и проекция — от остатка до начала месяца, как на карточке: взнос этого месяца не считается дважды.
        var beforeMonth = BalanceOn(current.AddDays(-1));
        var contribution = EnvelopeRules.MonthlyContribution(envelope, beforeMonth, current);
        var points = new List<GoalProgressPoint>();
        for (var month = start; month < current; month = month.AddMonths(1))
            points.Add(new GoalProgressPoint(month, null, BalanceOn(month.AddMonths(1).AddDays(-1))));
        points.Add(new GoalProgressPoint(current, balance, balance));
        points.Add(new GoalProgressPoint(new DateOnly(deadline.Year, deadline.Month, 1),
            beforeMonth + (contribution ?? 0m) * EnvelopeRules.RefillMonths(today, deadline), null));
        // Отклонение от ровного пути: от нуля в месяце начала до цели в месяце срока.
        var elapsed = Math.Max(0, (current.Year - start.Year) * 12 + current.Month - start.Month);
        var planned = target * Math.Min(1m, (decimal)elapsed / EnvelopeRules.RefillMonths(envelope.StartDate, deadline));
        return new GoalProgress(envelopeId, target, deadline, balance, contribution, balance - planned, points);
    }

    /// <summary>
    /// Досоздаёт по сегодняшний день сгенерированные записи: авто-пополнение закрывает перерасход
    /// конверта в день расхода, сброс периода в последний день прошедшего месяца обнуляет остаток
    /// помесячного конверта. Записи, разошедшиеся с расчётом после правки операций, поправляются.
    /// </summary>
    public void EnsureGeneratedEntries()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var spending = GetEnvelopeSpending();
        foreach (var envelope in session.Envelopes.GetAll(includeArchived: true))
        {
            var entries = session.Envelopes.GetEntries(envelope.Id);
            var generated = entries.Where(e => e.Kind is EnvelopeEntryKind.AutoRefill or EnvelopeEntryKind.PeriodReset).ToList();
            var moves = entries.Except(generated).Select(e => (e.Date, e.Amount))
                .Concat(spending.Where(s => s.EnvelopeId == envelope.Id).Select(s => (s.Date, Amount: -s.Amount)))
                .ToLookup(m => m.Date, m => m.Amount);
            var wanted = new Dictionary<(EnvelopeEntryKind, DateOnly), decimal>();
            var balance = 0m;
            var first = moves.Select(m => m.Key).Append(envelope.StartDate).Min();
            for (var day = first; day <= today; day = day.AddDays(1))
            {
                balance += moves[day].Sum();
                if (envelope.AutoRefill && balance < 0m)
                {
                    wanted[(EnvelopeEntryKind.AutoRefill, day)] = -balance;
                    balance = 0m;
                }
                if (envelope.ResetPeriod == EnvelopeResetPeriod.Month && day.AddDays(1).Day == 1 && day < today && balance != 0m)
                {
                    wanted[(EnvelopeEntryKind.PeriodReset, day)] = -balance;
                    balance = 0m;
                }
            }
            foreach (var entry in generated)
            {
                if (!wanted.Remove((entry.Kind, entry.Date), out var amount)) session.Envelopes.DeleteGeneratedEntry(entry.Id);
                else if (amount != entry.Amount) session.Envelopes.UpdateGeneratedEntryAmount(entry.Id, amount);
            }
            foreach (var ((kind, date), amount) in wanted)
                session.Envelopes.AddEntry(new EnvelopeEntry { EnvelopeId = envelope.Id, Date = date, Amount = amount, Kind = kind });
        }
    }

    /// <summary>
    /// Проведённые расходы бюджетных счетов по конвертам, с местной датой и суммой в учётной валюте:
    /// конверт операции, а без него — конверт статьи расхода (или её родителя), если он учитывает траты.
    /// <paramref name="from"/> включительно, <paramref name="to"/> — нет; null — без границы.
    /// </summary>
    public List<Spending> GetEnvelopeSpending(IReadOnlyCollection<Envelope>? envelopes = null, DateOnly? from = null, DateOnly? to = null)
    {
        var all = session.Envelopes.GetAll(includeArchived: true);
        var wanted = (envelopes ?? all).Select(e => e.Id).ToHashSet();
        var known = all.Select(e => e.Id).ToHashSet();
        var byCategory = all.Where(e => e.CategoryId != null && e.TrackSpending)
            .GroupBy(e => e.CategoryId!.Value).ToDictionary(g => g.Key, g => g.First().Id);
        var parents = session.Categories.GetAll(CategoryKind.Expense, includeArchived: true).ToDictionary(c => c.Id, c => c.ParentId);
        Guid? Resolve(Guid? category) => category is not { } id ? null
            : byCategory.TryGetValue(id, out var e) ? e
            : parents.GetValueOrDefault(id) is { } parent && byCategory.TryGetValue(parent, out var p) ? p : null;
        var budget = BudgetAccounts();
        var minorUnits = CurrencyInfo.Get(session.BaseCurrencyCode).MinorUnits;
        var result = new List<Spending>();
        foreach (var t in Posted())
        {
            var date = LocalDate(t.DateUtc);
            if (!budget.ContainsKey(t.AccountId) || date < from || date >= to) continue;
            IEnumerable<(Guid?, decimal)> parts =
                t.EnvelopeId is { } stored && known.Contains(stored) ? [(stored, t.BaseAmount)]
                : t.Type != TransactionType.Expense ? []
                : t.Splits.Count == 0 ? [(Resolve(t.CategoryId), t.BaseAmount)]
                : t.Splits.Zip(MoneyMath.AllocateByWeights(MoneyMath.Round(t.BaseAmount, minorUnits),
                    t.Splits.Select(s => s.Amount).ToArray(), minorUnits), (s, a) => (Resolve(s.CategoryId), a));
            foreach (var (envelopeId, amount) in parts)
                if (envelopeId is { } id && wanted.Contains(id)) result.Add((id, date, amount, t.Id));
        }
        return result;
    }

    /// <summary>Задаёт план месяца конверта; с <paramref name="andFollowing"/> — и во всех уже
    /// заведённых следующих месяцах.</summary>
    public void SetMonthlyPlan(Guid envelopeId, int year, int month, decimal? amount, bool andFollowing)
    {
        if (!andFollowing)
        {
            session.Envelopes.UpsertMonthPlan(envelopeId, year, month, amount);
            return;
        }
        session.Envelopes.EnsureMonthRow(envelopeId, year, month);
        session.Envelopes.UpdateMonthPlansFrom(envelopeId, year, month, amount);
    }

    /// <summary>Наполнение конвертов за месяц: все записи месяца, кроме сброса периода.</summary>
    public Dictionary<Guid, decimal> SizesForMonth(int year, int month)
    {
        var start = new DateOnly(year, month, 1);
        return Load().Entries.Where(e => e.Kind != EnvelopeEntryKind.PeriodReset && e.Date >= start && e.Date < start.AddMonths(1))
            .GroupBy(e => e.EnvelopeId).ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
    }

    /// <summary>Правит ручную запись конверта.</summary>
    public void UpdateEntry(Guid entryId, DateOnly date, decimal amount, string? comment) =>
        session.Envelopes.UpdateEntry(entryId, date, amount, comment);

    /// <summary>Удаляет ручную запись конверта.</summary>
    public void DeleteEntry(Guid entryId) => session.Envelopes.DeleteEntry(entryId);

    /// <summary>Тождество на конец месяца: деньги бюджетных счетов = конверты + «к распределению».</summary>
    public FederationCheck CheckFederation(int year, int month)
    {
        var state = Load();
        var end = new DateOnly(year, month, 1).AddMonths(1).AddDays(-1);
        var endUtc = end.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var onBudget = state.Budget.Values.Sum(a => ToBase(session.Accounts.GetBalanceBefore(a.Id, endUtc), a.CurrencyCode, end));
        var envelopes = state.Envelopes.Sum(e => Balance(state, e.Id, end));
        var toBeBudgeted = ToBeBudgetedOn(state, end);
        return new FederationCheck(year, month, onBudget, envelopes, toBeBudgeted, onBudget - envelopes - toBeBudgeted);
    }

    /// <summary>«К распределению» на последний день месяца.</summary>
    public decimal ToBeBudgetedForMonth(int year, int month) =>
        ToBeBudgetedOn(Load(), new DateOnly(year, month, 1).AddMonths(1).AddDays(-1));

    /// <summary>Проведённые доходы бюджетных счетов за месяц.</summary>
    public decimal PostedIncomeForMonth(int year, int month) =>
        Load().Flows.Where(f => f.Type == TransactionType.Income && f.Date.Year == year && f.Date.Month == month).Sum(f => f.Amount);

    /// <summary>Плановые (непроведённые) доходы бюджетных счетов за месяц, по датам.</summary>
    public List<(DateOnly Date, decimal Amount)> PlannedIncomeOperations(int year, int month)
    {
        var budget = BudgetAccounts();
        return session.Transactions.Query(new TransactionFilter { Type = TransactionType.Income, IsPosted = false, Limit = int.MaxValue })
            .Where(t => budget.ContainsKey(t.AccountId)).Select(t => (Date: LocalDate(t.DateUtc), Amount: t.BaseAmount))
            .Where(p => p.Date.Year == year && p.Date.Month == month).OrderBy(p => p.Date).ToList();
    }

    private State Load()
    {
        EnsureGeneratedEntries();
        var envelopes = session.Envelopes.GetAll(includeArchived: true);
        var spending = GetEnvelopeSpending();
        var routed = spending.GroupBy(s => s.TransactionId).ToDictionary(g => g.Key, g => g.Sum(s => s.Amount));
        var budget = BudgetAccounts();
        var flows = new List<(DateOnly, TransactionType, decimal)>();
        foreach (var t in Posted())
        {
            // Сторона бюджетного счёта по знаку типа; расход, отнесённый на конверт, сюда не идёт.
            var sign = t.Type is TransactionType.Income or TransactionType.DebtIn or TransactionType.BalanceAdjustment ? 1m : -1m;
            var amount = (budget.ContainsKey(t.AccountId) ? sign * t.BaseAmount : 0m)
                + (t.ToAccountId is { } to && budget.ContainsKey(to) ? t.BaseAmount : 0m)
                + routed.GetValueOrDefault(t.Id);
            if (amount != 0m) flows.Add((LocalDate(t.DateUtc), t.Type, amount));
        }
        return new State(envelopes, envelopes.SelectMany(e => session.Envelopes.GetEntries(e.Id)).ToList(), spending, budget, flows,
            session.Categories.GetAll(includeArchived: true).ToDictionary(c => c.Id, c => c.Name));
    }

    private decimal ToBeBudgetedOn(State state, DateOnly date) =>
        state.Budget.Values.Sum(a => ToBase(a.OpeningBalance, a.CurrencyCode, date))
        + state.Flows.Where(f => f.Date <= date).Sum(f => f.Amount)
        - state.Entries.Where(e => e.Date <= date).Sum(e => e.Amount);

    private static decimal Balance(State state, Guid id, DateOnly date) =>
        state.Entries.Where(e => e.EnvelopeId == id && e.Date <= date).Sum(e => e.Amount)
        - state.Spending.Where(s => s.EnvelopeId == id && s.Date <= date).Sum(s => s.Amount);

    private static decimal Size(State state, Guid id, DateOnly month) => state.Entries
        .Where(e => e.EnvelopeId == id && e.Kind != EnvelopeEntryKind.PeriodReset && e.Date >= month && e.Date < month.AddMonths(1))
        .Sum(e => e.Amount);

    private static decimal AutoRefilled(State state, Guid id, DateOnly month) => state.Entries
        .Where(e => e.EnvelopeId == id && e.Kind == EnvelopeEntryKind.AutoRefill && e.Date >= month && e.Date < month.AddMonths(1))
        .Sum(e => e.Amount);

    private static decimal Spent(State state, Guid id, DateOnly from, DateOnly to) =>
        state.Spending.Where(s => s.EnvelopeId == id && s.Date >= from && s.Date <= to).Sum(s => s.Amount);

    private static string NameOf(State state, Envelope envelope) =>
        DisplayName(envelope, envelope.CategoryId is { } id ? state.Categories.GetValueOrDefault(id, "?") : "");

    private Dictionary<Guid, Account> BudgetAccounts() =>
        session.Accounts.GetAll(includeArchived: true).Where(a => a.ParticipatesInBudget).ToDictionary(a => a.Id);

    private List<Transaction> Posted() =>
        session.Transactions.Query(new TransactionFilter { IsPosted = true, Limit = int.MaxValue });

    private static DateOnly LocalDate(DateTime utc) => DateOnly.FromDateTime(utc.ToLocalTime());

    private decimal ToBase(decimal amount, string currencyCode, DateOnly date) =>
        currencyCode == session.BaseCurrencyCode || amount == 0m ? amount
        : session.Rates.GetForConversion(currencyCode, date) is { } rate ? MoneyMath.Round(amount * rate.RateToBase, session.BaseCurrencyCode)
        : amount;
}
