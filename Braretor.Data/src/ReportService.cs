/*
 * Builds read-only reports from a BookSession, with every amount in the base currency. Income,
 * expense, tag and counterparty reports query transactions, drop those outside the chosen
 * accounts, round each base amount to the base currency's minor units and sum it into a dictionary
 * through Add. They then sort the rows by amount and add percentages. The envelope ledgers first
 * gather every movement through LoadLedgerMovements and then cut them to the period with
 * OrderForLedger. Daily cash flow and net worth history replay every transaction through
 * AccountBalanceTx and convert the result with ToBase or the valuation service. The current net
 * worth reads stored balances instead.
 */
using Braretor.Core;
using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>Отчёты: доходы/расходы по категориям, конвертам, тегам и контрагентам, карточки конвертов, денежный поток и капитал.</summary>
public sealed class ReportService
{
    private BookSession _session;
    /// <summary>
    /// Valuation service over the same session; it prices accounts whose balance is held in
    /// instrument units rather than money.
    /// </summary>
    private readonly AccountValuationService _valuation;
    public ReportService(BookSession session) { _session = session; _valuation = new AccountValuationService(_session); }

    /// <summary>
    /// Read again on each access; LoadLedgerMovements and ToBase use it to round amounts to the
    /// base currency's precision.
    /// </summary>
    private int MinorUnits => CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits;

    /// <summary>Доходы/расходы по категориям за период.
    /// Разбитые транзакции раскладываются по своим категориям через AllocateByWeights — без остатка.</summary>
    public List<CategoryReportRow> ByCategory(CategoryKind kind, DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<Guid>? accountIds = null, bool includePlanned = false)
    {
        int minorUnits = CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits;
        // Any kind other than Income is reported as expense.
        var type = kind == CategoryKind.Income ? TransactionType.Income : TransactionType.Expense;
        // With includePlanned the IsPosted filter is null instead of true; Limit int.MaxValue asks
        // for every matching transaction.
        var txs = _session.Transactions.Query(new TransactionFilter { Type = type, FromUtc = fromUtc, ToUtc = toUtc, IsPosted = includePlanned ? null : true, Limit = int.MaxValue });
        // Archived categories are included so that old transactions still resolve to a name.
        var categories = _session.Categories.GetAll(includeArchived: true).ToDictionary(c => c.Id, c => c.Name);
        var byCategory = new Dictionary<Guid, decimal>();
        foreach (var t in txs)
        {
            // A null accountIds means all accounts; an empty collection excludes every
            // transaction.
            if (accountIds != null && !accountIds.Contains(t.AccountId)) continue;
            // Rounded before allocation so the split shares add up exactly to this rounded total.
            decimal baseAmt = MoneyMath.Round(t.BaseAmount, minorUnits);
            if (t.Splits.Count > 0)
            {
                var parts = t.Splits.Select(s => s.Amount).ToArray();
                // The splits' own amounts act as weights for dividing the base amount.
                var allocated = MoneyMath.AllocateByWeights(baseAmt, parts, minorUnits);
                // allocated[i] belongs to Splits[i]; the two arrays share one index order.
                for (int i = 0; i < t.Splits.Count; i++) Add(byCategory, t.Splits[i].CategoryId, allocated[i]);
            }
            else Add(byCategory, t.CategoryId ?? Guid.Empty, baseAmt);
        }
        // The total includes the uncategorised row, so percentages are shares of everything
        // reported.
        decimal total = byCategory.Values.Sum();
        // Guid.Empty is the uncategorised bucket and gets a null id; an unknown id shows "?". For
        // example, 250 of a total of 1000 gives 25.0. Math.Round uses banker's rounding here, and
        // a zero total gives 0 rather than dividing by zero.
        return byCategory.OrderByDescending(kv => kv.Value).Select(kv => new CategoryReportRow(kv.Key == Guid.Empty ? "Без категории" : categories.GetValueOrDefault(kv.Key, "?"), kv.Value, total == 0 ? 0 : Math.Round(kv.Value / total * 100, 1), kv.Key == Guid.Empty ? (Guid?)null : kv.Key)).ToList();
    }

    /// <summary>Расходы по конвертам за период.</summary>
    public List<CategoryReportRow> ByEnvelope(DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<Guid>? accountIds = null, bool includePlanned = false)
    {
        // The lookup is built once, and every transaction below resolves through it.
        var lookup = BuildEnvelopeLookup();
        int minorUnits = CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits;
        var txs = _session.Transactions.Query(new TransactionFilter { Type = TransactionType.Expense, FromUtc = fromUtc, ToUtc = toUtc, IsPosted = includePlanned ? null : true, Limit = int.MaxValue });
        var byEnvelope = new Dictionary<Guid, decimal>();
        foreach (var t in txs)
        {
            if (accountIds != null && !accountIds.Contains(t.AccountId)) continue;
            decimal baseAmt = MoneyMath.Round(t.BaseAmount, minorUnits);
            // A stored envelope id takes the whole amount, even for a split transaction, but only
            // if that envelope still exists (archived ones count). Otherwise the category decides.
            if (t.EnvelopeId is { } stored && lookup.ContainsEnvelope(stored))
            {
                Add(byEnvelope, stored, baseAmt);
                continue;
            }
            if (t.Splits.Count == 0)
            {
                // An unsplit transaction goes to its category's envelope, or to Guid.Empty when
                // none matches.
                Add(byEnvelope, lookup.ResolveEnvelopeId(t.CategoryId), baseAmt);
            }
            else
            {
                var parts = t.Splits.Select(s => s.Amount).ToArray();
                // Each split share resolves on its own, so one transaction can feed several
                // envelopes.
                var alloc = MoneyMath.AllocateByWeights(baseAmt, parts, minorUnits);
                for (int i = 0; i < t.Splits.Count; i++)
                    Add(byEnvelope, lookup.ResolveEnvelopeId(t.Splits[i].CategoryId), alloc[i]);
            }
        }
        decimal total = byEnvelope.Values.Sum();
        // Every non-empty key came from the lookup, so DisplayNameOf always finds it. Rows carry
        // no id.
        return byEnvelope
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new CategoryReportRow(
                kv.Key == Guid.Empty ? "Без конверта" : lookup.DisplayNameOf(kv.Key),
                kv.Value,
                total == 0 ? 0 : Math.Round(kv.Value / total * 100, 1),
                null))
            .ToList();
    }

    /// <summary>Карточка одного конверта за период (<c>fromUtc</c>/<c>toUtc</c>): пополнения, изъятия, расходы с привязкой
    /// к конверту, принятые ежемесячные пополнения, плюс входящий остаток на начало периода.</summary>
    public EnvelopeLedgerReport EnvelopeLedger(Guid envelopeId, DateTime fromUtc, DateTime toUtc)
    {
        // Archived envelopes are included; an unknown id gives an empty report with zero balances.
        var envelope = _session.Envelopes.GetAll(includeArchived: true).FirstOrDefault(e => e.Id == envelopeId);
        if (envelope == null) return new EnvelopeLedgerReport(0, Array.Empty<EnvelopeLedgerRow>(), 0);

        // The UTC bounds become local calendar dates because movements are dated with DateOnly.
        var fromDate = DateOnly.FromDateTime(fromUtc.ToLocalTime());
        var toDate = DateOnly.FromDateTime(toUtc.ToLocalTime());

        // All movements are loaded without a date filter, because the opening balance needs the
        // earlier ones.
        var allMovements = LoadLedgerMovements(new[] { envelope });

        // Contributions have AffectsBalance false, so they never enter the opening, running or
        // closing balance.
        decimal opening = allMovements.Where(m => m.Date < fromDate && m.AffectsBalance).Sum(m => m.Amount);
        decimal running = opening;
        var rows = new List<EnvelopeLedgerRow>();
        // OrderForLedger keeps fromDate <= date < toDate, so toDate itself is excluded.
        foreach (var m in OrderForLedger(allMovements, fromDate, toDate))
        {
            // The balance moves before the Hidden check, so hidden period-reset entries still
            // change it without showing a row.
            if (m.AffectsBalance) running += m.Amount;
            if (m.Hidden) continue;
            rows.Add(new EnvelopeLedgerRow(m.Date, m.Kind, m.Title, m.Comment, m.Amount, running, m.EntryId, m.AccountName));
        }
        // The closing balance is the running balance after the last movement; for example, opening
        // 500, deposit +200 and spending −150 give 550.
        return new EnvelopeLedgerReport(opening, rows, running);
    }

    /// <summary>Сводные карточки по всем конвертам за период: на каждый конверт — остаток на начало,
    /// пополнения, изъятия, расходы и остаток на конец; плюс общая хронология движений всех конвертов.</summary>
    public EnvelopesLedgerReport EnvelopesLedger(DateTime fromUtc, DateTime toUtc)
    {
        var envelopes = _session.Envelopes.GetAll(includeArchived: true);
        // With no envelopes there is nothing to load, so both lists come back empty.
        if (envelopes.Count == 0) return new EnvelopesLedgerReport(Array.Empty<EnvelopeLedgerSummary>(), Array.Empty<EnvelopesLedgerRow>());

        var fromDate = DateOnly.FromDateTime(fromUtc.ToLocalTime());
        var toDate = DateOnly.FromDateTime(toUtc.ToLocalTime());
        var categoryNames = _session.Categories.GetAll(CategoryKind.Expense, includeArchived: true).ToDictionary(c => c.Id, c => c.Name);
        // The display name uses the envelope's category name: "?" if that category is unknown, an
        // empty string if the envelope has none.
        var envelopeNames = envelopes.ToDictionary(e => e.Id, e => EnvelopeService.DisplayName(e, e.CategoryId is { } categoryId ? categoryNames.GetValueOrDefault(categoryId, "?") : ""));
        // One load serves all envelopes; each summary below then filters it by envelope id.
        var allMovements = LoadLedgerMovements(envelopes);

        var summaries = new List<EnvelopeLedgerSummary>();
        foreach (var env in envelopes)
        {
            var movements = allMovements.Where(m => m.EnvelopeId == env.Id).ToList();
            // Same opening rule as EnvelopeLedger: only balance-affecting movements before the
            // period count.
            decimal opening = movements.Where(m => m.Date < fromDate && m.AffectsBalance).Sum(m => m.Amount);
            var inPeriod = movements.Where(m => m.Date >= fromDate && m.Date < toDate).ToList();
            // An envelope appears only if it has a non-zero opening or a balance-affecting
            // movement in the period; contributions alone are not enough.
            if (opening == 0 && !inPeriod.Any(m => m.AffectsBalance)) continue;
            // Deposits include auto-refills and positive manual entries. Hidden period-reset
            // entries also count here, by their sign.
            decimal inflows = inPeriod.Where(m => m.Kind == EnvelopeLedgerKind.Deposit).Sum(m => m.Amount);
            decimal outflows = inPeriod.Where(m => m.Kind == EnvelopeLedgerKind.Withdrawal).Sum(m => m.Amount);
            // Transfers are counted with spending; both amounts are already negative.
            decimal spent = inPeriod.Where(m => m.Kind is EnvelopeLedgerKind.Spent or EnvelopeLedgerKind.Transfer).Sum(m => m.Amount);
            // For example, opening 1000, inflows 300, outflows −200 and spent −450 give a closing
            // of 650.
            decimal closing = opening + inflows + outflows + spent; // изъятия и расходы уже отрицательные суммой
            summaries.Add(new EnvelopeLedgerSummary(env.Id, envelopeNames[env.Id], opening, inflows, outflows, spent, closing));
        }

        // One timeline across all envelopes, ordered by date and then Order, without hidden rows;
        // contributions stay visible here.
        var rows = OrderForLedger(allMovements, fromDate, toDate)
            .Where(m => !m.Hidden)
            .Select(m => new EnvelopesLedgerRow(m.Date, envelopeNames.GetValueOrDefault(m.EnvelopeId, "?"), m.Kind, m.Title, m.Comment, m.Amount))
            .ToList();
        // Summaries are sorted by closing balance, highest first, with ties broken by name.
        return new EnvelopesLedgerReport(summaries.OrderByDescending(s => s.Closing).ThenBy(s => s.Name).ToList(), rows);
    }

    /// <summary>
    /// One ledger line. Order sorts within a date: auto-refills and contributions are −1, other
    /// entries 0 and spending 1. EntryId is set only for manual entries. Hidden marks period
    /// resets, and AffectsBalance is false only for contributions.
    /// </summary>
    private readonly record struct LedgerMovement(
        Guid EnvelopeId,
        DateOnly Date,
        int Order,
        EnvelopeLedgerKind Kind,
        string Title,
        string Comment,
        decimal Amount,
        Guid? EntryId = null,
        bool Hidden = false,
        bool AffectsBalance = true,
        string AccountName = "");

    /// <summary>Все движения конвертов из <paramref name="envelopes"/> (записи журнала конверта, принятые
    /// ежемесячные пополнения, расходы), ничего не фильтруя по периоду — вызывающий сам фильтрует по датам.</summary>
    private List<LedgerMovement> LoadLedgerMovements(IReadOnlyList<Envelope> envelopes)
    {
        // Called before any entries are read, so the reads below see whatever entries it creates.
        new EnvelopeService(_session).EnsureGeneratedEntries();

        var categories = _session.Categories.GetAll(CategoryKind.Expense, includeArchived: true).ToDictionary(c => c.Id, c => c.Name);
        var accounts = _session.Accounts.GetAll(true).ToDictionary(a => a.Id, a => a.DisplayName);
        var debtPartyNames = _session.Debts.GetParties(includeArchived: true).ToDictionary(p => p.Id, p => p.Name);
        // The debt title depends on direction: Borrowed gets the "Возврат долга: " prefix and any
        // other direction "Долг: ", followed by the party name or "?".
        var debtNames = _session.Debts.GetDebts().ToDictionary(d => d.Id, d => (d.Direction == DebtDirection.Borrowed ? "Возврат долга: " : "Долг: ") + debtPartyNames.GetValueOrDefault(d.PartyId, "?"));

        var movements = new List<LedgerMovement>();

        foreach (var envelope in envelopes)
        {
            foreach (var entry in _session.Envelopes.GetEntries(envelope.Id))
            {
                // A zero-amount entry counts as a deposit.
                bool deposit = entry.Amount >= 0m;
                bool isEnd = entry.Kind == EnvelopeEntryKind.PeriodReset;
                bool isAutoFill = entry.Kind == EnvelopeEntryKind.AutoRefill;
                // Label priority: period reset first, then auto-refill, then the sign of the
                // amount.
                string reason = isEnd ? "Опустошение периода" : isAutoFill ? "Автопополнение конверта" : deposit ? "Положили в конверт" : "Изъяли из конверта";
                // Auto-refills get Order −1 so they come before other movements on the same date.
                // The amount is rounded to the base currency's minor units.
                movements.Add(new LedgerMovement(envelope.Id, entry.Date, isAutoFill ? -1 : 0, deposit ? EnvelopeLedgerKind.Deposit : EnvelopeLedgerKind.Withdrawal, reason, entry.Comment?.Trim() ?? "", MoneyMath.Round(entry.Amount, MinorUnits), entry.Kind == EnvelopeEntryKind.Manual ? entry.Id : null, Hidden: isEnd));
            }
        }

        // Contributions are read for all envelopes and then narrowed to the requested ones.
        foreach (var contribution in _session.Envelopes.GetAllContributions())
        {
            if (!envelopes.Any(e => e.Id == contribution.EnvelopeId)) continue;
            // Shown in the ledger with AffectsBalance false, so they never change any balance.
            movements.Add(new LedgerMovement(contribution.EnvelopeId, contribution.Date, -1, EnvelopeLedgerKind.Contribution, "Принято ежемесячное пополнение", "", MoneyMath.Round(contribution.Amount, MinorUnits), AffectsBalance: false));
        }

        var envelopeIds = envelopes.Select(e => e.Id).ToHashSet();
        foreach (var (envelopeId, date, amount, txId) in new EnvelopeService(_session).GetEnvelopeSpending(envelopes, null, null))
        {
            // The same envelope-set filter is applied to the spending returned.
            if (!envelopeIds.Contains(envelopeId)) continue;
            // The transaction may be missing; the title then becomes "—" and the comment and
            // account name stay empty.
            var tx = _session.Transactions.GetById(txId);
            var kind = tx is { Type: TransactionType.Transfer } ? EnvelopeLedgerKind.Transfer : EnvelopeLedgerKind.Spent;
            // The amount is negated so spending lowers the envelope balance; Order 1 puts it after
            // entries on the same date.
            movements.Add(new LedgerMovement(envelopeId, date, 1, kind, LedgerSpendingTitle(tx, kind, categories, accounts, debtNames), tx?.Comment?.Trim() ?? "", -MoneyMath.Round(amount, MinorUnits), AccountName: tx == null ? "" : accounts.GetValueOrDefault(tx.AccountId, "")));
        }
        return movements;
    }

    // По датам, в одной дате — по порядку движения.
    private static IEnumerable<LedgerMovement> OrderForLedger(List<LedgerMovement> movements, DateOnly fromDate, DateOnly toDate)
        => movements.Where(m => m.Date >= fromDate && m.Date < toDate).OrderBy(m => m.Date).ThenBy(m => m.Order);

    /// <summary>
    /// Title precedence: a missing transaction, then debt types, then transfers as "from → to",
    /// then split categories joined with " + ", then the single category, and finally "Без статьи".
    /// </summary>
    private static string LedgerSpendingTitle(Transaction? t, EnvelopeLedgerKind kind, Dictionary<Guid, string> categories, Dictionary<Guid, string> accounts, Dictionary<Guid, string> debtNames)
    {
        if (t == null) return "—";
        // A debt transaction with no DebtId looks up Guid.Empty, which normally falls back to
        // "Долг".
        if (t.Type.IsDebt()) return debtNames.GetValueOrDefault(t.DebtId ?? Guid.Empty, "Долг");
        if (kind == EnvelopeLedgerKind.Transfer) return "Перевод: " + accounts.GetValueOrDefault(t.AccountId, "?") + " → " + (t.ToAccountId is { } toId ? accounts.GetValueOrDefault(toId, "?") : "?");
        if (t.Splits.Count > 0) return string.Join(" + ", t.Splits.Select(s => categories.GetValueOrDefault(s.CategoryId, "?")));
        return t.CategoryId is { } id ? categories.GetValueOrDefault(id, "?") : "Без статьи";
    }

    /// <summary>Конверты и категории расходов, собранные за один проход: имена конвертов и к какому конверту
    /// относится категория (напрямую или через родительскую категорию).</summary>
    private sealed class EnvelopeLookup(Dictionary<Guid, Envelope> byId, Dictionary<Guid, Envelope> byCategory, Dictionary<Guid, Guid?> parentByCategory, Dictionary<Guid, string> categoryNames)
    {
        public bool ContainsEnvelope(Guid id) => byId.ContainsKey(id);

        /// <summary>
        /// Indexes byId directly, so an id outside the lookup throws KeyNotFoundException; callers
        /// pass only ids that came from it.
        /// </summary>
        public string DisplayNameOf(Guid id) => EnvelopeService.DisplayName(byId[id], CategoryNameOf(byId[id].CategoryId));

        public string CategoryNameOf(Guid? categoryId) => categoryId is { } id ? categoryNames.GetValueOrDefault(id, "?") : "";

        /// <summary>
        /// Checks the category itself, then only its direct parent; grandparents are never checked.
        /// For example, subcategory C under P, with an envelope on P, resolves to P's envelope. A
        /// null category gives Guid.Empty.
        /// </summary>
        public Guid ResolveEnvelopeId(Guid? categoryId)
        {
            if (categoryId is not { } id) return Guid.Empty;
            if (byCategory.TryGetValue(id, out var e)) return e.Id;
            // An unknown category id gives a null parent, so the lookup falls through to
            // Guid.Empty.
            if (parentByCategory.GetValueOrDefault(id) is { } parentId && byCategory.TryGetValue(parentId, out var pe)) return pe.Id;
            return Guid.Empty;
        }
    }

    private EnvelopeLookup BuildEnvelopeLookup()
    {
        var envelopes = _session.Envelopes.GetAll(includeArchived: true);
        var categories = _session.Categories.GetAll(CategoryKind.Expense, includeArchived: true);
        var byId = envelopes.ToDictionary(e => e.Id);
        // When several envelopes share a category, the first in GetAll order wins for category
        // resolution.
        var byCategory = envelopes.Where(e => e.CategoryId != null).GroupBy(e => e.CategoryId!.Value).ToDictionary(g => g.Key, g => g.First());
        // Only expense categories are loaded, so parent links and names cover expense categories
        // only.
        var parentByCategory = categories.ToDictionary(c => c.Id, c => c.ParentId);
        var nameById = categories.ToDictionary(c => c.Id, c => c.Name);
        return new EnvelopeLookup(byId, byCategory, parentByCategory, nameById);
    }

    public List<CategoryReportRow> ByTag(DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<Guid>? accountIds = null, bool includePlanned = false)
    {
        int minorUnits = CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits;
        var tags = _session.Tags.GetAll().ToDictionary(t => t.Id, t => t.Name);
        var txs = _session.Transactions.Query(new TransactionFilter { Type = TransactionType.Expense, FromUtc = fromUtc, ToUtc = toUtc, IsPosted = includePlanned ? null : true, Limit = int.MaxValue });
        var byTag = new Dictionary<Guid, decimal>(); // Guid.Empty — без тега
        foreach (var t in txs)
        {
            if (accountIds != null && !accountIds.Contains(t.AccountId)) continue;
            decimal baseAmt = MoneyMath.Round(t.BaseAmount, minorUnits);
            // Untagged expenses go to the Guid.Empty row.
            if (t.TagIds.Count == 0) { Add(byTag, Guid.Empty, baseAmt); continue; }
            // Distinct stops a repeated tag id from counting one transaction twice. Because rows
            // overlap, they can add up to more than the total.
            foreach (var tag in t.TagIds.Distinct()) Add(byTag, tag, baseAmt); // одна транзакция — в строке каждого своего тега, без дробления
        }
        // Each transaction counts once in the total. For example, one expense of 100 tagged A and
        // B gives rows A 100 and B 100 against a total of 100, so each shows 100.0%.
        decimal total = byTag.GetValueOrDefault(Guid.Empty) + txs.Where(t => t.TagIds.Count > 0 && (accountIds == null || accountIds.Contains(t.AccountId))).Sum(t => MoneyMath.Round(t.BaseAmount, minorUnits));
        return byTag.OrderByDescending(kv => kv.Value).Select(kv => new CategoryReportRow(kv.Key == Guid.Empty ? "Без тега" : tags.GetValueOrDefault(kv.Key, "?"), kv.Value, total == 0 ? 0 : Math.Round(kv.Value / total * 100, 1), null)).ToList();
    }

    public List<CategoryReportRow> ByCounterparty(DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<Guid>? accountIds = null, bool includePlanned = false)
    {
        int minorUnits = CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits;
        var counterparties = _session.Counterparties.GetAll(includeArchived: true).ToDictionary(c => c.Id, c => c.Name);
        var txs = _session.Transactions.Query(new TransactionFilter { Type = TransactionType.Expense, FromUtc = fromUtc, ToUtc = toUtc, IsPosted = includePlanned ? null : true, Limit = int.MaxValue });
        var byCounterparty = new Dictionary<Guid, decimal>(); // Guid.Empty — без контрагента
        foreach (var t in txs)
        {
            if (accountIds != null && !accountIds.Contains(t.AccountId)) continue;
            decimal baseAmt = MoneyMath.Round(t.BaseAmount, minorUnits);
            // Transactions with no counterparty go to the Guid.Empty row.
            Add(byCounterparty, t.CounterpartyId ?? Guid.Empty, baseAmt);
        }
        decimal total = byCounterparty.Values.Sum();
        // Percentages are shares of all listed expenses, rounded to one decimal, and 0 when the
        // total is zero.
        return byCounterparty.OrderByDescending(kv => kv.Value).Select(kv => new CategoryReportRow(kv.Key == Guid.Empty ? "Без контрагента" : counterparties.GetValueOrDefault(kv.Key, "?"), kv.Value, total == 0 ? 0 : Math.Round(kv.Value / total * 100, 1), null)).ToList();
    }

    /// <summary>Денежный поток по месяцам: приход/расход реальных транзакций (без переводов/долгов/корректировок).</summary>
    public List<CashFlowRow> CashFlow(DateTime fromUtc, DateTime toUtc, bool includePlanned = false)
    {
        int minorUnits = CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits;
        // No type filter is set here; unwanted types are skipped in the loop.
        var txs = _session.Transactions.Query(new TransactionFilter { FromUtc = fromUtc, ToUtc = toUtc, IsPosted = includePlanned ? null : true, Limit = int.MaxValue });
        // The (year, month) tuple key keeps rows in date order. Months with no transactions
        // produce no row.
        var byMonth = new SortedDictionary<(int Year, int Month), (decimal Income, decimal Expense)>();
        foreach (var t in txs)
        {
            if (t.Type is TransactionType.Transfer or TransactionType.BalanceAdjustment || t.Type.IsDebt()) continue;
            // The month is taken from local time, not UTC.
            var local = t.DateUtc.ToLocalTime();
            var key = (local.Year, local.Month);
            var cur = byMonth.GetValueOrDefault(key);
            decimal baseAmt = MoneyMath.Round(t.BaseAmount, minorUnits);
            // After the exclusions above, any type other than Income counts as expense.
            byMonth[key] = t.Type == TransactionType.Income ? (cur.Income + baseAmt, cur.Expense) : (cur.Income, cur.Expense + baseAmt);
        }
        return byMonth.Select(kv => new CashFlowRow(kv.Key.Year, kv.Key.Month, kv.Value.Income, kv.Value.Expense)).ToList();
    }

    /// <summary>Приход и расход по каждому дню диапазона <c>fromUtc</c>/<c>toUtc</c> (включая пустые дни) по выбранным
    /// счетам (<c>null</c> — все), без переводов/долгов/корректировок, плюс остаток этих счетов на конец каждого дня.</summary>
    public List<CashFlowDay> CashFlowDaily(DateTime fromUtc, DateTime toUtc, IReadOnlyCollection<Guid>? accountIds = null, bool includePlanned = false)
    {
        int minorUnits = CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits;
        // Archived accounts are included, then narrowed to accountIds when that is given.
        var accounts = _session.Accounts.GetAll(true).Where(a => accountIds == null || accountIds.Contains(a.Id)).ToList();
        var accountSet = accounts.Select(a => a.Id).ToHashSet();
        // No date filter, because each day's balance needs the full transaction history.
        var txs = _session.Transactions.Query(new TransactionFilter { IsPosted = includePlanned ? null : true, Limit = int.MaxValue });
        var fromDate = DateOnly.FromDateTime(fromUtc.ToLocalTime());
        // toUtc is exclusive, so the last day is the one before it; for example, 1 March to 1
        // April covers 1 to 31 March.
        var toDate = DateOnly.FromDateTime(toUtc.ToLocalTime()).AddDays(-1);
        if (toDate < fromDate) return new List<CashFlowDay>();

        var incomeByDate = new Dictionary<DateOnly, decimal>();
        var expenseByDate = new Dictionary<DateOnly, decimal>();
        foreach (var t in txs)
        {
            // Transfers, balance adjustments, debts and other accounts are left out of income and
            // expense, but the balance below still uses them.
            if (t.Type is TransactionType.Transfer or TransactionType.BalanceAdjustment || t.Type.IsDebt() || !accountSet.Contains(t.AccountId)) continue;
            var date = DateOnly.FromDateTime(t.DateUtc.ToLocalTime());
            if (date < fromDate || date > toDate) continue;
            decimal baseAmt = MoneyMath.Round(t.BaseAmount, minorUnits);
            if (t.Type == TransactionType.Income) incomeByDate[date] = incomeByDate.GetValueOrDefault(date) + baseAmt; else expenseByDate[date] = expenseByDate.GetValueOrDefault(date) + baseAmt;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        var days = new List<CashFlowDay>();
        for (var date = fromDate; date <= toDate; date = date.AddDays(1))
        {
            // Each day's balance replays every transaction for every account, so the cost grows
            // with days × accounts × transactions.
            days.Add(new CashFlowDay(date, MoneyMath.Round(incomeByDate.GetValueOrDefault(date), minorUnits), MoneyMath.Round(expenseByDate.GetValueOrDefault(date), minorUnits), MoneyMath.Round(AccountsBalanceAt(date, accounts, txs, today), minorUnits)));
        }
        return days;
    }

    /// <summary>Суммарный остаток счетов в базовой валюте на конец дня <paramref name="date"/>.</summary>
    private decimal AccountsBalanceAt(DateOnly date, List<Account> accounts, List<Transaction> txs, DateOnly today)
    {
        // The end of the day is local midnight of the next day in UTC; transactions strictly
        // before it count.
        var endUtc = date.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        decimal total = 0m;
        foreach (var account in accounts)
        {
            // The opening balance counts only once the account's opening date (or local creation
            // date) is on or before the day.
            decimal balance = (account.OpeningDate ?? DateOnly.FromDateTime(account.CreatedAtUtc.ToLocalTime())) > date ? 0m : account.OpeningBalance;
            foreach (var t in txs)
            {
                // Every transaction is offered; AccountBalanceTx returns 0 for those that do not
                // touch this account.
                if (t.DateUtc < endUtc) balance += AccountBalanceTx(t, account.Id);
            }
            // Instrument accounts are valued on that date by the valuation service; money accounts
            // are converted at that date's rate.
            total += account.IsInstrumentDenominated ? _valuation.ValueBaseOn(account, balance, date) : ToBase(balance, account.CurrencyCode, date);
        }
        return total;
    }

    public decimal NetWorthNow(IReadOnlyCollection<Guid>? accountIds = null, bool includePlanned = false)
        => NetWorthBreakdownNow(accountIds, includePlanned).Total;

    public NetWorthBreakdown NetWorthBreakdownNow(IReadOnlyCollection<Guid>? accountIds = null, bool includePlanned = false)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        decimal nonInvestment = 0, budgetScoped = 0;

        var groupTotals = new Dictionary<AccountLiquidity, decimal>();
        var instrumentTotals = new Dictionary<InstrumentKind, decimal>();
        foreach (var account in _session.Accounts.GetAll(true))
        {
            if (accountIds != null && !accountIds.Contains(account.Id)) continue;
            // Foreign-currency instrument accounts are left out unless the capital setting
            // includes them.
            if (IsForeignInstrumentAccount(account)) continue;
            // The current stored balance is used here instead of a transaction replay.
            decimal balance = _session.Accounts.GetBalance(account.Id, includePlanned);
            if (account.IsInstrumentDenominated)
            {
                decimal value = _valuation.ValueBaseOn(account, balance, today);
                // Instrument accounts worth zero are skipped, so they create no group.
                if (value == 0m) continue;
                // An account with no instrument, or an instrument that is not found, goes into the
                // Other bucket.
                InstrumentKind bucket = account.InstrumentId is { } id && _session.Instruments.GetById(id) is { } ins ? ins.Kind : InstrumentKind.Other;
                instrumentTotals[bucket] = instrumentTotals.GetValueOrDefault(bucket) + value;
                continue;
            }
            // A null date makes ToBase use the latest known rate.
            decimal baseValue = ToBase(balance, account.CurrencyCode, null);
            // Real estate and other property count as non-investment assets and stay out of the
            // liquidity groups and the budget figure.
            if (account.Type is AccountType.RealEstate or AccountType.OtherProperty) nonInvestment += baseValue;
            else
            {
                groupTotals[account.Liquidity] = groupTotals.GetValueOrDefault(account.Liquidity) + baseValue;
                if (account.ParticipatesInBudget) budgetScoped += baseValue;
            }
        }
        foreach (var asset in _session.Assets.GetAll(false))
        {
            var value = _session.Assets.CurrentValue(asset);
            // Assets with no current value are skipped.
            if (value is { } v) nonInvestment += ToBase(v, asset.CurrencyCode, null);
        }
        decimal portfolio = new PortfolioService(_session).TotalValueBaseOn(today);

        var moneyGroups = new List<NetWorthGroup>();
        // Only these three liquidity groups are listed, and only when non-zero.
        foreach (var group in new[] { AccountLiquidity.Cash, AccountLiquidity.Savings, AccountLiquidity.TermDeposit })
        {
            if (groupTotals.TryGetValue(group, out decimal t) && t != 0m) moneyGroups.Add(new NetWorthGroup(LiquidityText(group), t));
        }
        var assetGroups = new List<NetWorthGroup>();
        // Instrument groups go from largest to smallest, and the portfolio is added last.
        foreach (var (kind, t) in instrumentTotals.OrderByDescending(kv => kv.Value)) assetGroups.Add(new NetWorthGroup(KindText(kind), t));
        if (portfolio != 0m) assetGroups.Add(new NetWorthGroup("Инвестиции (портфель)", portfolio));

        // The total includes every group, including ones left out of moneyGroups, plus the
        // portfolio and non-investment assets.
        return new NetWorthBreakdown(groupTotals.Values.Sum() + instrumentTotals.Values.Sum() + portfolio + nonInvestment, moneyGroups, assetGroups, nonInvestment, budgetScoped);
    }

    /// <summary>
    /// The fallback label is used for any other liquidity value.
    /// </summary>
    private static string LiquidityText(AccountLiquidity liquidity) => liquidity switch
    {
        AccountLiquidity.Cash => "Наличные и карты",
        AccountLiquidity.Savings => "Сбережения",
        AccountLiquidity.TermDeposit => "Срочные депозиты",
        _ => "Денежные счета"
    };

    /// <summary>Счёт в инструментах в чужой валюте, который по настройкам не входит в капитал.</summary>
    private bool IsForeignInstrumentAccount(Account account) => account.IsInstrumentDenominated && account.CurrencyCode != _session.BaseCurrencyCode && !_session.Settings.CapitalIncludeForeignInstruments;

    private static string KindText(InstrumentKind kind) => kind switch
    {
        InstrumentKind.Metal => "Драгметаллы",
        InstrumentKind.Crypto => "Криптовалюта",
        InstrumentKind.Fund => "Паи и фонды",
        InstrumentKind.Stock => "Акции",
        InstrumentKind.Bond => "Облигации",
        InstrumentKind.Etf => "Фонды (ETF)",
        InstrumentKind.Currency => "Валютные инструменты",
        _ => "Прочие инструменты"
    };

    /// <summary>Капитал за последние N месяцев — по одной точке на конец месяца, последняя — на сегодня.</summary>
    public List<NetWorthPoint> NetWorthHistory(int months = 12, IReadOnlyCollection<Guid>? accountIds = null, bool includePlanned = false)
    {
        // months must be at least 1, otherwise ArgumentOutOfRangeException is thrown.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(months);
        var accounts = _session.Accounts.GetAll(true).Where(a => accountIds == null || accountIds.Contains(a.Id)).ToList();
        // Transactions are loaded once and reused for every month point.
        var txs = _session.Transactions.Query(new TransactionFilter { IsPosted = includePlanned ? null : true, Limit = int.MaxValue });
        var result = new List<NetWorthPoint>();
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // Points run from oldest to newest; for example, on 15 May with months 3 they fall on 31
        // March, 30 April and 15 May.
        for (int back = months - 1; back >= 0; back--)
        {
            var monthStart = new DateOnly(today.Year, today.Month, 1).AddMonths(-back);
            var monthEnd = monthStart.AddMonths(1).AddDays(-1);
            var point = monthEnd < today ? monthEnd : today; // текущий месяц — как сейчас, не "конец месяца" в будущем
            result.Add(new NetWorthPoint(point, NetWorthAt(point, accounts, txs, today)));
        }
        return result;
    }

    private decimal NetWorthAt(DateOnly day, List<Account> accounts, List<Transaction> txs, DateOnly today)
    {
        // The same end-of-day cut as AccountsBalanceAt: local midnight of the next day, converted
        // to UTC.
        var endUtc = day.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        decimal total = 0m;
        foreach (var account in accounts)
        {
            if (IsForeignInstrumentAccount(account)) continue;
            // The opening balance counts only from the opening date, or from the local creation
            // date when none is set.
            decimal balance = (account.OpeningDate ?? DateOnly.FromDateTime(account.CreatedAtUtc.ToLocalTime())) > day ? 0m : account.OpeningBalance;
            foreach (var t in txs)
            {
                if (t.DateUtc < endUtc) balance += AccountBalanceTx(t, account.Id);
            }
            // Each account is valued on that day, either by the valuation service or at that day's
            // exchange rate.
            total += account.IsInstrumentDenominated ? _valuation.ValueBaseOn(account, balance, day) : ToBase(balance, account.CurrencyCode, day);
        }
        foreach (var asset in _session.Assets.GetAll(false))
        {
            // For today or a later date the current asset value is used; past days use the value
            // on that day.
            decimal? v = day >= today ? _session.Assets.CurrentValue(asset) : _session.Assets.ValueOn(asset, day);
            if (v is { } value) total += ToBase(value, asset.CurrencyCode, day);
        }
        // The portfolio is valued on the same day as the accounts.
        total += new PortfolioService(_session).TotalValueBaseOn(day);
        return total;
    }

    private static decimal AccountBalanceTx(Transaction t, Guid accountId)
    {
        // On the source account, Income, DebtIn and BalanceAdjustment add the amount, and every
        // other type subtracts it. The destination branch runs only when the source is a different
        // account.
        if (t.AccountId == accountId)
            switch (t.Type)
            {
                case TransactionType.Income or TransactionType.DebtIn or TransactionType.BalanceAdjustment:
                    return t.Amount;
                default: return -t.Amount;
            }
        if (t.ToAccountId == accountId)
            return t.ToAmount ?? t.Amount;
        return 0m;
    }

    /// <summary>Конвертирует сумму из валюты в базовую валюту.</summary>
    /// <param name="amount">Сумма.</param>
    /// <param name="currencyCode">Валюта.</param>
    /// <param name="date">Дата курса; если отсутствует, берётся последний известный курс.</param>
    private decimal ToBase(decimal amount, string currencyCode, DateOnly? date)
    {
        // Base-currency or zero amounts come back unchanged, without a rate lookup.
        if (currencyCode == _session.BaseCurrencyCode || amount == 0m) return amount;
        // A dated conversion uses that date's rate; an undated one uses the latest rate, or the
        // earliest if there is no latest.
        var rate = date is { } d
            ? _session.Rates.GetForConversion(currencyCode, d)
            : _session.Rates.GetLatest(currencyCode) ?? _session.Rates.GetEarliest(currencyCode);
        // Without a rate the amount comes back unconverted. Otherwise, for example, 10 at a rate
        // of 92.5 gives 925, rounded to the base currency's minor units.
        return rate == null ? amount : MoneyMath.Round(amount * rate.RateToBase, MinorUnits);
    }

    /// <summary>
    /// A missing key starts from 0, so the first value just sets the entry.
    /// </summary>
    private static void Add(Dictionary<Guid, decimal> map, Guid key, decimal value)
        => map[key] = map.GetValueOrDefault(key) + value;
}
