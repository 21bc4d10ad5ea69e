/*
 * Runs the envelope budget page for one viewed month: it reads the month overview from
 * EnvelopeService, groups envelope cards into stacks, and draws income and envelope bars and the
 * amount still to be budgeted. Reload is the single refresh path. Every command that writes
 * entries, plans, groups or envelopes ends by calling it, and it also rebuilds an open detail
 * panel and an open month ledger. The _statuses dictionary built in Reload is shared by detail,
 * move targets, plan prefill and new sort orders. The edit form, autopilot draft and ledger are
 * side panels: opening the form or the draft closes the other panels, and the move dialog is
 * driven by BeginMove, ConfirmMove and CancelMove.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;
using Finance.ViewModels;

namespace Braretor.Desktop.ViewModels;

/// <summary>Стопка конвертов: группа книги или «без стопки» (Id = null).</summary>
public sealed class EnvelopeStackGroup(Guid? id, string name, string totalText)
{
    public Guid? Id { get; } = id;
    public string Name { get; } = name;
    public string TotalText { get; } = totalText;
    /// <summary>
    /// Only real book groups can be deleted; the "no stack" bucket with a null Id cannot.
    /// </summary>
    public bool CanDelete => Id is not null;
    /// <summary>
    /// Filled by AddStackGroup and reordered in place by MoveEnvelope before the new order is
    /// saved.
    /// </summary>
    public List<EnvelopeRowViewModel> Rows { get; } = [];
}

/// <summary>Пункт выбора в форме конверта (статья, стопка) и в переносе денег; Id = null — «нет».</summary>
public sealed record EnvelopeFormOption(Guid? Id, string Label)
{
    public override string ToString() => Label;
}

public sealed record EnvelopeKindOption(EnvelopeKind Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Строка черновика автопилота: сумму можно поправить перед применением.</summary>
public sealed partial class AutopilotDraftRow(Guid envelopeId, string name, decimal forecast, string sourceText, string amountText)
    : ObservableObject
{
    public Guid EnvelopeId { get; } = envelopeId;
    public string Name { get; } = name;
    public decimal Forecast { get; } = forecast;
    public string SourceText { get; } = sourceText;

    [ObservableProperty] private string _amountText = amountText;
}

/// <summary>
/// Раздел «Конверты»: стопки карточек месяца, + / − денег, перенос карточек, подробности с расходами,
/// создание и правка конвертов, план месяца, автопилот и полоски «к распределению».
/// </summary>
public partial class EnvelopesViewModel : ViewModelBase
{
    private readonly BookSession _session;
    private readonly EnvelopeService _service;
    private readonly BudgetAutopilot _autopilot;
    /// <summary>
    /// Keyed by envelope Id and replaced on every Reload. Lookups elsewhere therefore see only
    /// envelopes present in the viewed month's overview.
    /// </summary>
    private Dictionary<Guid, MonthlyEnvelopeStatus> _statuses = [];
    /// <summary>
    /// Set by BeginMove and cleared by a successful ConfirmMove or by CancelMove. While it is null,
    /// ConfirmMove does nothing.
    /// </summary>
    private EnvelopeRowViewModel? _moveRow;
    /// <summary>
    /// True for "+" (money goes into the envelope), false for "−".
    /// </summary>
    private bool _moveCredit;
    /// <summary>
    /// Null means the form creates a new envelope; it also decides CanArchive.
    /// </summary>
    private Guid? _editingId;

    /// <summary>Ячейка конверта ведёт в отчёт с его движением за месяц.</summary>
    public event Action<Guid, int, int>? OpenEnvelopeLedgerRequested;

    /// <summary>Расход из подробностей открывает журнал своего месяца на этой операции.</summary>
    public event Action<int, int, Guid>? OpenMonthOperationsRequested;

    /// <summary>
    /// Year, Month and EditKind are set on their fields before the first Reload, so the first
    /// overview is the current month's.
    /// </summary>
    public EnvelopesViewModel(BookSession session)
    {
        _session = session;
        _service = new EnvelopeService(session);
        _autopilot = new BudgetAutopilot(session);
        var today = DateTime.Today;
        _year = today.Year;
        _month = today.Month;
        _editKind = KindOptions[0];
        Reload();
    }

    public override string PageTitle => "Конверты";
    public override string PageSubtitle => MonthTitle;
    public override string PageValueLabel => "К распределению";
    public override string PageValueText => Money(ToBeBudgeted);
    /// <summary>
    /// Turns negative-colored when more has been assigned than is available.
    /// </summary>
    public override string PageValueColor => ToBeBudgeted < 0 ? Palette.Negative : Palette.Accent;

    /// <summary>Бюджет по конвертам включён (есть хоть один действующий конверт).</summary>
    public bool IsEnabled => _service.IsEnabled;

    [ObservableProperty] private int _year;
    [ObservableProperty] private int _month;
    [ObservableProperty] private decimal _toBeBudgeted;
    [ObservableProperty] private IReadOnlyList<BarSegment> _incomeBars = [];
    [ObservableProperty] private IReadOnlyList<BarSegment> _envelopeBars = [];
    [ObservableProperty] private string _status = "";

    public string MonthTitle => new DateTime(Year, Month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture);
    public string ToBeBudgetedText => Money(ToBeBudgeted);

    public ObservableCollection<EnvelopeStackGroup> StackGroups { get; } = [];

    // ---------- подробности ----------
    [ObservableProperty] private EnvelopeDetailViewModel? _detail;
    [ObservableProperty] private bool _isDetailOpen;
    [ObservableProperty] private string _contributionText = "";

    /// <summary>
    /// Re-raised from OnContributionTextChanged, since it derives from a plain string.
    /// </summary>
    public bool CanContribute => ContributionText.Length > 0;

    // ---------- перенос денег (+ / −) ----------
    [ObservableProperty] private string _moveTitle = "";
    [ObservableProperty] private string _moveTargetLabel = "";
    [ObservableProperty] private string _moveAmountText = "";
    [ObservableProperty] private string _moveError = "";
    [ObservableProperty] private EnvelopeFormOption? _selectedMoveTarget;
    public ObservableCollection<EnvelopeFormOption> MoveTargets { get; } = [];

    // ---------- форма конверта ----------
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editTitle = "";
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private EnvelopeFormOption? _editCategory;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsGoalKind))] private EnvelopeKindOption _editKind;
    [ObservableProperty] private string _editTargetText = "";
    [ObservableProperty] private DateTime? _editTargetDate;
    [ObservableProperty] private bool _editMonthlyReset;
    [ObservableProperty] private bool _editAutoRefill;
    [ObservableProperty] private bool _editTrackSpending = true;
    [ObservableProperty] private EnvelopeFormOption? _editStack;
    [ObservableProperty] private string _editPlanText = "";
    [ObservableProperty] private bool _editPlanFollowing;
    [ObservableProperty] private string _editError = "";

    public IReadOnlyList<EnvelopeKindOption> KindOptions { get; } =
    [
        new(EnvelopeKind.Ordinary, "Обычный"),
        new(EnvelopeKind.Goal, "Цель"),
        new(EnvelopeKind.Transit, "Транзитный"),
    ];

    public ObservableCollection<EnvelopeFormOption> CategoryOptions { get; } = [];
    public ObservableCollection<EnvelopeFormOption> StackOptions { get; } = [];
    public bool IsGoalKind => EditKind?.Value == EnvelopeKind.Goal;
    /// <summary>
    /// Based on a plain field, so OpenForm raises its change notification by hand.
    /// </summary>
    public bool CanArchive => _editingId is not null;

    [ObservableProperty] private string _newStackName = "";

    // ---------- автопилот ----------
    [ObservableProperty] private bool _isAutopilotOpen;
    public ObservableCollection<AutopilotDraftRow> AutopilotRows { get; } = [];

    // ---------- колонка «сводка месяца» ----------
    [ObservableProperty] private bool _isLedgerOpen;
    public ObservableCollection<EnvelopeSummaryDisplayRow> LedgerRows { get; } = [];

    /// <summary>
    /// The ledger is loaded only when the panel opens; Reload reloads it while it stays open.
    /// </summary>
    partial void OnIsLedgerOpenChanged(bool value)
    {
        if (value) LoadLedger();
    }

    /// <summary>Перечитывает месяц: конверты по стопкам, полоски, открытые подробности и сводку.</summary>
    public void Reload()
    {
        var overview = _service.GetMonthlyOverview(Year, Month);
        ToBeBudgeted = overview.ToBeBudgeted;
        IncomeBars = BudgetBarBuilder.BuildIncomeBars(_service, Year, Month);
        EnvelopeBars = BudgetBarBuilder.BuildEnvelopeBars(overview);
        // Built from the same overview as the bars, so cards, bars and lookups always describe one
        // snapshot.
        _statuses = overview.Statuses.ToDictionary(s => s.Envelope.Id);

        StackGroups.Clear();
        // Sorting once by SortOrder keeps each stack's cards in stored order, because the Where
        // filters preserve order.
        var rows = overview.Statuses.OrderBy(s => s.Envelope.SortOrder).ToList();
        var groups = _session.Envelopes.GetGroups();
        var known = groups.Select(g => g.Id).ToHashSet();
        // The "no stack" bucket always comes first. It also collects envelopes whose GroupId
        // matches no current group, so none of them disappears from the page.
        AddStackGroup(null, "Без стопки", rows.Where(s => s.Envelope.GroupId is not { } g || !known.Contains(g)));
        foreach (var group in groups)
            AddStackGroup(group.Id, group.Name, rows.Where(s => s.Envelope.GroupId == group.Id));

        // Подробности открытого конверта пересобираются; исчезнувший конверт их закрывает.
        if (Detail is { } detail)
        {
            // Looked up in the fresh statuses, so the panel shows current numbers; an envelope
            // absent from the new month closes it.
            if (_statuses.TryGetValue(detail.Row.Id, out var status)) ShowDetail(status);
            else CloseDetail();
        }
        if (IsLedgerOpen) LoadLedger();
        OnPropertyChanged(nameof(IsEnabled));
        OnPropertyChanged(nameof(MonthTitle));
        OnPropertyChanged(nameof(ToBeBudgetedText));
        NotifyPageHeaderChanged();
    }

    private void AddStackGroup(Guid? id, string name, IEnumerable<MonthlyEnvelopeStatus> statuses)
    {
        var list = statuses.ToList();
        // The header total is the sum of card balances in the base currency; an empty stack still
        // gets a group showing zero.
        var stack = new EnvelopeStackGroup(id, name, Money(list.Sum(s => s.Balance)));
        stack.Rows.AddRange(list.Select(BuildRow));
        StackGroups.Add(stack);
    }

    [RelayCommand]
    private void PreviousMonth() => ShiftMonth(-1);

    [RelayCommand]
    private void NextMonth() => ShiftMonth(1);

    private void ShiftMonth(int delta)
    {
        // Shifting through the first of the month carries the year, for example January minus one
        // month gives December of the previous year.
        var month = new DateOnly(Year, Month, 1).AddMonths(delta);
        Year = month.Year;
        Month = month.Month;
        Reload();
    }

    // ---------- карточка ----------

    private EnvelopeRowViewModel BuildRow(MonthlyEnvelopeStatus s)
    {
        var e = s.Envelope;
        var today = DateOnly.FromDateTime(DateTime.Today);
        var isCurrentMonth = today.Year == Year && today.Month == Month;
        var plan = s.MonthPlan;
        var spent = s.SpentThisMonth;
        var balance = s.Balance;
        // Было чем тратить в месяце: остаток на конец плюс потраченное.
        var available = balance + spent;
        var goal = s.IsGoal ? _service.GetGoalProgress(e.Id, today) : null;
        // For non-goals, fill is deposit over plan, for example 300 of a 400 plan gives 0.75,
        // capped at 1. Without a plan, fill is 1 if anything was deposited, otherwise 0.
        var fraction = s.IsGoal ? s.TargetFraction
            : plan is > 0m ? Math.Clamp((double)(s.Size / plan.Value), 0, 1)
            : s.Size > 0m ? 1 : 0;
        // A goal counts as underfunded when its progress is behind schedule. Any other envelope
        // counts as underfunded when its deposit is below the plan.
        var underfunded = s.IsGoal ? goal?.IsBehind == true : plan is { } p && s.Size < p;
        var isUnfunded = s.Size == 0m && balance == 0m;
        // Without a target amount the target is read as zero, so any non-negative balance counts
        // as reached.
        var goalReached = s.IsGoal && balance >= (e.TargetAmount ?? 0m);

        var fundingText = s.IsGoal ? $"{Money(balance)} из {Money(e.TargetAmount ?? 0m)}"
            : plan is { } planned ? $"внесено {Money(s.Size)} из плана {Money(planned)}"
            : $"внесено {Money(s.Size)}";
        // Checked in priority order: overspent, then underfunded, goal, empty, and otherwise
        // funded.
        var fundingColor = s.IsOverspent ? Palette.Negative : underfunded ? Palette.Warning
            : s.IsGoal ? Palette.Highlight : isUnfunded ? Palette.Neutral : Palette.Positive;

        // Share of the month's money already spent, for example 250 spent of 1000 available gives
        // 0.25.
        var spentFraction = available > 0m ? Math.Clamp((double)(spent / available), 0, 1) : 0;
        // Taken from today's date, for example day 15 of a 30-day month gives 0.5. The flag passed
        // with it is true only for non-goal envelopes in the current month with money available.
        var dayFraction = (double)today.Day / DateTime.DaysInMonth(today.Year, today.Month);

        var remainingText = s.IsGoal
            ? goalReached ? "цель достигнута" : $"ещё {Money((e.TargetAmount ?? 0m) - balance)} до цели"
            : balance < 0m ? $"перерасход {Money(-balance)}" : $"осталось {Money(balance)}";
        var remainingColor = s.IsOverspent ? Palette.Negative : goalReached ? Palette.Positive : Palette.Neutral;

        var tags = new List<EnvelopeTag>();
        if (e.Kind == EnvelopeKind.Goal) tags.Add(new("цель", Palette.Highlight));
        if (e.Kind == EnvelopeKind.Transit) tags.Add(new("транзит", Palette.Accent));
        if (e.ResetPeriod == EnvelopeResetPeriod.Month) tags.Add(new("на месяц", Palette.Neutral));
        if (e.AutoRefill) tags.Add(new("автопополнение", Palette.Positive));
        if (!e.TrackSpending) tags.Add(new("без учёта трат", Palette.Neutral));

        // The first matching condition wins. An envelope with no problem gets an empty badge and
        // color.
        var (badgeText, badgeColor) = s.IsOverspent ? ("перерасход", Palette.Negative)
            : goalReached ? ("достигнута", Palette.Positive)
            : s.IsGoal && underfunded ? ("отстаёт", Palette.Warning)
            : underfunded ? ("не наполнен", Palette.Warning)
            : isUnfunded ? ("пусто", Palette.Neutral)
            : ("", "");

        var spendCaption = s.IsGoal
            ? s.RecommendedMonthly is { } monthly ? $"взнос {Money(monthly)} в месяц до {e.TargetDate:dd.MM.yyyy}" : ""
            : available > 0m ? $"потрачено {Money(spent)} из {Money(available)}" : $"потрачено {Money(spent)}";
        var depositedText = $"положено за месяц {Money(s.DepositedThisMonth)}"
            + (s.WasAutoRefilled ? $", из них авто {Money(s.AutoRefilledThisMonth)}" : "");
        // A passed deadline takes precedence over the behind-schedule text, and the shortfall is
        // shown as minus Deviation.
        var goalAlert = goal is null || goal.IsReached ? ""
            : goal.Deadline < today ? "Срок цели прошёл"
            : goal.IsBehind ? $"Отстаёт от плана на {Money(-(goal.Deviation ?? 0m))}"
            : "";

        // The Star values become proportional grid widths. For example, Star(0.75) beside Star(1 −
        // 0.75) splits a bar 3 to 1.
        return new EnvelopeRowViewModel(
            e.Id, s.CategoryName, s.IsGoal,
            Money(balance), balance < 0m ? Palette.Negative : balance > 0m ? Palette.Positive : Palette.Neutral,
            isUnfunded, s.IsOverspent, underfunded,
            fundingColor, fundingText,
            Star(fraction), Star(1 - fraction),
            Star(Math.Max(0m, balance)), Star(Math.Max(0m, spent)),
            // Пустая полоска — целиком «недовнесено», чтобы у неё была ширина.
            Star(balance <= 0m && spent <= 0m && (plan ?? 0m) <= s.Size ? 1m : Math.Max(0m, (plan ?? 0m) - s.Size)),
            !s.IsGoal,
            !s.IsGoal && isCurrentMonth && available > 0m, spentFraction,
            Star(dayFraction), Star(1 - dayFraction), spentFraction > dayFraction ? Palette.Warning : Palette.Neutral,
            remainingText, remainingColor, tags,
            badgeText, badgeColor,
            spendCaption, fraction, depositedText,
            s.IsGoal ? $"{fraction * 100:0} %" : "",
            goalAlert);
    }

    /// <summary>
    /// Negative inputs are clamped to zero, so a bar segment never gets a negative proportion.
    /// </summary>
    private static GridLength Star(double value) => new(Math.Max(0, value), GridUnitType.Star);

    private static GridLength Star(decimal value) => Star((double)value);

    // ---------- подробности ----------

    [RelayCommand]
    public void OpenDetail(EnvelopeRowViewModel row)
    {
        // Ignores cards that are not in the current overview.
        if (!_statuses.TryGetValue(row.Id, out var status)) return;
        ShowDetail(status);
        IsDetailOpen = true;
    }

    [RelayCommand]
    public void CloseDetail()
    {
        IsDetailOpen = false;
        Detail = null;
        // Clearing the text also makes CanContribute false.
        ContributionText = "";
    }

    private void ShowDetail(MonthlyEnvelopeStatus s)
    {
        var start = new DateOnly(Year, Month, 1);
        // Archived categories are included so older operations still show their names; unknown ids
        // show "?".
        var categories = _session.Categories.GetAll(includeArchived: true).ToDictionary(c => c.Id, c => c.Name);
        var expenses = new List<EnvelopeExpenseRow>();
        // Spending is taken from the first of the viewed month up to the first of the next month
        // and listed by date.
        foreach (var (_, date, amount, txId) in _service.GetEnvelopeSpending([s.Envelope], start, start.AddMonths(1)).OrderBy(x => x.Date))
        {
            var tx = _session.Transactions.GetById(txId);
            // A missing transaction shows "—". Split operations join their categories with " + ",
            // and operations without a category show "Без статьи".
            var title = tx is null ? "—"
                : tx.Splits.Count > 0 ? string.Join(" + ", tx.Splits.Select(x => categories.GetValueOrDefault(x.CategoryId, "?")))
                : tx.CategoryId is { } id ? categories.GetValueOrDefault(id, "?") : "Без статьи";
            if (!string.IsNullOrWhiteSpace(tx?.Comment)) title += " · " + tx.Comment.Trim();
            expenses.Add(new EnvelopeExpenseRow(txId, date, date.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture), title, "−" + Money(amount)));
        }

        var caption = $"План: {(s.MonthPlan is { } plan ? Money(plan) : "—")} · положено {Money(s.Size)} · потрачено {Money(s.SpentThisMonth)} · остаток {Money(s.Balance)}";
        if (s.IsGoal)
            caption += $"\nЦель {Money(s.TargetAmount ?? 0m)} к {s.Envelope.TargetDate:dd.MM.yyyy}"
                + (s.RecommendedMonthly is { } r ? $", нужно {Money(r)} в месяц" : "");
        Detail = new EnvelopeDetailViewModel(BuildRow(s), MonthTitle, caption, expenses);
        // Non-empty only for goals with a recommended monthly amount, which is what enables the
        // contribution command.
        ContributionText = s.IsGoal && s.RecommendedMonthly is { } monthly
            ? $"Внести взнос {Money(MoneyMath.Round(monthly, _session.BaseCurrencyCode))}" : "";
    }

    partial void OnContributionTextChanged(string value) => OnPropertyChanged(nameof(CanContribute));

    /// <summary>Принимает ежемесячный взнос цели: деньги кладутся в конверт, взнос записывается в журнал.</summary>
    [RelayCommand]
    private void AcceptContribution()
    {
        // Reads the fresh status rather than the panel's copy. It writes both a money entry and a
        // contribution record with the same date and rounded amount.
        if (Detail is not { } detail || !_statuses.TryGetValue(detail.Row.Id, out var s) || s.RecommendedMonthly is not { } monthly)
            return;
        var amount = MoneyMath.Round(monthly, _session.BaseCurrencyCode);
        var date = EntryDate();
        _session.Envelopes.AddEntry(new EnvelopeEntry { EnvelopeId = s.Envelope.Id, Date = date, Amount = amount, Comment = "Взнос на цель" });
        _session.Envelopes.AddContribution(new EnvelopeContribution { EnvelopeId = s.Envelope.Id, Date = date, Amount = amount });
        Reload();
    }

    [RelayCommand]
    private void OpenExpenseInOperations(EnvelopeExpenseRow row) =>
        OpenMonthOperationsRequested?.Invoke(row.Date.Year, row.Date.Month, row.OperationId);

    [RelayCommand]
    private void OpenLedger()
    {
        if (Detail is { } detail) OpenEnvelopeLedgerRequested?.Invoke(detail.Row.Id, Year, Month);
    }

    // ---------- + / − ----------

    /// <summary>Готовит перенос: «+» кладёт в конверт, «−» забирает; другая сторона — «к распределению» или другой конверт.</summary>
    public void BeginMove(EnvelopeRowViewModel row, bool credit)
    {
        _moveRow = row;
        _moveCredit = credit;
        MoveTitle = credit ? $"Положить в «{row.CategoryName}»" : $"Взять из «{row.CategoryName}»";
        MoveTargetLabel = credit ? "Откуда" : "Куда";
        MoveAmountText = "";
        MoveError = "";
        MoveTargets.Clear();
        MoveTargets.Add(new EnvelopeFormOption(null, "К распределению"));
        foreach (var other in _statuses.Values.Where(s => s.Envelope.Id != row.Id))
            MoveTargets.Add(new EnvelopeFormOption(other.Envelope.Id, other.CategoryName));
        SelectedMoveTarget = MoveTargets[0];
    }

    /// <summary>Проводит перенос; false — сумма не принята, окно остаётся открытым.</summary>
    public bool ConfirmMove()
    {
        if (_moveRow is not { } row) return false;
        if (!TryParseMoney(MoveAmountText, out var amount) || amount <= 0m)
        {
            MoveError = "Введите сумму больше нуля.";
            return false;
        }
        var date = EntryDate();
        // The moved envelope gets the signed amount and another envelope gets the opposite. For
        // example, "−" 500 into another envelope writes −500 here and +500 there.
        var signed = _moveCredit ? amount : -amount;
        var other = SelectedMoveTarget?.Id;
        string? Comment(string name) => other is null ? null
            : _moveCredit ? $"Переброс из «{name}»" : $"Переброс в «{name}»";
        _session.Envelopes.AddEntry(new EnvelopeEntry { EnvelopeId = row.Id, Date = date, Amount = signed, Comment = Comment(SelectedMoveTarget!.Label) });
        // Moving to or from the pool writes a single entry with no comment; the pool's side is not
        // stored as an entry here.
        if (other is { } otherId)
        {
            var back = _moveCredit ? $"Переброс в «{row.CategoryName}»" : $"Переброс из «{row.CategoryName}»";
            _session.Envelopes.AddEntry(new EnvelopeEntry { EnvelopeId = otherId, Date = date, Amount = -signed, Comment = back });
        }
        // Cleared only on success; after a failed amount the dialog and its state stay in place.
        _moveRow = null;
        Reload();
        return true;
    }

    public void CancelMove()
    {
        _moveRow = null;
        MoveError = "";
    }

    /// <summary>Дата записей месяца: сегодня в текущем месяце, иначе первое число просматриваемого.</summary>
    private DateOnly EntryDate()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        return today.Year == Year && today.Month == Month ? today : new DateOnly(Year, Month, 1);
    }

    // ---------- стопки ----------

    /// <summary>Переносит конверт в стопку на позицию <paramref name="index"/> и перенумеровывает затронутые стопки.</summary>
    public void MoveEnvelope(Guid envelopeId, Guid? stackId, int index)
    {
        // Works on the in-memory stacks. After removal, the index refers to the target list
        // without the moved card, and an index of 99 in a 3-card stack clamps to 3, the end.
        var source = StackGroups.FirstOrDefault(g => g.Rows.Any(r => r.Id == envelopeId));
        var target = StackGroups.FirstOrDefault(g => g.Id == stackId);
        if (source is null || target is null) return;
        var row = source.Rows.First(r => r.Id == envelopeId);
        source.Rows.Remove(row);
        target.Rows.Insert(Math.Clamp(index, 0, target.Rows.Count), row);
        // Renumbers every card in the target stack from 0, and in the source stack too if it
        // differs, then saves all of these positions together.
        var order = target.Rows.Select((r, i) => (r.Id, target.Id, i)).ToList();
        if (source != target) order.AddRange(source.Rows.Select((r, i) => (r.Id, source.Id, i)));
        _session.Envelopes.SetStackOrder(order);
        Reload();
    }

    [RelayCommand]
    private void AddStack()
    {
        if (string.IsNullOrWhiteSpace(NewStackName)) return;
        // The new group's SortOrder equals the number of existing groups, which puts it last;
        // blank names are ignored.
        _session.Envelopes.AddGroup(new EnvelopeGroup { Name = NewStackName, SortOrder = _session.Envelopes.GetGroups().Count });
        NewStackName = "";
        Reload();
    }

    [RelayCommand]
    private void DeleteStack(EnvelopeStackGroup stack)
    {
        if (stack.Id is not { } id) return;
        _session.Envelopes.DeleteGroup(id);
        Reload();
    }

    // ---------- создание и правка ----------

    [RelayCommand]
    private void NewEnvelope()
    {
        // Options must be loaded first, because the defaults below take index 0 of each list, the
        // "none" entry.
        LoadFormOptions();
        _editingId = null;
        EditTitle = "Новый конверт";
        EditName = "";
        EditCategory = CategoryOptions[0];
        EditKind = KindOptions[0];
        EditTargetText = "";
        EditTargetDate = null;
        EditMonthlyReset = false;
        EditAutoRefill = false;
        EditTrackSpending = true;
        EditStack = StackOptions[0];
        EditPlanText = "";
        EditPlanFollowing = false;
        OpenForm();
    }

    [RelayCommand]
    private void EditEnvelope(EnvelopeRowViewModel row)
    {
        // Searches archived envelopes too, so the form can open for any card the overview still
        // shows.
        var envelope = _session.Envelopes.GetAll(includeArchived: true).FirstOrDefault(e => e.Id == row.Id);
        if (envelope is null) return;
        LoadFormOptions();
        _editingId = envelope.Id;
        EditTitle = "Конверт «" + row.CategoryName + "»";
        EditName = envelope.Name ?? "";
        // Falls back to "no category" when the stored category is not among the listed expense
        // categories.
        EditCategory = CategoryOptions.FirstOrDefault(o => o.Id == envelope.CategoryId) ?? CategoryOptions[0];
        EditKind = KindOptions.First(k => k.Value == envelope.Kind);
        // Invariant formatting matches TryParseMoney, so an unchanged value parses back to the
        // same number.
        EditTargetText = envelope.TargetAmount?.ToString(CultureInfo.InvariantCulture) ?? "";
        EditTargetDate = envelope.TargetDate?.ToDateTime(TimeOnly.MinValue);
        EditMonthlyReset = envelope.ResetPeriod == EnvelopeResetPeriod.Month;
        EditAutoRefill = envelope.AutoRefill;
        EditTrackSpending = envelope.TrackSpending;
        EditStack = StackOptions.FirstOrDefault(o => o.Id == envelope.GroupId) ?? StackOptions[0];
        // Prefills the plan from the viewed month's status; the field stays empty when there is
        // none.
        EditPlanText = _statuses.GetValueOrDefault(envelope.Id)?.MonthPlan?.ToString(CultureInfo.InvariantCulture) ?? "";
        EditPlanFollowing = false;
        OpenForm();
    }

    [RelayCommand]
    private void EditFromDetail()
    {
        // The row is captured before CloseDetail clears Detail.
        var row = Detail?.Row;
        CloseDetail();
        if (row is not null) EditEnvelope(row);
    }

    [RelayCommand]
    private void CancelEnvelopeEdit()
    {
        IsEditing = false;
        EditError = "";
    }

    private void OpenForm()
    {
        EditError = "";
        IsAutopilotOpen = false;
        IsLedgerOpen = false;
        IsEditing = true;
        // The other panels are closed first, so only the form is shown.
        OnPropertyChanged(nameof(CanArchive));
    }

    /// <summary>
    /// Children are indented with four spaces under their parent. Only roots and their direct
    /// children are offered.
    /// </summary>
    private void LoadFormOptions()
    {
        CategoryOptions.Clear();
        CategoryOptions.Add(new EnvelopeFormOption(null, "— без статьи —"));
        var categories = _session.Categories.GetAll(CategoryKind.Expense);
        foreach (var parent in categories.Where(c => c.ParentId is null))
        {
            CategoryOptions.Add(new EnvelopeFormOption(parent.Id, parent.Name));
            foreach (var child in categories.Where(c => c.ParentId == parent.Id))
                CategoryOptions.Add(new EnvelopeFormOption(child.Id, "    " + child.Name));
        }
        StackOptions.Clear();
        StackOptions.Add(new EnvelopeFormOption(null, "Без стопки"));
        foreach (var group in _session.Envelopes.GetGroups())
            StackOptions.Add(new EnvelopeFormOption(group.Id, group.Name));
    }

    /// <summary>Сохраняет конверт (правила — EnvelopeRules) и, если задан, план месяца.</summary>
    [RelayCommand]
    private void SaveEnvelope()
    {
        // Both numbers are parsed before the envelope is touched, so a bad entry leaves it
        // unchanged. The target is read only for goals, and a blank field means none.
        decimal? target = null;
        if (IsGoalKind && EditTargetText.Trim().Length > 0)
        {
            if (!TryParseMoney(EditTargetText, out var t)) { EditError = "Целевая сумма — число."; return; }
            target = t;
        }
        decimal? plan = null;
        if (EditPlanText.Trim().Length > 0)
        {
            if (!TryParseMoney(EditPlanText, out var p)) { EditError = "План месяца — число."; return; }
            plan = p;
        }

        var existing = _editingId is { } editingId
            ? _session.Envelopes.GetAll(includeArchived: true).FirstOrDefault(e => e.Id == editingId)
            : null;
        // A new envelope starts on the entry date for the viewed month.
        var envelope = existing ?? new Envelope { StartDate = EntryDate() };
        envelope.Name = EditName;
        envelope.CategoryId = EditCategory?.Id;
        envelope.Kind = EditKind.Value;
        envelope.TargetAmount = target;
        envelope.TargetDate = IsGoalKind && EditTargetDate is { } date ? DateOnly.FromDateTime(date) : null;
        envelope.ResetPeriod = EditMonthlyReset ? EnvelopeResetPeriod.Month : EnvelopeResetPeriod.None;
        envelope.AutoRefill = EditAutoRefill;
        envelope.TrackSpending = EditTrackSpending;
        // The position is recalculated only for a new envelope or a stack change. It goes last,
        // for example after 4 envelopes in that stack it gets SortOrder 4.
        if (existing is null || existing.GroupId != EditStack?.Id)
        {
            envelope.GroupId = EditStack?.Id;
            envelope.SortOrder = _statuses.Values.Count(s => s.Envelope.GroupId == envelope.GroupId);
        }
        // Validation failures from Add or Update surface as ArgumentException and become the
        // form's error text.
        try
        {
            if (existing is null) _session.Envelopes.Add(envelope);
            else _session.Envelopes.Update(envelope);
        }
        catch (ArgumentException x)
        {
            // Без хвоста «(Parameter '…')» — пользователю нужен только текст правила.
            EditError = x.Message.Replace($" (Parameter '{x.ParamName}')", "");
            return;
        }
        // Runs only when plan text was entered; an empty plan field leaves any stored plan for the
        // month untouched.
        if (plan is not null) _service.SetMonthlyPlan(envelope.Id, Year, Month, plan, EditPlanFollowing);
        IsEditing = false;
        Status = existing is null ? "Конверт создан." : "Конверт сохранён.";
        Reload();
    }

    [RelayCommand]
    private void ArchiveEnvelope()
    {
        // Only envelopes opened for editing can be archived.
        if (_editingId is not { } id) return;
        _session.Envelopes.SetArchived(id, true);
        IsEditing = false;
        Status = "Конверт убран в архив.";
        Reload();
    }

    // ---------- автопилот ----------

    /// <summary>Черновик плана месяца: медиана расходов, запомненные суммы и взносы целей.</summary>
    [RelayCommand]
    private void DraftAutopilot()
    {
        AutopilotRows.Clear();
        // Forecasts are shown in invariant format so TryParseMoney reads them back unchanged. The
        // source decides the label, with the median of spending as the fallback.
        foreach (var line in _autopilot.BuildDraft(EntryDate(), _autopilot.MonthsBack))
            AutopilotRows.Add(new AutopilotDraftRow(line.EnvelopeId, line.CategoryName, line.Forecast, line.Source switch
            {
                AutopilotSource.ManualMemory => "ваша сумма",
                AutopilotSource.SavingTarget => "взнос на цель",
                _ => "медиана расходов",
            }, line.Forecast.ToString(CultureInfo.InvariantCulture)));
        IsEditing = false;
        IsLedgerOpen = false;
        IsAutopilotOpen = true;
    }

    [RelayCommand]
    private void ApplyAutopilot()
    {
        // Every amount is parsed before anything is written; the first bad row stops the whole
        // apply.
        var lines = new List<AutopilotApplyLine>();
        foreach (var row in AutopilotRows)
        {
            if (!TryParseMoney(row.AmountText, out var amount))
            {
                Status = $"Сумма для «{row.Name}» — число.";
                return;
            }
            lines.Add(new AutopilotApplyLine(row.EnvelopeId, amount, row.Forecast));
        }
        var written = _autopilot.Apply(lines, EntryDate());
        Status = $"План месяца записан: конвертов — {written}.";
        IsAutopilotOpen = false;
        Reload();
    }

    [RelayCommand]
    private void CloseAutopilot() => IsAutopilotOpen = false;

    [RelayCommand]
    private void RepeatLastMonth()
    {
        // Writes for the viewed month's entry date and reports how many envelopes were written.
        var written = _autopilot.RepeatLastMonth(EntryDate());
        Status = $"Как в прошлом месяце: конвертов — {written}.";
        Reload();
    }

    // ---------- сводка месяца ----------

    private void LoadLedger()
    {
        LedgerRows.Clear();
        // The month's bounds are taken at local midnight and converted to UTC for the report.
        var from = new DateTime(Year, Month, 1, 0, 0, 0, DateTimeKind.Local);
        var report = new ReportService(_session).EnvelopesLedger(from.ToUniversalTime(), from.AddMonths(1).ToUniversalTime());
        foreach (var s in report.Summaries)
            LedgerRows.Add(new EnvelopeSummaryDisplayRow(s.Name, Money(s.Opening), Signed(s.Deposited), Signed(s.Withdrawn),
                Signed(s.Spent), Money(s.Closing), s.Closing < 0 ? Palette.Negative : Palette.Positive));
    }

    /// <summary>
    /// Formats every amount in the base currency's minor units, for example "N2" followed by the
    /// currency code.
    /// </summary>
    private string Money(decimal amount) =>
        amount.ToString("N" + CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits, CultureInfo.CurrentCulture) + " " + _session.BaseCurrencyCode;

    /// <summary>
    /// Zero is shown with "+"; negative amounts use a minus sign character in front of the absolute
    /// value.
    /// </summary>
    private string Signed(decimal amount) => (amount >= 0 ? "+" : "−") + Money(Math.Abs(amount));

    /// <summary>
    /// Spaces are stripped and commas become dots, so "1 234,50" parses as 1234.50.
    /// </summary>
    private static bool TryParseMoney(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
