/*
 * Drives the reports page, where the user picks a report kind, a period, an envelope (for the
 * single-envelope ledger), whether planned operations count, and which accounts to include. Every
 * such change ends in Reload. Reload clears all row collections and turns the chosen period into a
 * UTC range. It then asks ReportService, or DebtService for debts, for the data of the selected
 * kind, formats it into display rows and a header, and finally recomputes the current net worth
 * shown in the page header. BuildCsv and SuggestedFileName export whatever the last Reload
 * produced. Envelope ledger rows can be edited or deleted in place through EnvelopeService,
 * followed by a reload. The flags loadingFilter, suppressLoad and suppressKindChanged keep
 * selection changes made by the code from causing extra reloads or events.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>Отчёты за период: <b>расходы по категориям</b> (или доходы) и настраиваемый <b>денежный поток</b>; любой отчёт — в CSV.</summary>
public partial class ReportsViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the repositories, the settings and the base currency code that every Money call
    /// formats with.
    /// </summary>
    private readonly BookSession session;
    /// <summary>
    /// Built once from the session in the constructor; every report kind except Debts reads its
    /// data through it.
    /// </summary>
    private readonly ReportService reports;

    /// <summary>
    /// Fixed list whose order is the order of the kind picker; the constructor selects its first
    /// item, Expenses, as the default.
    /// </summary>
    public IReadOnlyList<ReportKindOption> ReportKinds { get; }
    /// <summary>
    /// Observable because PeriodFor can append a SpecificMonth option and remove the previous one;
    /// the four presets stay at the front.
    /// </summary>
    public ObservableCollection<PeriodOption> Periods { get; }
    /// <summary>
    /// Rebuilt by LoadEnvelopes only when the computed list differs from the current one.
    /// </summary>
    public ObservableCollection<EnvelopeOption> EnvelopeOptions { get; } = [];

    /// <summary>
    /// Setting the generated SelectedKind property runs OnSelectedKindChanged, which refreshes
    /// every Is… flag and reloads.
    /// </summary>
    [ObservableProperty] private ReportKindOption selectedKind;
    [ObservableProperty] private PeriodOption selectedPeriod;
    [ObservableProperty] private EnvelopeOption? selectedEnvelope;
    /// <summary>
    /// When true, report queries and SelectDay also take planned operations, not only posted ones.
    /// </summary>
    [ObservableProperty] private bool includePlanned;
    /// <summary>
    /// Rebuilt by every Reload from the kind label, period label and the kind's totals.
    /// </summary>
    [ObservableProperty] private string header = "";
    [ObservableProperty] private string netWorthNowText = "";

    // Операции за выбранный день на графике потока.
    [ObservableProperty] private string dayOperationsHeader = "Кликните день на графике, чтобы увидеть операции.";
    /// <summary>
    /// Creates the services and the fixed option lists, selects the first kind and period, then
    /// loads once so the page opens with data.
    /// </summary>
    public ReportsViewModel(BookSession session)
    {
        this.session = session;
        reports = new ReportService(session);
        // Must exist before Reload runs, because Reload rebuilds the account checkboxes from these
        // settings.
        accountFilterSettings = new AccountFilterSettings(session.Settings);
        ReportKinds =
        [
            new ReportKindOption(ReportKind.Expenses, "Расходы по категориям"),
            new ReportKindOption(ReportKind.ByEnvelope, "Расходы по конвертам"),
            new ReportKindOption(ReportKind.EnvelopeLedger, "Журнал конверта"),
            new ReportKindOption(ReportKind.EnvelopesLedger, "Журнал по всем конвертам"),
            new ReportKindOption(ReportKind.ByTag, "Расход по тегам"),
            new ReportKindOption(ReportKind.ByCounterparty, "Расход по контрагентам"),
            new ReportKindOption(ReportKind.Incomes, "Доходы по категориям"),
            new ReportKindOption(ReportKind.CashFlow, "Денежный поток"),
            new ReportKindOption(ReportKind.CashFlowDaily, "Движение денежных средств"),
            new ReportKindOption(ReportKind.NetWorth, "Чистый капитал"),
            new ReportKindOption(ReportKind.Debts, "Долги"),
        ];
        // Only the four presets are present at start; a SpecificMonth entry appears only after
        // PeriodFor is called.
        Periods = new ObservableCollection<PeriodOption>
        {
            new(PeriodPreset.ThisMonth, "Текущий месяц"),
            new(PeriodPreset.LastMonth, "Прошлый месяц"),
            new(PeriodPreset.ThisYear, "Текущий год"),
            new(PeriodPreset.AllTime, "Всё время"),
        };
        // The backing fields are assigned directly, so the generated change handlers do not fire
        // and no reload happens before the explicit one below.
        selectedKind = ReportKinds[0];
        selectedPeriod = Periods[0];
        // This public overload also rebuilds AccountFilter from the stored exclusions.
        Reload();
    }

    /// <summary>
    /// Page title and the label and value that the base class shows in the page header; the value
    /// is refreshed at the end of each Reload.
    /// </summary>
    public override string PageTitle => "Отчёты";
    public override string PageValueLabel => "чистый капитал";
    public override string PageValueText => NetWorthValueText;
    /// <summary>Капитал «сейчас» — показывается в шапке страницы.</summary>
    public string NetWorthValueText { get; private set; } = "";

    // ---------- общий фильтр по счетам ----------

    /// <summary>Какие счета учитывать в отчёте: галочка = учитывается, снятые — исключены.</summary>
    public ObservableCollection<CheckableAccountViewModel> AccountFilter { get; } = [];

    /// <summary>Фильтр нужен отчётам с таблицей по категориям/конвертам/тегам/контрагентам, движению денежных
    /// средств и динамике чистого капитала, но не журналам конвертов, долгам и денежному потоку.</summary>
    public bool ShowAccountFilter => ShowCategoryRows || IsNetWorth || IsCashFlowDaily;

    /// <summary>
    /// Wraps the session settings and stores excluded account ids under the key given by
    /// FilterSetting.
    /// </summary>
    private readonly AccountFilterSettings accountFilterSettings;
    /// <summary>
    /// True only while LoadAccountFilter builds the checkboxes, so that their Changed events are
    /// ignored.
    /// </summary>
    private bool loadingFilter;

    /// <summary>
    /// The net worth report keeps its own stored exclusions; all other kinds share the category
    /// key. For example, unticking an account on the expenses report also hides it from the tag and
    /// daily cash-flow reports, but not from net worth.
    /// </summary>
    private string FilterSetting => IsNetWorth ? AccountFilterSettings.NetWorthKey : AccountFilterSettings.CategoryKey;

    /// <summary>
    /// Rebuilds the checkbox list: one item per account returned by GetAll(true), ticked unless its
    /// id is among the stored exclusions for the current key.
    /// </summary>
    private void LoadAccountFilter()
    {
        loadingFilter = true;
        // Unsubscribes the old items before dropping them, so that discarded checkboxes no longer
        // call OnFilterChanged.
        foreach (var item in AccountFilter) item.Changed -= OnFilterChanged;
        AccountFilter.Clear();
        var excluded = accountFilterSettings.GetExcluded(FilterSetting);
        foreach (var account in session.Accounts.GetAll(true))
        {
            var item = new CheckableAccountViewModel(account.Id, account.DisplayName, !excluded.Contains(account.Id));
            item.Changed += OnFilterChanged;
            AccountFilter.Add(item);
        }
        loadingFilter = false;
    }

    /// <summary>
    /// Runs when the user toggles a checkbox: it saves the new exclusions and recomputes the
    /// report.
    /// </summary>
    private void OnFilterChanged()
    {
        if (loadingFilter) return;
        // Исключения — по сравнению с «все отмечены», как у пользовательских фильтров: новый счёт —
        // учитывается, а не молча выпадает из отчёта.
        var excluded = AccountFilter.Where(item => !item.IsChecked).Select(item => item.Id);
        // Only unticked ids are stored, so an account that is not in the stored list counts as
        // included.
        accountFilterSettings.SetExcluded(FilterSetting, excluded);
        // Passes reloadFilter false because rebuilding the list would replace the checkbox the
        // user has just clicked.
        Reload(reloadFilter: false);
    }

    /// <summary>Id выбранных в фильтре счетов; <c>null</c> — без ограничения (нечего исключать).</summary>
    private IReadOnlyCollection<Guid>? IncludedAccountIds()
        => accountFilterSettings.IncludedIds(session.Accounts.GetAll(true), FilterSetting);

    // ---------- разбивка выбранного вида ----------

    public bool IsCategoryReport => SelectedKind.Value is ReportKind.Expenses or ReportKind.Incomes;
    public bool IsByEnvelope => SelectedKind.Value is ReportKind.ByEnvelope;
    public bool IsEnvelopeLedger => SelectedKind.Value is ReportKind.EnvelopeLedger;
    public bool IsDebts => SelectedKind.Value is ReportKind.Debts;
    public bool IsEnvelopesLedger => SelectedKind.Value is ReportKind.EnvelopesLedger;
    /// <summary>
    /// Same condition as IsEnvelopeLedger; the envelope picker binds to this name.
    /// </summary>
    public bool NeedsEnvelope => IsEnvelopeLedger;
    public bool IsByTag => SelectedKind.Value is ReportKind.ByTag;
    public bool IsByCounterparty => SelectedKind.Value is ReportKind.ByCounterparty;
    /// <summary>Все отчёты с таблицей по категориям/конвертам/тегам/контрагентам.</summary>
    public bool ShowCategoryRows => IsCategoryReport || IsByEnvelope || IsByTag || IsByCounterparty;
    public bool IsCashFlow => SelectedKind.Value is ReportKind.CashFlow;
    public bool IsCashFlowDaily => SelectedKind.Value is ReportKind.CashFlowDaily;
    /// <summary>
    /// All the flags derive from SelectedKind and do not raise change notifications themselves;
    /// OnSelectedKindChanged raises them explicitly.
    /// </summary>
    public bool IsNetWorth => SelectedKind.Value is ReportKind.NetWorth;
    /// <summary>Чистый капитал строится за последние 12 месяцев — переключатель периода скрыт.</summary>
    public bool UsesPeriod => !IsNetWorth;

    /// <summary>
    /// Shared by the expenses, incomes, envelope, tag and counterparty reports, which all show a
    /// name, an amount and a share.
    /// </summary>
    public ObservableCollection<CategoryDisplayRow> CategoryRows { get; } = [];
    public ObservableCollection<CashFlowDisplayRow> CashFlowRows { get; } = [];
    public ObservableCollection<NetWorthDisplayRow> NetWorthRows { get; } = [];
    public ObservableCollection<EnvelopeLedgerDisplayRow> EnvelopeLedgerRows { get; } = [];
    public ObservableCollection<EnvelopeSummaryDisplayRow> EnvelopeSummaryRows { get; } = [];
    public ObservableCollection<EnvelopesLedgerDisplayRow> EnvelopesLedgerRows { get; } = [];
    public ObservableCollection<DebtDisplayRow> DebtRows { get; } = [];
    /// <summary>Операции за выбранный день — заполняются кликом по дню на графике.</summary>
    public ObservableCollection<DayOperationRow> DayOperations { get; } = [];

    /// <summary>Точки графика движения денежных средств по дням.</summary>
    [ObservableProperty] private IReadOnlyList<CashFlowDay>? cashFlowChart;

    /// <summary>
    /// Set only for the Debts kind; Reload empties it first.
    /// </summary>
    [ObservableProperty] private string debtSummaryText = "";

    /// <summary>
    /// Lists the operations of one local calendar day clicked on the daily cash-flow chart. It uses
    /// the same account filter and planned-operations setting as the report, sorts the operations
    /// by time and sets the header to the date and the count.
    /// </summary>
    public void SelectDay(DateOnly day)
    {
        DayOperations.Clear();
        var filter = IncludedAccountIds();
        // The day's local midnight bounds become a half-open UTC range [from, to). For example, in
        // UTC+3 the range starts at 21:00 UTC of the previous day.
        var from = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var to = day.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        // Limit is int.MaxValue so that no operation of the day is cut off. When planned
        // operations are included, the posted condition is passed as null; otherwise only posted
        // entries are requested.
        var all = session.Transactions.Query(new TransactionFilter { FromUtc = from, ToUtc = to, IsPosted = IncludePlanned ? null : true, Limit = int.MaxValue });
        // Maps account ids to accounts so that names can be found without a query per operation.
        var accounts = session.Accounts.GetAll(true).ToDictionary(account => account.Id);

        var shown = 0;
        foreach (var entry in all.OrderBy(entry => entry.DateUtc))
        {
            // With a filter set, an entry is skipped only when neither its own account nor its
            // transfer target is included, so a transfer into an included account still shows.
            if (filter is not null && !filter.Contains(entry.AccountId)
                && (entry.ToAccountId is not { } beneficiary || !filter.Contains(beneficiary))) continue;
            // An account id not found in the dictionary leaves the account null, and its name
            // shows as "?".
            accounts.TryGetValue(entry.AccountId, out var account);
            var accountText = account?.DisplayName ?? "?";
            // Transfers show both ends, as "Source → Target".
            if (entry.Type == TransactionType.Transfer && entry.ToAccountId is { } toId)
            {
                accounts.TryGetValue(toId, out var toAccount);
                accountText += " → " + (toAccount?.DisplayName ?? "?");
            }
            var (kind, tone) = DescribeForDay(entry);
            DayOperations.Add(new DayOperationRow(kind, accountText, SignedForDay(entry), tone));
            shown++;
        }

        // The count is the number of rows actually added, after the account filter.
        DayOperationsHeader = shown > 0
            ? $"Операции за {day:dd.MM.yyyy} · {shown}"
            : $"За {day:dd.MM.yyyy} операций нет.";
    }

    /// <summary>
    /// Returns the row label and the palette colour by operation type; any type not listed
    /// explicitly falls to the balance-adjustment label in neutral colour.
    /// </summary>
    private (string kind, string tone) DescribeForDay(Transaction entry) => entry.Type switch
    {
        TransactionType.Income => (CategoryTitleForDay(entry), Palette.Positive),
        TransactionType.Expense => (CategoryTitleForDay(entry), Palette.Negative),
        TransactionType.Transfer => ("Перевод", Palette.AccentMid),
        TransactionType.DebtIn => ("Долги: приход", Palette.Positive),
        TransactionType.DebtOut => ("Долги: расход", Palette.Negative),
        _ => ("Фиксация остатка", Palette.Neutral),
    };

    /// <summary>Название категории операции; у разбитой на части — «Разбивка».</summary>
    private string CategoryTitleForDay(Transaction entry)
    {
        // Looks up the category in the income list for income operations and in the expense list
        // for everything else; an id not found in that list shows as "—".
        if (entry.CategoryId is { } categoryId)
        {
            var category = session.Categories.GetAll(entry.Type == TransactionType.Income ? CategoryKind.Income : CategoryKind.Expense, true)
                .FirstOrDefault(candidate => candidate.Id == categoryId);
            return category?.Name ?? "—";
        }

        // An operation without a category shows "Разбивка" when it has splits and "—" otherwise.
        return entry.Splits.Count > 0 ? "Разбивка" : "—";
    }

    /// <summary>
    /// Builds the signed amount text for the day list from BaseAmount. Transfers get no sign, and a
    /// balance adjustment takes its sign from Amount. For example, an expense with BaseAmount 1500
    /// becomes "−" followed by Money(1500).
    /// </summary>
    private string SignedForDay(Transaction entry)
    {
        var sign = entry.Type switch
        {
            TransactionType.Income or TransactionType.DebtIn => "+",
            TransactionType.Expense or TransactionType.DebtOut => "−",
            TransactionType.BalanceAdjustment => entry.Amount >= 0 ? "+" : "−",
            _ => "",
        };
        // Math.Abs ensures that the sign comes only from the prefix chosen above.
        return sign + Money(Math.Abs(entry.BaseAmount));
    }

    /// <summary>Сменить вид отчёта извне, не поднимая <see cref="KindChanged"/>.</summary>
    public void SetKind(ReportKind kind)
    {
        // Lets other code switch the report without raising KindChanged.
        var option = ReportKinds.FirstOrDefault(option => option.Value == kind);
        // An unknown kind, or the kind already selected, changes nothing and causes no reload.
        if (option is null || option == SelectedKind) return;
        // OnSelectedKindChanged runs inside the setter, so the report still reloads, but the flag
        // stops KindChanged from being raised.
        suppressKindChanged = true;
        SelectedKind = option;
        suppressKindChanged = false;
    }

    /// <summary>Вид отчёта сменился не через <see cref="SetKind"/>.</summary>
    public event Action? KindChanged;

    /// <summary>
    /// Set only during the SelectedKind assignment in SetKind.
    /// </summary>
    private bool suppressKindChanged;

    public ReportKind CurrentKind => SelectedKind.Value;

    /// <summary>
    /// Notifies every flag derived from the kind, reloads, and only then raises KindChanged, so
    /// listeners already see the new report.
    /// </summary>
    partial void OnSelectedKindChanged(ReportKindOption value)
    {
        OnPropertyChanged(nameof(IsCategoryReport));
        OnPropertyChanged(nameof(IsByEnvelope));
        OnPropertyChanged(nameof(IsEnvelopeLedger));
        OnPropertyChanged(nameof(IsEnvelopesLedger));
        OnPropertyChanged(nameof(NeedsEnvelope));
        OnPropertyChanged(nameof(IsByTag));
        OnPropertyChanged(nameof(IsByCounterparty));
        OnPropertyChanged(nameof(ShowCategoryRows));
        OnPropertyChanged(nameof(IsCashFlow));
        OnPropertyChanged(nameof(IsCashFlowDaily));
        OnPropertyChanged(nameof(IsNetWorth));
        OnPropertyChanged(nameof(IsDebts));
        OnPropertyChanged(nameof(UsesPeriod));
        OnPropertyChanged(nameof(ShowAccountFilter));
        Reload();
        if (!suppressKindChanged) KindChanged?.Invoke();
    }

    /// <summary>
    /// Changing the period always recomputes the current report.
    /// </summary>
    partial void OnSelectedPeriodChanged(PeriodOption value) => Reload();

    /// <summary>
    /// Skips the reload while LoadEnvelopes or ShowEnvelopeLedger are choosing an envelope
    /// themselves.
    /// </summary>
    partial void OnSelectedEnvelopeChanged(EnvelopeOption? value)
    {
        if (!suppressLoad) Reload();
    }

    partial void OnIncludePlannedChanged(bool value) => Reload();

    /// <summary>Открыть отчёт журнала конверта: выбрать конверт и месяц, который переходит из «Операций»,
    /// и пересчитать.</summary>
    public void ShowEnvelopeLedger(Guid envelopeId, int year, int month)
    {
        // Смена конверта не должна перезагружать отчёт раньше времени.
        suppressLoad = true;
        // Refreshes the list first so that the requested envelope can be found among the options.
        LoadEnvelopes();
        // If the id is not in the list, the current selection stays.
        SelectedEnvelope = EnvelopeOptions.FirstOrDefault(option => option.Id == envelopeId) ?? SelectedEnvelope;
        // Either a preset or a newly added SpecificMonth option; setting it reloads through
        // OnSelectedPeriodChanged.
        SelectedPeriod = PeriodFor(year, month);
        suppressLoad = false;
        // Switching the kind reloads through OnSelectedKindChanged and raises KindChanged.
        SelectedKind = ReportKinds.First(option => option.Value == ReportKind.EnvelopeLedger);
        // Needed when the kind was already EnvelopeLedger: the setter then changes nothing and its
        // handler does not run.
        Reload();
    }

    /// <summary>Период выбранного месяца. Текущий и прошлый — готовые пресеты; любой другой добавляется в
    /// список отдельным месяцем вместо добавленного ранее.</summary>
    private PeriodOption PeriodFor(int year, int month)
    {
        // Compares with today's month so that the ready presets are reused. AddMonths also gives
        // the correct last month in January, namely December of the previous year.
        var today = DateTime.Today;
        var thisMonth = new DateTime(today.Year, today.Month, 1);
        var lastMonth = thisMonth.AddMonths(-1);
        if (year == today.Year && month == today.Month)
            return Periods.First(option => option.Value == PeriodPreset.ThisMonth);
        if (year == lastMonth.Year && month == lastMonth.Month)
            return Periods.First(option => option.Value == PeriodPreset.LastMonth);

        // Remembered for ResolvePeriod, which builds the SpecificMonth range from it.
        specificMonth = (year, month);
        var label = MonthName(year, month);
        // Keeps at most one SpecificMonth option by removing the earlier one before adding the new
        // one at the end.
        var existing = Periods.FirstOrDefault(option => option.Value == PeriodPreset.SpecificMonth);
        if (existing is not null) Periods.Remove(existing);
        var option = new PeriodOption(PeriodPreset.SpecificMonth, label);
        Periods.Add(option);
        return option;
    }

    /// <summary>
    /// Formats the month as "MMMM yyyy" in the current culture and upper-cases its first letter.
    /// </summary>
    private static string MonthName(int year, int month)
    {
        var value = new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        return char.ToUpper(value[0], CultureInfo.CurrentCulture) + value[1..];
    }

    /// <summary>
    /// Null until PeriodFor first picks a month outside the presets; ResolvePeriod uses it only for
    /// the SpecificMonth preset.
    /// </summary>
    private (int Year, int Month)? specificMonth;
    /// <summary>
    /// Blocks the reload in OnSelectedEnvelopeChanged while the code itself sets the envelope.
    /// </summary>
    private bool suppressLoad = false;

    /// <summary>Перестроить список конвертов, по возможности сохранив выбор; перезагрузка на это время подавлена.</summary>
    private void LoadEnvelopes()
    {
        // The id, not the option object, is used to find the same envelope in the rebuilt list.
        var selectedId = SelectedEnvelope?.Id;
        // The previous flag value is restored at the end, so a call made inside ShowEnvelopeLedger
        // keeps its suppression in force.
        var wasSuppressed = suppressLoad;
        suppressLoad = true;
        // Category names for the envelope labels: an envelope without a category passes "", and
        // one whose category is not found passes "?".
        var categoryNames = session.Categories.GetAll(CategoryKind.Expense, true)
            .ToDictionary(category => category.Id, category => category.Name);
        var options = session.Envelopes.GetAll(true).Select(envelope => new EnvelopeOption(envelope.Id, EnvelopeService.DisplayName(envelope,
            envelope.CategoryId is { } categoryId ? categoryNames.GetValueOrDefault(categoryId, "?") : ""))).ToList();
        // Тот же список не перестраивается: иначе выбор в выпадающем списке, вызвавший перезагрузку, пропадает с экрана.
        if (!options.SequenceEqual(EnvelopeOptions))
        {
            EnvelopeOptions.Clear();
            foreach (var option in options) EnvelopeOptions.Add(option);
        }
        // Keeps the previous envelope if it still exists, otherwise takes the first one; the
        // selection is null when there are no envelopes.
        SelectedEnvelope = EnvelopeOptions.FirstOrDefault(option => option.Id == selectedId) ?? EnvelopeOptions.FirstOrDefault();
        suppressLoad = wasSuppressed;
    }

    // Правка строки журнала конверта на месте: дата, сумма и комментарий.
    [ObservableProperty] private string entryDateText = "";
    [ObservableProperty] private string entryAmountText = "";
    [ObservableProperty] private string entryCommentText = "";
    [ObservableProperty] private string? entryError;
    /// <summary>
    /// Null when no ledger row is being edited; ConfirmEditEntry and DeleteEditingEntry then do
    /// nothing and report success.
    /// </summary>
    private Guid? editingEntryId;
    /// <summary>
    /// Direction of the edited row, taken from its displayed sign; the user edits only the
    /// magnitude.
    /// </summary>
    private bool editingEntryIncome;

    /// <summary>Начать правку строки журнала.</summary>
    public void BeginEditEntry(EnvelopeLedgerDisplayRow row)
    {
        editingEntryId = row.EntryId;
        // Rows formatted by SignedMoney start with the minus sign U+2212, so any other first
        // character means a positive amount.
        editingEntryIncome = !row.AmountText.StartsWith('−');
        EntryDateText = row.DateText;
        // Removes the sign, keeps the text before the first ordinary space (the currency code
        // comes after it), and drops U+00A0 group separators. For example, "−1 234,50 RUB" with
        // U+00A0 grouping becomes "1234,50".
        EntryAmountText = row.AmountText.TrimStart('+', '−').Split(' ')[0].Replace("\u00A0", "");
        EntryCommentText = row.Comment;
        EntryError = null;
    }

    /// <summary>
    /// Checks the edited amount and date, writes them through EnvelopeService with the sign taken
    /// from the original row, and reports success. On false, EntryError holds the message.
    /// </summary>
    public bool ConfirmEditEntry()
    {
        EntryError = null;
        if (editingEntryId is not { } entryId) return true;
        // A comma is turned into a dot and parsed with the invariant culture, so "1234,50" and
        // "1234.50" both give 1234.50; zero or a negative amount is refused.
        if (!decimal.TryParse(EntryAmountText?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            EntryError = "Введите сумму больше нуля.";
            return false;
        }
        if (!DateTime.TryParseExact(EntryDateText?.Trim(), "dd.MM.yyyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out var local))
        {
            EntryError = "Введите дату в виде дд.ММ.гггг.";
            return false;
        }
        // Any exception from the service becomes the error text, and the editor stays open because
        // false is returned.
        try { new EnvelopeService(session).UpdateEntry(entryId, DateOnly.FromDateTime(local), editingEntryIncome ? amount : -amount, EntryCommentText); }
        catch (Exception exception) { EntryError = exception.Message; return false; }
        // Clears the editor before reloading, so the rebuilt rows do not show stale edit state.
        CancelEditEntry();
        Reload();
        return true;
    }

    /// <summary>
    /// Deletes the entry being edited and reloads; a service exception is shown in EntryError and
    /// the editor stays open.
    /// </summary>
    public bool DeleteEditingEntry()
    {
        if (editingEntryId is not { } entryId) return true;
        try { new EnvelopeService(session).DeleteEntry(entryId); }
        catch (Exception exception) { EntryError = exception.Message; return false; }
        CancelEditEntry();
        Reload();
        return true;
    }

    /// <summary>
    /// Ends editing without saving and clears the fields and the error.
    /// </summary>
    public void CancelEditEntry()
    {
        editingEntryId = null;
        EntryAmountText = "";
        EntryDateText = "";
        EntryCommentText = "";
        EntryError = null;
    }

    // ---------- загрузка и расчёт ----------

    public void Reload() => Reload(reloadFilter: true);

    /// <summary>
    /// Common rebuild path: it optionally reloads the checkboxes, computes the filter and the UTC
    /// period, clears every collection, fills those of the selected kind, and refreshes the current
    /// net worth.
    /// </summary>
    private void Reload(bool reloadFilter)
    {
        if (reloadFilter) LoadAccountFilter();

        // Read after LoadAccountFilter so it reflects the stored settings for the current kind's
        // key; null means no account restriction.
        var accountFilter = IncludedAccountIds();

        // Resolved for every kind, though the net worth history below does not use it.
        var (from, to) = ResolvePeriod(SelectedPeriod.Value);

        // Clears every collection, whatever the kind, so rows from a previously selected kind
        // never stay on screen.
        CategoryRows.Clear();
        CashFlowRows.Clear();
        NetWorthRows.Clear();
        EnvelopeLedgerRows.Clear();
        EnvelopeSummaryRows.Clear();
        EnvelopesLedgerRows.Clear();
        DebtRows.Clear();
        DebtSummaryText = "";
        DayOperations.Clear();
        // A reload drops any day chosen earlier on the chart.
        DayOperationsHeader = "Кликните день на графике, чтобы увидеть операции.";

        switch (SelectedKind.Value)
        {
            case ReportKind.Expenses:
            case ReportKind.Incomes:
            {
                // Expenses and Incomes share this branch; only the category kind passed to
                // ByCategory differs.
                var categoryKind = SelectedKind.Value == ReportKind.Expenses ? CategoryKind.Expense : CategoryKind.Income;
                // The header total is summed from the returned rows, so it covers only the
                // filtered accounts.
                var categoryTotal = 0m;
                foreach (var row in reports.ByCategory(categoryKind, from, to, accountFilter, IncludePlanned))
                {
                    categoryTotal += row.Total;
                    // The share is passed as a double for the bar width and as text with at most
                    // one decimal, so 12.345 shows as 12.3 with the current culture's separator.
                    CategoryRows.Add(new CategoryDisplayRow(row.CategoryName, Money(row.Total),
                        (double)row.SharePercent, row.SharePercent.ToString("0.#", CultureInfo.CurrentCulture) + " %"));
                }
                Header = $"{SelectedKind.Label} · {SelectedPeriod.Label} · итого {Money(categoryTotal)}";
                break;
            }
            case ReportKind.ByEnvelope:
            {
                var envelopeTotal = 0m;
                foreach (var row in reports.ByEnvelope(from, to, accountFilter, IncludePlanned))
                {
                    envelopeTotal += row.Total;
                    CategoryRows.Add(new CategoryDisplayRow(row.CategoryName, Money(row.Total),
                        (double)row.SharePercent, row.SharePercent.ToString("0.#", CultureInfo.CurrentCulture) + " %"));
                }
                Header = $"{SelectedKind.Label} · {SelectedPeriod.Label} · итого {Money(envelopeTotal)}";
                break;
            }
            case ReportKind.EnvelopesLedger:
            {
                // This ledger takes only the period; the account filter and the planned setting
                // are not passed.
                var report = reports.EnvelopesLedger(from, to);
                foreach (var summary in report.Summaries)
                    EnvelopeSummaryRows.Add(new EnvelopeSummaryDisplayRow(
                        summary.Name, Money(summary.Opening), SignedMoney(summary.Deposited),
                        SignedMoney(summary.Withdrawn), SignedMoney(summary.Spent), Money(summary.Closing),
                        summary.Closing < 0 ? Palette.Negative : Palette.Positive));
                var localFrom = from.ToLocalTime();
                var localTo = to.ToLocalTime();
                // Month separators are drawn only when the period covers more than one local
                // month.
                var markMonthStarts = SpansSeveralMonths(localFrom, localTo);
                DateOnly? previousDay = null;
                foreach (var row in report.Rows)
                {
                    EnvelopesLedgerRows.Add(new EnvelopesLedgerDisplayRow(
                        row.Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture),
                        row.EnvelopeName, KindTitle(row.Kind), row.Title, row.Comment,
                        SignedMoney(row.Kind, row.Amount), AmountTone(row.Kind, row.Amount),
                        markMonthStarts && StartsNewMonth(previousDay, row.Date)));
                    previousDay = row.Date;
                }
                Header = "Журнал по всем конвертам · " + SelectedPeriod.Label +
                    " · конвертов " + report.Summaries.Count + " · движений " + report.Rows.Count +
                    " · в конвертах на конец " +
                    Money(report.Summaries.Sum(summary => summary.Closing));
                break;
            }
            case ReportKind.EnvelopeLedger:
            {
                // Список конвертов перестраивается и может сменить выбор, поэтому выбор читаем уже после
                // него; перезагрузка на время перестройки подавлена.
                LoadEnvelopes();
                var chosen = SelectedEnvelope;
                // Without any envelope, only the header is set and the ledger stays empty.
                if (chosen is null)
                {
                    Header = "Журнал конверта · конвертов ещё нет";
                    break;
                }
                var report = reports.EnvelopeLedger(chosen.Id, from, to);
                var markMonthStarts = SpansSeveralMonths(from.ToLocalTime(), to.ToLocalTime());
                DateOnly? previousDay = null;
                foreach (var row in report.Rows)
                {
                    EnvelopeLedgerRows.Add(new EnvelopeLedgerDisplayRow(
                        row.Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture),
                        KindTitle(row.Kind),
                        row.Title,
                        row.Comment,
                        SignedMoney(row.Kind, row.Amount),
                        AmountTone(row.Kind, row.Amount),
                        IsResolution(row.Kind) ? "" : Money(row.Balance),
                        row.EntryId,
                        markMonthStarts && StartsNewMonth(previousDay, row.Date),
                        row.AccountName));
                    previousDay = row.Date;
                }
                Header = "Журнал конверта «" + chosen.Label + "» · " + SelectedPeriod.Label +
                    " · на начало " + Money(report.Opening) + " → на конец " + Money(report.Closing);
                break;
            }
            case ReportKind.ByTag:
            {
                // Unlike the other table reports, the tag header carries no total.
                foreach (var row in reports.ByTag(from, to, accountFilter, IncludePlanned))
                    CategoryRows.Add(new CategoryDisplayRow(row.CategoryName, Money(row.Total),
                        (double)row.SharePercent, row.SharePercent.ToString("0.#", CultureInfo.CurrentCulture) + " %"));
                Header = SelectedKind.Label + " · " + SelectedPeriod.Label;
                break;
            }
            case ReportKind.ByCounterparty:
            {
                var counterpartyTotal = 0m;
                foreach (var row in reports.ByCounterparty(from, to, accountFilter, IncludePlanned))
                {
                    counterpartyTotal += row.Total;
                    CategoryRows.Add(new CategoryDisplayRow(row.CategoryName, Money(row.Total),
                        (double)row.SharePercent, row.SharePercent.ToString("0.#", CultureInfo.CurrentCulture) + " %"));
                }
                Header = $"{SelectedKind.Label} · {SelectedPeriod.Label} · итого {Money(counterpartyTotal)}";
                break;
            }
            case ReportKind.CashFlow:
            {
                // The monthly cash flow uses only the period and the planned setting, not the
                // account filter.
                foreach (var row in reports.CashFlow(from, to, IncludePlanned))
                    CashFlowRows.Add(new CashFlowDisplayRow(
                        new DateTime(row.Year, row.Month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture),
                        Money(row.Income), Money(row.Expense), Money(row.Net)));
                Header = "Денежный поток · " + SelectedPeriod.Label;
                break;
            }
            case ReportKind.CashFlowDaily:
            {
                // Setting the property notifies the chart, which reads the returned points
                // directly.
                CashFlowChart = reports.CashFlowDaily(from, to, accountFilter, IncludePlanned);
                Header = "Движение денежных средств · " + SelectedPeriod.Label;
                break;
            }
            case ReportKind.NetWorth:
            {
                // Always the last 12 months; the selected period is ignored, which is why
                // UsesPeriod hides the picker.
                foreach (var point in reports.NetWorthHistory(12, accountFilter, IncludePlanned))
                    NetWorthRows.Add(new NetWorthDisplayRow(
                        point.Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture),
                        Money(point.Total)));
                Header = "Чистый капитал · последние 12 месяцев";
                break;
            }
            case ReportKind.Debts:
            {
                // DebtService works with local dates, so both UTC bounds are converted back; the
                // upper date is the local day of the exclusive end of the period.
                var localFrom = DateOnly.FromDateTime(from.ToLocalTime());
                var localTo = DateOnly.FromDateTime(to.ToLocalTime());
                var report = new DebtService(session).Report(localFrom, localTo);
                foreach (var status in report.Debts) DebtRows.Add(ToRow(status));
                Header = $"Долги · {SelectedPeriod.Label} · я должен {Money(report.OwedByMe)} · мне должны {Money(report.OwedToMe)}";
                DebtSummaryText = $"За период взято в долг {Money(report.BorrowedOpened)}, " + $"возвращено мной {Money(report.BorrowedRepaid)}; " + $"дано в долг {Money(report.LentOpened)}, возвращено мне {Money(report.LentRepaid)}.";
                break;
            }
        }

        // Итог «сейчас» считается от того же отфильтрованного набора, что и история выше.
        var netWorthNow = reports.NetWorthNow(accountFilter, IncludePlanned);
        NetWorthNowText = "Чистый капитал сейчас: " + Money(netWorthNow);
        NetWorthValueText = Money(netWorthNow);
        // Tells the base class to refresh the header label and value bound to PageValueText.
        NotifyPageHeaderChanged();
    }

    /// <summary>
    /// Builds a debt row. A settled debt that was closed with an amount still remaining shows as
    /// closed by hand, any other settled debt as repaid, and an unsettled one as partly repaid or
    /// not repaid depending on whether anything was repaid. Amounts use the debt's own currency
    /// through DebtFormat, not the base currency.
    /// </summary>
    private DebtDisplayRow ToRow(DebtStatus status)
    {
        var debt = status.Debt;
        var isMine = debt.Direction == DebtDirection.Borrowed;
        var state = status.IsSettled
            ? (debt.IsClosed && status.Remaining > 0 ? "закрыт вручную" : "погашен")
            : status.Repaid > 0 ? "частично погашен" : "не погашен";
        return new DebtDisplayRow(
            status.PartyName,
            isMine ? "я должен" : "мне должны",
            isMine ? Palette.Negative : Palette.Positive,
            debt.Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture),
            debt.DueDate is { } due ? "до " + due.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture) : "",
            DebtFormat.Money(debt.Amount, debt.CurrencyCode),
            DebtFormat.Money(status.Repaid, debt.CurrencyCode),
            DebtFormat.Money(status.Remaining, debt.CurrencyCode),
            state, debt.Comment ?? "");
    }

    /// <summary>Имя CSV-файла отчёта — по текущему виду.</summary>
    public string SuggestedFileName => SelectedKind.Value switch
    {
        ReportKind.Expenses => "расходы_по_категориям.csv",
        ReportKind.ByEnvelope => "расходы_по_конвертам.csv",
        ReportKind.EnvelopeLedger => "журнал_конверта.csv",
        ReportKind.EnvelopesLedger => "журнал_по_всем_конвертам.csv",
        ReportKind.Debts => "долги.csv",
        ReportKind.ByTag => "расход_по_тегам.csv",
        ReportKind.ByCounterparty => "расход_по_контрагентам.csv",
        ReportKind.Incomes => "доходы_по_категориям.csv",
        ReportKind.CashFlow => "денежный_поток.csv",
        ReportKind.CashFlowDaily => "движение_денежных_средств.csv",
        _ => "чистый_капитал.csv",
    };

    /// <summary>Текущий отчёт как CSV-текст с разделителем «;»; суммы — в том же виде, что в таблицах.</summary>
    public string BuildCsv()
    {
        // Writes the rows already built by the last Reload, so the export matches the screen and
        // formats amounts the same way.
        var csv = new StringBuilder();
        switch (SelectedKind.Value)
        {
            case ReportKind.Expenses:
            case ReportKind.Incomes:
                csv.AppendLine("Категория;Сумма;Доля %");
                foreach (var row in CategoryRows) csv.AppendLine($"{Csv(row.Name)};{Csv(row.AmountText)};{Csv(row.ShareText)}");
                break;
            case ReportKind.ByEnvelope:
                csv.AppendLine("Конверт;Сумма;Доля %");
                foreach (var row in CategoryRows) csv.AppendLine($"{Csv(row.Name)};{Csv(row.AmountText)};{Csv(row.ShareText)}");
                break;
            case ReportKind.EnvelopesLedger:
                csv.AppendLine("Конверт;На начало;Положили;Изъяли;Потрачено;На конец");
                foreach (var summary in EnvelopeSummaryRows)
                    csv.AppendLine($"{Csv(summary.Name)};{Csv(summary.OpeningText)};{Csv(summary.DepositedText)};" +
                        $"{Csv(summary.WithdrawnText)};{Csv(summary.SpentText)};{Csv(summary.ClosingText)}");
                // An empty line separates the per-envelope summary table from the movements table.
                csv.AppendLine();
                csv.AppendLine("Дата;Конверт;Движение;Статья;Комментарий;Сумма");
                foreach (var row in EnvelopesLedgerRows)
                    csv.AppendLine($"{Csv(row.DateText)};{Csv(row.EnvelopeName)};{Csv(row.KindText)};{Csv(row.Title)};{Csv(row.Comment)};{Csv(row.AmountText)}");
                break;
            case ReportKind.EnvelopeLedger:
                csv.AppendLine("Дата;Движение;Статья;Счёт;Комментарий;Сумма;Остаток в конверте");
                foreach (var row in EnvelopeLedgerRows)
                    csv.AppendLine($"{Csv(row.DateText)};{Csv(row.KindText)};{Csv(row.Title)};{Csv(row.AccountName)};{Csv(row.Comment)};{Csv(row.AmountText)};{Csv(row.BalanceText)}");
                break;
            case ReportKind.Debts:
                csv.AppendLine("Контрагент;Сторона;Дата;Срок;Сумма;Покрыто;Остаток;Состояние;Комментарий");
                foreach (var row in DebtRows)
                    csv.AppendLine($"{Csv(row.PartyName)};{Csv(row.DirectionText)};{Csv(row.DateText)};{Csv(row.DueText)};{Csv(row.AmountText)};{Csv(row.RepaidText)};{Csv(row.RemainingText)};{Csv(row.StatusText)};{Csv(row.Comment)}");
                break;
            case ReportKind.ByTag:
                csv.AppendLine("Тег;Сумма;Доля %");
                foreach (var row in CategoryRows) csv.AppendLine($"{Csv(row.Name)};{Csv(row.AmountText)};{Csv(row.ShareText)}");
                break;
            case ReportKind.ByCounterparty:
                csv.AppendLine("Контрагент;Сумма;Доля %");
                foreach (var row in CategoryRows) csv.AppendLine($"{Csv(row.Name)};{Csv(row.AmountText)};{Csv(row.ShareText)}");
                break;
            case ReportKind.CashFlow:
                csv.AppendLine("Месяц;Доходы;Расходы;Итог");
                foreach (var row in CashFlowRows) csv.AppendLine($"{Csv(row.MonthLabel)};{Csv(row.IncomeText)};{Csv(row.ExpenseText)};{Csv(row.NetText)}");
                break;
            case ReportKind.CashFlowDaily:
                csv.AppendLine("Дата;Доход;Расход;Остаток на конец дня");
                // The daily report has no display rows, so it formats the chart points here; a
                // null chart gives a header-only file.
                foreach (var day in CashFlowChart ?? [])
                    csv.AppendLine($"{day.Day:dd.MM.yyyy};{Csv(Money(day.Income))};{Csv(Money(day.Expense))};{Csv(Money(day.EndBalance))}");
                break;
            // Reached only by NetWorth, the one kind without its own case.
            default:
                csv.AppendLine("Дата;Капитал");
                foreach (var row in NetWorthRows) csv.AppendLine($"{Csv(row.DateText)};{Csv(row.TotalText)}");
                break;
        }

        return csv.ToString();
    }

    /// <summary>Период длиннее одного месяца (в местном времени): тогда строки журнала отмечаются на
    /// границах месяцев.</summary>
    private static bool SpansSeveralMonths(DateTime from, DateTime to)
    {
        // The end of the range is exclusive, so the last included day is one day earlier. This
        // month's range gives false, and ThisYear gives true.
        var first = DateOnly.FromDateTime(from);
        var last = DateOnly.FromDateTime(to).AddDays(-1);
        return last > first && (last.Year != first.Year || last.Month != first.Month);
    }

    /// <summary>Строка начинает новый месяц относительно предыдущей.</summary>
    private static bool StartsNewMonth(DateOnly? previous, DateOnly current)
        => previous is { } day && (day.Year != current.Year || day.Month != current.Month);

    /// <summary>Подпись вида движения в журнале конверта.</summary>
    private static string KindTitle(EnvelopeLedgerKind kind) => kind switch
    {
        EnvelopeLedgerKind.Deposit => "Положили",
        EnvelopeLedgerKind.Withdrawal => "Изъяли",
        EnvelopeLedgerKind.EnvelopeTransfer => "Переброс",
        EnvelopeLedgerKind.Resolution => "Решение",
        _ => "Расход",
    };

    /// <summary>
    /// Resolution rows get no sign, a neutral colour and no running balance.
    /// </summary>
    private static bool IsResolution(EnvelopeLedgerKind kind) => kind == EnvelopeLedgerKind.Resolution;

    /// <summary>Сумма строки журнала: со знаком, у «Решения» — без знака и в нейтральном цвете.</summary>
    private string SignedMoney(EnvelopeLedgerKind kind, decimal amount)
        => IsResolution(kind) ? Money(amount) : SignedMoney(amount);

    /// <summary>
    /// Zero counts as positive and gets the positive colour.
    /// </summary>
    private static string AmountTone(EnvelopeLedgerKind kind, decimal amount)
        => IsResolution(kind) ? Palette.Neutral : (amount >= 0 ? Palette.Positive : Palette.Negative);

    /// <summary>
    /// Quotes a value only if it contains ';', '"' or a newline and doubles any inner quotes, so
    /// a;"b" becomes "a;""b""".
    /// </summary>
    private static string Csv(string value) => value.Contains(';') || value.Contains('"') || value.Contains('\n')
        ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// Zero is written with "+"; the minus sign is U+2212, which BeginEditEntry relies on.
    /// </summary>
    private string SignedMoney(decimal amount) => (amount >= 0 ? "+" : "−") + Money(Math.Abs(amount));

    /// <summary>Диапазон периода в UTC: границы считаются в местном времени, в базе всё в UTC.</summary>
    private (DateTime From, DateTime To) ResolvePeriod(PeriodPreset preset)
    {
        // Computes the period bounds in local time as a half-open range [from, to) and then
        // converts both bounds to UTC.
        var nowLocal = DateTime.Now;
        var thisMonth = new DateTime(nowLocal.Year, nowLocal.Month, 1);
        // Only the SpecificMonth case uses this value; it falls back to the current month when no
        // month has been remembered.
        var anchor = specificMonth is { } month ? new DateTime(month.Year, month.Month, 1) : thisMonth;
        var (fromLocal, toLocal) = preset switch
        {
            PeriodPreset.ThisMonth => (thisMonth, thisMonth.AddMonths(1)),
            PeriodPreset.LastMonth => (thisMonth.AddMonths(-1), thisMonth),
            PeriodPreset.ThisYear => (new DateTime(nowLocal.Year, 1, 1), new DateTime(nowLocal.Year + 1, 1, 1)),
            PeriodPreset.SpecificMonth => (anchor, anchor.AddMonths(1)),
            _ => (new DateTime(1900, 1, 1), nowLocal.AddDays(1)),
        };
        // DateTime values built here have unspecified kind, which ToUniversalTime treats as local
        // time.
        return (fromLocal.ToUniversalTime(), toLocal.ToUniversalTime());
    }

    /// <summary>
    /// Uses the base currency's number of minor units as the decimal count. For example, with 2
    /// minor units 1234.5 becomes "N2"-formatted 1,234.50 in the current culture, followed by a
    /// space and the base currency code.
    /// </summary>
    private string Money(decimal amount) => amount.ToString("N" + CurrencyInfo.Get(session.BaseCurrencyCode).MinorUnits, CultureInfo.CurrentCulture) + " " + session.BaseCurrencyCode;
}
