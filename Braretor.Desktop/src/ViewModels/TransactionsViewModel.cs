/*
 * Drives the operations page: it keeps a filtered journal of transactions and one entry form that
 * adds or edits expenses, income, transfers, balance fixes and debt operations. Lookup caches for
 * accounts, instruments, categories, counterparties and tags are loaded from the BookSession in
 * ReloadAll. Journal rows and form pick lists are built from these caches. Changing a filter
 * property runs a generated change handler, and that handler re-queries through ApplyFilter.
 * Changing a form property re-raises the derived visibility flags and rebuilds dependent lists.
 * While Edit fills the form, the _loadingForm flag holds back those side effects, so the saved
 * values are not replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Страница операций: список + добавление (доходы, расходы, переводы).
/// Поля: дата, счёт, сумма, валюта, категория, описание + теги,
/// контрагент. Для перевода — второй счёт и его сумма.
/// Суммы вводятся в валюте счёта; в базовую валюту переводим по курсу на дату.
/// </summary>
public partial class TransactionsViewModel : ViewModelBase
{
    /// <summary>
    /// Shared data source for every query and write on this page. It is also the session that
    /// helper services are created over.
    /// </summary>
    private readonly BookSession _session;
    /// <summary>
    /// Created once over the same session. It supplies running envelope reserves and the enabled
    /// check used by the envelope visibility flags.
    /// </summary>
    private readonly EnvelopeService _envelopeService;

    /// <summary>
    /// Остаток (брони) по каждому конверту на сегодня — см. <see cref="RefreshEnvelopes"/>.
    /// </summary>
    private Dictionary<Guid, decimal> _runningByEnvelope = new();

    /// <summary>Редактируемая операция; <c>null</c> — форма добавляет новую.</summary>
    private Transaction? _editing;

    /// <summary>Форма заполняется из сохранённой операции — побочные перестройки не нужны.</summary>
    private bool _loadingForm;

    /// <summary>Дата последней сохранённой операции — новая форма начинается с неё.</summary>
    private string? _lastDateText;

    /// <summary>
    /// Every account, archived ones included, as loaded in ReloadAll. FindAccountOption can only
    /// bring back an archived account that is in this list.
    /// </summary>
    private List<Account> _accounts = new();
    /// <summary>
    /// Id lookups rebuilt in ReloadAll. Journal rows and labels read from them, so a missing id
    /// shows as "?" rather than throwing.
    /// </summary>
    private Dictionary<Guid, Account> _accountsById = new();
    private Dictionary<Guid, Instrument> _instrumentsById = new();
    private Dictionary<Guid, Category> _categoriesById = new();
    /// <summary>
    /// Filled by ReloadCounterparties and ReloadTags together with the suggestion lists. BuildRow
    /// shows a counterparty only if its id is found here.
    /// </summary>
    private Dictionary<Guid, string> _counterpartyNamesById = new();
    private Dictionary<Guid, string> _tagNamesById = new();

    /// <summary>Число операций и сумма в базовой валюте по каждой статье — для сортировки статей.</summary>
    private Dictionary<Guid, (int Count, decimal Total)> _categoryStats = new();

    /// <summary>Число операций по каждому счёту — для сортировки счетов.</summary>
    private Dictionary<Guid, int> _accountTxCounts = new();

    /// <summary>
    /// Translucent form tints, one per operation kind, all with the same alpha. FormBackground
    /// chooses among them, and any unlisted kind gets no brush.
    /// </summary>
    private static readonly IBrush TypeIncomeBackground = new SolidColorBrush(Color.FromArgb(51, 76, 175, 80));
    private static readonly IBrush TypeExpenseBackground = new SolidColorBrush(Color.FromArgb(51, 229, 57, 53));
    private static readonly IBrush TypeTransferBackground = new SolidColorBrush(Color.FromArgb(51, 33, 150, 243));
    private static readonly IBrush TypeAdjustBackground = new SolidColorBrush(Color.FromArgb(51, 158, 158, 158));

    /// <summary>
    /// The "Debt Operations" tint. Shown for every debt flavour of the form — taking a
    /// loan and paying one back are the same kind of thing.
    /// </summary>
    private static readonly IBrush TypeDebtBackground = new SolidColorBrush(Color.FromArgb(51, 142, 36, 170));
    /// <summary>
    /// The single display and parse pattern for dates. Form text, row date keys and debt labels all
    /// use it, so rows group by exactly the text the user types.
    /// </summary>
    private const string DateFormat = "dd.MM.yyyy";

    public override string PageTitle => "Операции";

    /// <summary>Просит страницу поставить курсор в поле даты формы.</summary>
    public event Action? FocusDateRequested;

    /// <summary>Форма очистилась, и ввод строки категории нужно убрать из поля.</summary>
    public event Action? ClearCategoryInputRequested;

    /// <summary>Просит страницу подсветить строку операции с заданным Id.</summary>
    public event Action<Guid>? HighlightRowRequested;

    /// <summary>
    /// Field order matters here. ApplyFilter dereferences FilterType and reads DateFilter, and
    /// ReloadAll ends by calling ApplyFilter. Both backing fields are therefore set before
    /// ReloadAll. DateFilters must also be filled first so the ThisMonth preset can be found.
    /// </summary>
    public TransactionsViewModel(BookSession session)
    {
        _session = session;
        _envelopeService = new EnvelopeService(session);
        _filterType = FilterTypes[0];
        InitDateFilters();
        _dateFilter = DateFilters.First(d => d.Preset == DatePreset.ThisMonth);
        ReloadAll();
        // Writes the backing field directly, so no change handler and no extra query runs.
        // ReloadAll has already picked the "all accounts" option, because the initial filter id
        // was null.
        _filterAccount = FilterAccounts[0];
    }

    /// <summary>Доступные виды операций в форме.</summary>
    public IReadOnlyList<TypeOption> FormTypes { get; } =
    [
        new(TransactionType.Expense, "Расход", DebtFormRole.None),
        new(TransactionType.Income, "Доход", DebtFormRole.None),
        new(TransactionType.Transfer, "Перевод", DebtFormRole.None),
        new(TransactionType.BalanceAdjustment, "Фиксация остатка", DebtFormRole.None),
        new(TransactionType.DebtIn, "Взять в долг", DebtFormRole.Borrow),
        new(TransactionType.DebtOut, "Дать в долг", DebtFormRole.Lend),
        new(TransactionType.DebtIn, "Возврат долга", DebtFormRole.Repay),
    ];

    /// <summary>Фильтры по типу в списке. <see cref="TypeFilterOption.Value"/>=null — «Все».</summary>
    public IReadOnlyList<TypeFilterOption> FilterTypes { get; } =
    [
        new(null, "Все типы"),
        new(TransactionType.Expense, "Расходы"),
        new(TransactionType.Income, "Доходы"),
        new(TransactionType.Transfer, "Переводы"),
        new(TransactionType.BalanceAdjustment, "Фиксации остатка"),
        new(TransactionType.DebtIn, "Долги: приход"),
        new(TransactionType.DebtOut, "Долги: расход"),
    ];

    /// <summary>
    /// Account choices for the form, in the configured sort order. FindAccountOption may append
    /// archived accounts while one is being edited, and ResetForm removes them again.
    /// </summary>
    public ObservableCollection<AccountOption> ActiveAccounts { get; } = new();
    public ObservableCollection<CategoryOption> FormCategories { get; } = new();

    /// <summary>
    /// Конверты на форме регистрации: первый — «без конверта», затем активные конверты подходящего
    /// вида (транзитные — только для перевода на счёт вне бюджета).
    /// </summary>
    public ObservableCollection<EnvelopeOption> FormEnvelopes { get; } = new();

    /// <summary>
    /// The first entry always has a null Id and means "all accounts". Other code falls back to it
    /// by index 0.
    /// </summary>
    public ObservableCollection<AccountFilterOption> FilterAccounts { get; } = new();

    /// <summary>Подсказки имени контрагента при вводе.</summary>
    public ObservableCollection<string> CounterpartyNames { get; } = new();

    /// <summary>Подсказки имён тегов, по частоте использования.</summary>
    public ObservableCollection<string> TagNames { get; } = new();

    /// <summary>Текущий список тегов формы; сохраняется вместе с операцией.</summary>
    public ObservableCollection<string> FormTags { get; } = new();

    /// <summary>
    /// Rebuilt from scratch on every ApplyFilter. The list holds at most the 300 operations the
    /// query returns.
    /// </summary>
    public ObservableCollection<TransactionRowViewModel> Rows { get; } = new();

    [ObservableProperty] private TypeOption? _formType;
    /// <summary>
    /// Starts at today's date. Later resets reuse the date of the last saved operation instead.
    /// </summary>
    [ObservableProperty] private string _formDateText = DateTime.Now.ToString(DateFormat, CultureInfo.CurrentCulture);
    [ObservableProperty] private AccountOption? _formAccount;
    [ObservableProperty] private string _formAmount = "";

    /// <summary>Категории в форме — плоским списком (с сортировкой, без дерева); подкатегории маркируются.</summary>
    [ObservableProperty] private CategoryOption? _formCategory;

    /// <summary>Конверт операции; <see cref="Guid.Empty"/> — операция мимо конвертов.</summary>
    [ObservableProperty] private EnvelopeOption? _formEnvelope;
    [ObservableProperty] private string? _formCounterparty;
    /// <summary>Строка ввода тега; "+" добавляет её в <see cref="FormTags"/>.</summary>
    [ObservableProperty] private string? _formTagInput;
    [ObservableProperty] private AccountOption? _formToAccount;
    [ObservableProperty] private string _formToAmount = "";
    /// <summary>Фиксация фактического остатка на дату, не сумма движения.</summary>
    [ObservableProperty] private string _formTargetBalance = "";
    [ObservableProperty] private string? _formComment;
    /// <summary>
    /// New operations are posted by default. PlanNextMonth is the one path here that creates
    /// unposted copies.
    /// </summary>
    [ObservableProperty] private bool _formIsPosted = true;
    [ObservableProperty] private string? _error;

    /// <summary>Кредитор или должник долговой операции.</summary>
    [ObservableProperty] private DebtPartyOption? _formDebtParty;

    /// <summary>
    /// Долг, который покрывает возврат. Для взятия и выдачи в долг операция сама открывает долг.
    /// </summary>
    [ObservableProperty] private DebtOption? _formDebt;

    /// <summary>
    /// Имя нового контрагента, вводимое прямо в форме долговой операции.
    /// </summary>
    [ObservableProperty] private string _newDebtPartyName = "";

    /// <summary>Показан ли запрос подтверждения для вновь введённого имени — без модального окна.</summary>
    [ObservableProperty] private bool _askNewDebtParty;

    [ObservableProperty] private AccountFilterOption? _filterAccount;
    /// <summary>
    /// Never null after construction. ApplyFilter reads its Value without a null check, and a null
    /// Value means "all types".
    /// </summary>
    [ObservableProperty] private TypeFilterOption _filterType;
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// Set from outside by ShowCategoryExpenses. Its change handler only updates the label, so
    /// callers must run ApplyFilter themselves.
    /// </summary>
    [ObservableProperty] private Guid? _categoryFilterId;
    [ObservableProperty] private DateFilterOption? _dateFilter;
    [ObservableProperty] private bool _showCustomPeriod;
    [ObservableProperty] private DateTimeOffset? _customFrom;
    [ObservableProperty] private DateTimeOffset? _customTo;

    /// <summary>Произвольный период, добавленный в список фильтров по дате.</summary>
    private DateFilterOption? _customDateFilter;

    /// <summary>
    /// True only while the journal is filtered to a single known account. See UpdateBalanceRows.
    /// </summary>
    [ObservableProperty] private bool _showBalanceRows;
    [ObservableProperty] private string _openingBalanceText = "";
    [ObservableProperty] private string _closingBalanceText = "";

    /// <summary>
    /// Backing lists for the debt pick lists. They are exposed read-only and refilled in place, so
    /// the view keeps its bindings.
    /// </summary>
    private readonly ObservableCollection<DebtPartyOption> _debtParties = new();
    private readonly ObservableCollection<DebtOption> _partyDebts = new();

    public bool IsTransfer => FormType?.Value == TransactionType.Transfer;

    public bool IsAdjustment => FormType?.Value == TransactionType.BalanceAdjustment;

    /// <summary>
    /// Unit label shown next to the amount, taken from the account's instrument or currency. It is
    /// empty until an account is chosen.
    /// </summary>
    public string FormAmountUnit => FormAccount is { } account ? UnitOf(account.Account) : "";

    public string FormToAmountUnit => FormToAccount is { } account ? UnitOf(account.Account) : "";

    /// <summary>Зачисляемую сумму вводят только для перевода между разными номиналами.</summary>
    public bool CanEditToAmount =>
        IsTransfer && FormAccount is { } from && FormToAccount is { } to
        && !SameDenomination(from.Account, to.Account);

    /// <summary>Для перевода в тот же номинал зачисляемая сумма повторяет списываемую.</summary>
    private void SyncToAmount()
    {
        // Raised on every call, because a change of account, type or amount can change whether the
        // to-amount is editable.
        OnPropertyChanged(nameof(CanEditToAmount));
        // Copies the outgoing amount only between accounts of the same instrument and currency.
        // With different denominations the user's own to-amount is left alone.
        if (IsTransfer && FormAccount is { } from && FormToAccount is { } to
            && SameDenomination(from.Account, to.Account))
            FormToAmount = FormAmount;
    }

    /// <summary>
    /// Prefers the instrument's symbol, then its name. An account without an instrument, or whose
    /// instrument is not cached, falls back to its currency code.
    /// </summary>
    private string UnitOf(Account account)
    {
        if (account.InstrumentId is { } instrumentId && _instrumentsById.TryGetValue(instrumentId, out Instrument? instrument))
            return string.IsNullOrWhiteSpace(instrument.Symbol) ? instrument.Name : instrument.Symbol;
        return account.CurrencyCode;
    }

    public bool ShowAmount => !IsAdjustment;

    /// <summary>
    /// The count must exceed 1 because FormEnvelopes always starts with the "no envelope"
    /// placeholder. One entry therefore means no real envelope is available.
    /// </summary>
    public bool ShowEnvelope =>
        (FormType?.Value == TransactionType.Expense || IsOffBudgetTransfer || IsDebtMoneyOut)
        && _envelopeService.IsEnabled && FormEnvelopes.Count > 1;

    /// <summary>Перевод на счёт, не участвующий в бюджете: сумма списывается с транзитного конверта.</summary>
    public bool IsOffBudgetTransfer =>
        FormType?.Value == TransactionType.Transfer
        && FormToAccount is { } to && !to.Account.ParticipatesInBudget;

    /// <summary>
    /// Shown for an off-budget transfer when envelopes are enabled but only the placeholder is
    /// listed, so no transit envelope can be charged.
    /// </summary>
    public bool ShowNoTransitEnvelopesHint =>
        IsOffBudgetTransfer && _envelopeService.IsEnabled && FormEnvelopes.Count <= 1;

    public string NoTransitEnvelopesHint =>
        "Транзитных конвертов нет — переброс уйдёт мимо конвертов. Заведите конверт типа «Транзитный» на странице «Конверты», чтобы списать эту сумму с брони.";

    public bool IsEditing => _editing is not null;

    /// <summary>
    /// Button text for adding or saving, passed through Shortcuts.WithCommit.
    /// </summary>
    public string SaveLabel => Shortcuts.WithCommit(IsEditing ? "Сохранить" : "Добавить");

    public string FormHeader => IsEditing ? "Изменение операции" : "Новая операция";

    /// <summary>
    /// The type list is locked while editing. A saved operation keeps the type chosen by
    /// ClassifyForm.
    /// </summary>
    public bool CanChangeType => !IsEditing;

    /// <summary>
    /// Фон формы по виду операции.
    /// </summary>
    public IBrush? FormBackground => FormType?.Value switch
    {
        TransactionType.Income => TypeIncomeBackground,
        TransactionType.Expense => TypeExpenseBackground,
        TransactionType.Transfer => TypeTransferBackground,
        TransactionType.BalanceAdjustment => TypeAdjustBackground,
        TransactionType.DebtIn or TransactionType.DebtOut => TypeDebtBackground,
        _ => null,
    };

    /// <summary>
    /// Интерпретирует <see cref="FormDateText"/>. Сначала проверяется формат
    /// дд.ММ.гггг, затем — любой формат даты текущей культуры.
    /// </summary>
    private bool TryParseFormDate(out DateTime date)
    {
        // Both attempts use the current culture. The exact dd.MM.yyyy pattern is tried first, so
        // the form's own format always wins over any looser reading.
        string s = (FormDateText ?? "").Trim();
        return DateTime.TryParseExact(s, DateFormat, CultureInfo.CurrentCulture,
                                DateTimeStyles.None, out date)
            || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
    }

    /// <summary>Сдвигает дату формы на <paramref name="days"/> дней.</summary>
    public void NudgeDate(int days)
    {
        // Unparseable text is not an error here. The shift starts from today instead, so pressing
        // the nudge on garbage text gives today plus the offset.
        DateTime baseDate = TryParseFormDate(out DateTime current) ? current : DateTime.Now;
        FormDateText = baseDate.AddDays(days).ToString(DateFormat, CultureInfo.CurrentCulture);
    }

    /// <summary>Категория не нужна для переводов, фиксаций остатка и долговых операций.</summary>
    public bool ShowCategory => !IsTransfer && !IsAdjustment && !IsDebtOperation;

    /// <summary>Контрагент указывается для всех видов, кроме переводов, фиксаций остатка и долгов.</summary>
    public bool ShowCounterparty => !IsTransfer && !IsAdjustment && !IsDebtOperation;

    /// <summary>Теги ставятся на расходы и долговые операции.</summary>
    public bool ShowTags => FormType?.Value == TransactionType.Expense || IsDebtOperation;

    /// <summary>
    /// Роль текущего вида операции в долге; <see cref="DebtFormRole.None"/> — операция не долговая.
    /// </summary>
    public DebtFormRole DebtRole => FormType?.DebtRole ?? DebtFormRole.None;

    /// <summary>
    /// DebtRole comes from the chosen TypeOption, not from the transaction type. "Взять в долг" and
    /// "Возврат долга" share the DebtIn type and differ only by role.
    /// </summary>
    public bool IsDebtOperation => DebtRole != DebtFormRole.None;

    /// <summary>Возврат по уже существующему долгу.</summary>
    public bool IsDebtRepayment => DebtRole == DebtFormRole.Repay;

    public ObservableCollection<DebtPartyOption> DebtParties => _debtParties;

    /// <summary>Долги выбранного контрагента.</summary>
    public ObservableCollection<DebtOption> PartyDebts => _partyDebts;

    /// <summary>Текст запроса в подтверждении имени нового контрагента — сообщает, как его назвали, так что ошибка видна.</summary>
    public string NewDebtPartyQuestion => "Вы хотите ввести нового контрагента «" + NewDebtPartyName.Trim() + "»?";

    /// <summary>Возврат долга выбранному контрагенту, у которого нет незакрытых долгов — погашать нечего.</summary>
    public bool NoOpenDebts => IsDebtRepayment && FormDebtParty is not null && PartyDebts.Count == 0;

    /// <summary>Остаток выбранного долга; пусто, если долг не выбран.</summary>
    public string DebtHint =>
        FormDebt is not { } d
            ? ""
            : "остаток долга " + DebtFormat.Money(d.Remaining, d.CurrencyCode);

    /// <summary>
    /// Derived from DebtHint, so it turns true exactly when a debt is selected.
    /// </summary>
    public bool HasDebtHint => DebtHint.Length > 0;

    /// <summary>
    /// Уходят ли деньги со счёта: выдача в долг или возврат своего долга.
    /// </summary>
    public bool IsDebtMoneyOut => DebtRole switch
    {
        DebtFormRole.Lend => true,
        DebtFormRole.Repay => FormDebt is { Direction: DebtDirection.Borrowed },
        _ => false,
    };

    [RelayCommand]
    private void RequestNewDebtParty()
    {
        Error = null;
        // The name is trimmed before the empty check, so whitespace alone counts as empty.
        string name = NewDebtPartyName.Trim();
        if (name.Length == 0)
        {
            Error = "Укажите имя контрагента.";
            return;
        }
        // A name that already exists is not created a second time. The existing party is selected
        // from the loaded list and the input is cleared, so no confirmation prompt is shown.
        DebtParty? existing = _session.Debts.GetPartyByName(name);
        if (existing is not null)
        {
            FormDebtParty = _debtParties.FirstOrDefault(p => p.Id == existing.Id);
            NewDebtPartyName = "";
            return;
        }
        // Only raises the inline prompt. Creation waits for ConfirmNewDebtParty, and
        // CancelNewDebtParty just hides the prompt again.
        AskNewDebtParty = true;
    }

    [RelayCommand]
    private void ConfirmNewDebtParty()
    {
        string name = NewDebtPartyName.Trim();
        AskNewDebtParty = false;
        // The name is re-read at confirmation time, so text cleared in between cancels the
        // creation without an error.
        if (name.Length == 0) return;

        var party = new DebtParty { Name = name };
        _session.Debts.AddParty(party);
        NewDebtPartyName = "";
        // The list is rebuilt before selecting, so the newly stored party has an option object. It
        // is then matched by Id.
        ReloadDebtParties();
        FormDebtParty = _debtParties.FirstOrDefault(p => p.Id == party.Id);
    }

    [RelayCommand]
    private void CancelNewDebtParty() => AskNewDebtParty = false;

    /// <summary>
    /// Пересобирает список контрагентов долга, сохраняя выбранного.
    /// </summary>
    private void ReloadDebtParties()
    {
        // Options are recreated on every reload, so the old selection is restored by Id. If that
        // party is no longer listed, FormDebtParty becomes null.
        Guid? keep = FormDebtParty?.Id;
        _debtParties.Clear();
        foreach (DebtParty p in _session.Debts.GetParties(false))
            _debtParties.Add(new DebtPartyOption(p.Id, p.Name));
        if (keep is { } id)
            FormDebtParty = _debtParties.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Загружает долги текущего контрагента.</summary>
    private void RefreshPartyDebts()
    {
        Guid? keep = FormDebt?.Id;
        _partyDebts.Clear();
        if (FormDebtParty is { } party)
        {
            // Assigning FormDebtParty starts this method through its change handler. The list
            // always follows the party currently chosen.
            foreach (DebtStatus status in new DebtService(_session).GetStatuses(party.Id, true))
            {
                _partyDebts.Add(new DebtOption(
                    status.Debt.Id,
                    status.Debt.Direction,
                    status.Remaining,
                    status.CurrencyCode,
                    (status.Debt.Direction == DebtDirection.Borrowed ? "я должен " : "мне должны ")
                        + DebtFormat.Money(status.Remaining, status.CurrencyCode)
                        + " · от " + status.Debt.Date.ToString(DateFormat, CultureInfo.CurrentCulture)));
            }
        }
        // A debt that was selected before is kept only if it is still in the new list, and
        // otherwise it becomes null. With no earlier selection, the first debt is picked. For
        // example, a party with two open debts and no prior choice gets the first one.
        FormDebt = keep is { } k
            ? _partyDebts.FirstOrDefault(d => d.Id == k)
            : _partyDebts.FirstOrDefault();
        // Raised here because PartyDebts.Count feeds NoOpenDebts, and the collection change alone
        // does not notify that property.
        OnPropertyChanged(nameof(NoOpenDebts));
    }

    /// <summary>Добавляет набранный тег в список формы, если такого ещё нет.</summary>
    public void AddTagFromInput()
    {
        string tag = (FormTagInput ?? "").Trim();
        if (tag.Length == 0)
            return;
        // Duplicates are matched ignoring case, so "Food" is not added when "food" is already
        // listed. The input box is cleared either way.
        if (!FormTags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)))
            FormTags.Add(tag);
        FormTagInput = "";
    }

    [RelayCommand]
    private void RemoveTag(string? tag)
    {
        // Removal matches the stored text exactly. The view passes the chip's own string.
        if (tag is not null)
            FormTags.Remove(tag);
    }

    /// <summary>Подпись фильтра «по статье» — имя статьи с выбранным Id.</summary>
    public string CategoryFilterLabel => CategoryFilterId is { } id
        ? _categoriesById.GetValueOrDefault(id)?.Name ?? "?"
        : "";

    /// <summary>Журнал отфильтрован по статье.</summary>
    public bool HasCategoryFilter => CategoryFilterId is not null;

    [RelayCommand]
    private void ClearCategoryFilter()
    {
        CategoryFilterId = null;
        ApplyFilter();
    }

    /// <summary>Варианты фильтра по дате.</summary>
    public ObservableCollection<DateFilterOption> DateFilters { get; } = new();

    /// <summary>
    /// ClearFilters, ShowCategoryExpenses and others look up ThisMonth in this list, so that preset
    /// must stay in it. The Custom entry only opens the date editor.
    /// </summary>
    private void InitDateFilters()
    {
        DateFilters.Add(new DateFilterOption(DatePreset.AllTime, "Всё время"));
        DateFilters.Add(new DateFilterOption(DatePreset.ThisMonth, "Текущий месяц"));
        DateFilters.Add(new DateFilterOption(DatePreset.LastMonth, "Предыдущий месяц"));
        DateFilters.Add(new DateFilterOption(DatePreset.ThisQuarter, "Текущий квартал"));
        DateFilters.Add(new DateFilterOption(DatePreset.NextMonth, "Следующий месяц"));
        DateFilters.Add(new DateFilterOption(DatePreset.ThisYear, "Текущий год"));
        DateFilters.Add(new DateFilterOption(DatePreset.LastYear, "Предыдущий год"));
        DateFilters.Add(new DateFilterOption(DatePreset.Custom, "Произвольный период…"));
    }

    [RelayCommand]
    private void ApplyCustomPeriod()
    {
        Error = null;
        if (CustomFrom is null || CustomTo is null)
        {
            Error = "Укажите обе даты периода («с» и «по»).";
            return;
        }
        // Only the calendar date of each picker value is used, and the time part is dropped.
        DateTime fromDate = CustomFrom.Value.Date;
        DateTime toDate = CustomTo.Value.Date;
        if (toDate < fromDate)
        {
            Error = "Дата «по» не может быть раньше даты «с».";
            return;
        }
        // День «по» входит в период целиком.
        DateTime fromUtc = DateTime.SpecifyKind(fromDate, DateTimeKind.Local).ToUniversalTime();
        // The end day counts in full because the upper bound is the next local midnight, and that
        // bound is exclusive. Choosing 01.03 to 31.03 gives the range from local 01.03 00:00 up to
        // local 01.04 00:00, both converted to UTC.
        DateTime toUtc = DateTime.SpecifyKind(toDate.AddDays(1), DateTimeKind.Local).ToUniversalTime();
        string label = $"{fromDate:dd.MM.yyyy} – {toDate:dd.MM.yyyy}";
        // Прежний произвольный период заменяется новым.
        var option = new DateFilterOption(DatePreset.CustomApplied, label, fromUtc, toUtc);
        // Only one applied custom period is kept in the list. ShowAccountDay and
        // ShowMonthOperations replace it the same way.
        if (_customDateFilter is not null)
            DateFilters.Remove(_customDateFilter);
        _customDateFilter = option;
        DateFilters.Add(option);
        ShowCustomPeriod = false;
        // Setting the filter starts OnDateFilterChanged. The CustomApplied preset is not Custom,
        // so that handler hides the editor and runs ApplyFilter.
        DateFilter = option;
    }

    [RelayCommand]
    private void Search()
    {
        ApplyFilter();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Each setter below that changes its value re-queries through its own handler. The last
        // ApplyFilter covers search text and the category id, which have no querying handler.
        SearchText = "";
        CategoryFilterId = null;
        FilterType = FilterTypes[0];
        FilterAccount = FilterAccounts.Count > 0 ? FilterAccounts[0] : null;
        ShowCustomPeriod = false;
        DateFilter = DateFilters.First(d => d.Preset == DatePreset.ThisMonth);
        ApplyFilter();
    }

    /// <summary>
    /// Returns UTC bounds with an exclusive end. Null on either side means that side is open.
    /// </summary>
    private (DateTime? From, DateTime? To) ResolveDateRange()
    {
        if (DateFilter?.Preset is null) return (null, null);
        switch (DateFilter.Preset)
        {
            case DatePreset.AllTime:
                return (null, null);
            // The "Произвольный период…" entry itself has no bounds. While the editor is open, the
            // last applied custom period is used, or no date limit if none exists yet.
            case DatePreset.Custom:
                return _customDateFilter is not null
                    ? (_customDateFilter.FromUtc, _customDateFilter.ToUtc)
                    : (null, null);
            case DatePreset.CustomApplied:
                return (DateFilter.FromUtc, DateFilter.ToUtc);
            default:
                return PeriodBounds(DateFilter.Preset);
        }
    }

    /// <summary>
    /// Builds local calendar bounds with an exclusive end and converts them to UTC. The plain
    /// DateTime values are unspecified, and ToUniversalTime treats unspecified values as local.
    /// </summary>
    private static (DateTime From, DateTime To) PeriodBounds(DatePreset preset)
    {
        DateTime now = DateTime.Now;
        DateTime monthStart = new DateTime(now.Year, now.Month, 1);
        // Start month of the current quarter. In August, (8 - 1) / 3 * 3 + 1 = 7, which gives July
        // 1.
        DateTime quarterStart = new DateTime(now.Year, (now.Month - 1) / 3 * 3 + 1, 1);
        (DateTime From, DateTime To) range = preset switch
        {
            DatePreset.ThisMonth => (monthStart, monthStart.AddMonths(1)),
            DatePreset.LastMonth => (monthStart.AddMonths(-1), monthStart),
            DatePreset.ThisQuarter => (quarterStart, quarterStart.AddMonths(3)),
            DatePreset.NextMonth => (monthStart.AddMonths(1), monthStart.AddMonths(2)),
            DatePreset.ThisYear => (new DateTime(now.Year, 1, 1), new DateTime(now.Year + 1, 1, 1)),
            DatePreset.LastYear => (new DateTime(now.Year - 1, 1, 1), new DateTime(now.Year, 1, 1)),
            _ => (monthStart, monthStart.AddMonths(1)),
        };
        return (range.From.ToUniversalTime(), range.To.ToUniversalTime());
    }

    /// <summary>
    /// Определяет вид формы по сохранённой операции; для долговой — по её роли в долге
    /// (операция, открывшая долг, — взятие или выдача, прочие — возврат).
    /// </summary>
    private TypeOption ClassifyForm(Transaction t)
    {
        // Non-debt operations map to the single option with their type and no debt role. First
        // throws if a type has no such option.
        if (!TransactionTypes.IsDebt(t.Type))
            return FormTypes.First(option =>
                option.Value == t.Type && option.DebtRole == DebtFormRole.None);

        // For a debt operation, the debt record decides the role. The operation that opened the
        // debt becomes Borrow or Lend by the debt's direction. Any other operation, or one with no
        // debt found, becomes Repay.
        Debt? debt = t.DebtId is { } id ? _session.Debts.GetDebt(id) : null;
        DebtFormRole role = debt is null
            ? DebtFormRole.Repay
            : debt.OriginTransactionId == t.Id
                ? (debt.Direction == DebtDirection.Borrowed ? DebtFormRole.Borrow : DebtFormRole.Lend)
                : DebtFormRole.Repay;
        return FormTypes.First(option => option.DebtRole == role);
    }

    private void LoadFormForDebt(Transaction t)
    {
        // An operation whose debt link is missing or unknown gets an empty debt section, and no
        // lists are loaded.
        if (t.DebtId is not { } debtId || _session.Debts.GetDebt(debtId) is not { } debt)
        {
            FormDebtParty = null;
            FormDebt = null;
            return;
        }

        // Order matters. Parties are loaded before the party is chosen, and the debts list is
        // filled for that party before the debt is picked from it.
        ReloadDebtParties();
        FormDebtParty = _debtParties.FirstOrDefault(p => p.Id == debt.PartyId);
        RefreshPartyDebts();
        FormDebt = _partyDebts.FirstOrDefault(d => d.Id == debt.Id);

        // A settled debt is absent from the open list above; surface it anyway so the
        // form still shows, and can re-open, the exact debt this operation created.
        if (FormDebt is null && new DebtService(_session).GetStatus(debt.Id) is { } status)
        {
            DebtOption current = new(
                debt.Id, debt.Direction, status.Remaining, debt.CurrencyCode,
                (debt.Direction == DebtDirection.Borrowed ? "я должен " : "мне должны ")
                    + DebtFormat.Money(status.Remaining, debt.CurrencyCode)
                    + " · от " + debt.Date.ToString(DateFormat, CultureInfo.CurrentCulture));
            _partyDebts.Add(current);
            FormDebt = current;
        }
    }

    /// <summary>Название вида долговой операции для строки списка.</summary>
    private string DebtKindName(Transaction t)
    {
        Debt? debt = t.DebtId is { } id ? _session.Debts.GetDebt(id) : null;
        if (debt is null)
            return "Долг";

        // Операция, открывшая долг, — взятие или выдача; остальные по долгу — возвраты.
        if (debt.OriginTransactionId == t.Id)
            return debt.Direction == DebtDirection.Borrowed ? "Взять в долг" : "Дать в долг";

        return "Возврат долга";
    }

    /// <summary>
    /// Имя контрагента долга для строки списка (с разделителем); пусто, если долга нет.
    /// </summary>
    private string PartyNameFor(Transaction t)
    {
        if (t.DebtId is not { } debtId || _session.Debts.GetDebt(debtId) is not { } debt)
            return "";
        return _session.Debts.GetParty(debt.PartyId) is { } party ? " · " + party.Name : "";
    }

    /// <summary>
    /// Сохраняет долговую операцию: при правке обновляет и открытый ею долг,
    /// иначе гасит выбранный долг или открывает новый.
    /// </summary>
    private void SaveDebtOperation(Transaction tx, DateTime date)
    {
        // The DateOnly of the entered local date is stored on a new or edited debt.
        var service = new DebtService(_session);
        DateOnly day = DateOnly.FromDateTime(date);
        if (IsEditing)
        {
            // The debt link and the type stay as stored. Editing cannot turn a loan into a
            // repayment or move it to another debt.
            tx.DebtId = _editing!.DebtId;
            tx.Type = _editing.Type;
            _session.Transactions.Update(tx);
            // Only the operation that opened the debt rewrites the debt's amount, currency and
            // date. Editing a repayment changes only the transaction.
            if (tx.DebtId is { } debtId && _session.Debts.GetDebt(debtId) is { } debt
                && debt.OriginTransactionId == tx.Id)
            {
                debt.Amount = tx.Amount;
                debt.BaseAmount = tx.BaseAmount;
                debt.CurrencyCode = FormAccount!.CurrencyCode;
                debt.Date = day;
                _session.Debts.UpdateDebt(debt);
            }
            return;
        }

        if (IsDebtRepayment)
        {
            // The repayment is linked through DebtService with the selected debt. Save has already
            // checked that a debt is selected.
            service.Repay(FormDebt!.Id, tx);
            return;
        }

        // A borrow or lend operation opens a new debt sized by the transaction. Its currency is
        // the account's currency, and its comment is the operation comment.
        service.OpenDebt(new Debt
        {
            PartyId = FormDebtParty!.Id,
            Direction = DebtRole == DebtFormRole.Borrow ? DebtDirection.Borrowed : DebtDirection.Lent,
            Amount = tx.Amount,
            CurrencyCode = FormAccount!.CurrencyCode,
            BaseAmount = tx.BaseAmount,
            Date = day,
            Comment = tx.Comment,
        }, tx);
    }

    [RelayCommand]
    private void Save()
    {
        Error = null;
        // Checks run in a fixed order, and the first failure sets Error and stops. Type, account
        // and date come first for all kinds. Balance fixes then branch away before the amount
        // check, because they use a target balance instead.
        TypeOption? type = FormType;
        if (type is null)
        {
            Error = "Выберите вид операции.";
            return;
        }
        if (FormAccount is null)
        {
            Error = "Выберите счёт.";
            return;
        }
        if (!TryParseFormDate(out DateTime date))
        {
            Error = "Дата в формате дд.ММ.гггг.";
            return;
        }
        if (IsAdjustment)
        {
            SaveAdjustment(date);
            return;
        }
        // Zero and negative amounts are rejected. The amount is rounded to the account's decimals
        // only after every check passes.
        if (!TryParseAmount(FormAmount, out decimal amount) || amount <= 0)
        {
            Error = "Сумма — положительное число.";
            return;
        }

        decimal? toAmount = null;
        if (IsTransfer)
        {
            if (FormToAccount is null)
            {
                Error = "Выберите счёт-получатель.";
                return;
            }
            if (FormToAccount.Id == FormAccount.Id)
            {
                Error = "Счёт-получатель должен отличаться от источника.";
                return;
            }
            // Between accounts of the same instrument and currency, an empty to-amount means the
            // same amount arrives. Any other case needs an explicit positive to-amount.
            if (SameDenomination(FormAccount.Account, FormToAccount.Account) && string.IsNullOrWhiteSpace(FormToAmount))
            {
                toAmount = amount;
            }
            else
            {
                if (!TryParseAmount(FormToAmount, out decimal entered) || entered <= 0)
                {
                    Error = "Перевод в другой номинал (валюту/инструмент): укажите зачисляемую сумму.";
                    return;
                }
                toAmount = entered;
            }
        }

        // When the envelope picker is shown, choosing "no envelope" is refused. Expenses, outgoing
        // debt money and off-budget transfers must name an envelope whenever real envelopes exist.
        if (ShowEnvelope && (FormEnvelope is null || FormEnvelope.Id == Guid.Empty))
        {
            Error = IsTransfer ? "Выберите транзитный конверт — с него спишется уходящая сумма." : "Выберите конверт.";
            return;
        }

        // The form does not edit splits. An edited operation keeps its stored splits and a new one
        // has none. With splits present, the category may be empty, and the operation's own
        // category is left null.
        List<TransactionSplit> splits = _editing?.Splits ?? new List<TransactionSplit>();
        bool hasSplits = splits.Count > 0;
        if (!IsTransfer && !IsDebtOperation && FormCategory is null && !hasSplits)
        {
            Error = "Выберите статью.";
            return;
        }

        if (IsDebtOperation)
        {
            if (FormDebtParty is null)
            {
                Error = "Выберите контрагента.";
                return;
            }
            if (IsDebtRepayment && FormDebt is null)
            {
                Error = NoOpenDebts ? "У этого контрагента нет незакрытых долгов." : "Выберите долг, который покрываете.";
                return;
            }
        }

        // The chosen day is combined with the current clock time, read as local time and converted
        // to UTC. Operations entered on one day therefore carry distinct times.
        DateTime dateUtc = new DateTimeOffset(date.Date + DateTime.Now.TimeOfDay).UtcDateTime;
        amount = RoundFor(amount, FormAccount.Account);

        // Editing rebuilds the whole record but keeps its Id, creation time and intraday order, so
        // its place in the day is unchanged.
        var tx = new Transaction
        {
            Id = _editing?.Id ?? Guid.NewGuid(),
            CreatedAtUtc = _editing?.CreatedAtUtc ?? DateTime.UtcNow,
            IntradayOrder = _editing?.IntradayOrder ?? 0,
            Type = IsDebtRepayment ? DebtService.RepaymentType(FormDebt!.Direction) : type.Value,
            DateUtc = dateUtc,
            AccountId = FormAccount.Id,
            Amount = amount,
            BaseAmount = ToBase(amount, FormAccount.CurrencyCode, dateUtc),
            ToAccountId = IsTransfer ? FormToAccount!.Id : null,
            ToAmount = IsTransfer ? RoundFor(toAmount!.Value, FormToAccount!.Account) : null,
            CategoryId = IsTransfer || IsDebtOperation || hasSplits ? null : FormCategory!.Id,
            EnvelopeId = (type.Value == TransactionType.Expense || IsOffBudgetTransfer || IsDebtMoneyOut)
                         && FormEnvelope is { } envelope && envelope.Id != Guid.Empty
                ? envelope.Id
                : null,
            CounterpartyId = ShowCounterparty ? _session.Counterparties.FindOrCreate(FormCounterparty)?.Id : null,
            Comment = string.IsNullOrWhiteSpace(FormComment) ? null : FormComment.Trim(),
            IsPosted = FormIsPosted,
        };

        // Splits are copied into new objects that keep their ids, so the saved record does not
        // share split instances with the one read for editing.
        foreach (TransactionSplit split in splits)
        {
            tx.Splits.Add(new TransactionSplit
            {
                Id = split.Id,
                CategoryId = split.CategoryId,
                Amount = split.Amount,
                Note = split.Note,
            });
        }

        if (type.Value == TransactionType.Expense || IsDebtOperation)
        {
            // Text still in the tag box counts as a tag, so the user need not press "+" before
            // saving.
            AddTagFromInput();
            foreach (string name in FormTags)
            {
                Tag? tag = _session.Tags.FindOrCreate(name);
                if (tag is not null)
                    tx.TagIds.Add(tag.Id);
            }
        }

        try
        {
            if (IsDebtOperation)
                SaveDebtOperation(tx, date);
            else if (IsEditing)
                _session.Transactions.Update(tx);
            else
                _session.Transactions.Add(tx);
            // Suggestions and id-to-name maps are reloaded after the write, because FindOrCreate
            // may have just added a counterparty or tag.
            ReloadCounterparties();
            ReloadTags();
            // The date text is kept for the next new form. ResetForm then puts it back into the
            // date field.
            _lastDateText = FormDateText;
            ResetForm();
            ApplyFilter();
            RefreshAccountBalances();
        }
        catch (Exception ex)
        {
            // Any exception from the session is shown as the form error. The form keeps its input
            // so the user can retry.
            Error = ex.Message;
        }
    }

    /// <summary>Фиксация остатка: сохраняет разницу между целевым и текущим остатком на дату.</summary>
    private void SaveAdjustment(DateTime date)
    {
        // A target of zero or below is allowed. Only text that is not a number is refused.
        if (!TryParseAmount(FormTargetBalance, out decimal target))
        {
            Error = "Целевой остаток — число.";
            return;
        }
        target = RoundFor(target, FormAccount!.Account);

        DateTime local = date.Date + DateTime.Now.TimeOfDay;
        DateTime dateUtc = new DateTimeOffset(local).UtcDateTime;
        DateOnly day = DateOnly.FromDateTime(local);
        // The balance is taken for the whole chosen local day. The old adjustment is subtracted
        // when needed, so an edit is measured against the balance without it.
        decimal current = _session.Accounts.GetBalanceOn(FormAccount.Id, day, false);
        // The edited adjustment is in that balance when it is posted to this account on or before
        // the day: GetBalanceOn counts the whole day, whatever the operation's time.
        if (_editing is { Type: TransactionType.BalanceAdjustment, IsPosted: true } old && old.AccountId == FormAccount.Id
            && DateOnly.FromDateTime(old.DateUtc) <= day)
            current -= old.Amount;

        // The stored amount is the signed difference. For example, a balance of 1000 with an
        // edited posted fix of +50 already counted reads 1050, which drops back to 1000. A target
        // of 1200 then stores +200.
        decimal delta = target - current;
        if (delta == 0)
        {
            Error = $"Остаток на {day:dd.MM.yyyy} уже равен {FormatAmount(target, FormAccount.Account)}.";
            return;
        }

        var tx = new Transaction
        {
            Id = _editing?.Id ?? Guid.NewGuid(),
            CreatedAtUtc = _editing?.CreatedAtUtc ?? DateTime.UtcNow,
            IntradayOrder = _editing?.IntradayOrder ?? 0,
            Type = TransactionType.BalanceAdjustment,
            DateUtc = dateUtc,
            AccountId = FormAccount.Id,
            Amount = delta,
            BaseAmount = FormAccount.Account.IsInstrumentDenominated
                ? new AccountValuationService(_session).ValueBaseOn(FormAccount.Account, delta, day)
                : ToBase(delta, FormAccount.CurrencyCode, dateUtc),
            Comment = string.IsNullOrWhiteSpace(FormComment) ? null : FormComment.Trim(),
            IsPosted = FormIsPosted,
        };

        try
        {
            if (IsEditing)
                _session.Transactions.Update(tx);
            else
                _session.Transactions.Add(tx);
            _lastDateText = FormDateText;
            ResetForm();
            ApplyFilter();
            RefreshAccountBalances();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    private void ReloadCounterparties()
    {
        CounterpartyNames.Clear();
        _counterpartyNamesById = new Dictionary<Guid, string>();
        // The suggestion list follows the usage order returned by GetAllByUsage. The dictionary is
        // replaced, not cleared, before filling.
        foreach (Counterparty counterparty in _session.Counterparties.GetAllByUsage())
        {
            CounterpartyNames.Add(counterparty.Name);
            _counterpartyNamesById[counterparty.Id] = counterparty.Name;
        }
    }

    private void ReloadTags()
    {
        TagNames.Clear();
        _tagNamesById = new Dictionary<Guid, string>();
        foreach (Tag tag in _session.Tags.GetAllByUsage())
        {
            TagNames.Add(tag.Name);
            _tagNamesById[tag.Id] = tag.Name;
        }
    }

    [RelayCommand]
    private void Edit(TransactionRowViewModel row)
    {
        // The operation is re-read from the session rather than taken from the row. A row whose
        // operation has since been deleted is ignored.
        Transaction? tx = _session.Transactions.GetById(row.Id);
        if (tx is null)
            return;

        _editing = tx;
        // With this flag set, the change handlers below do not reload debt lists or envelopes, and
        // do not replace the category with the envelope's. Those would overwrite the stored
        // values.
        _loadingForm = true;
        // The type is set first because its handler rebuilds FormCategories and clears
        // FormCategory. The category can only be restored after that.
        FormType = ClassifyForm(tx);
        FormDateText = tx.DateUtc.ToLocalTime().ToString(DateFormat, CultureInfo.CurrentCulture);
        FormAccount = FindAccountOption(tx.AccountId);
        FormAmount = tx.Type != TransactionType.BalanceAdjustment
            ? tx.Amount.ToString(CultureInfo.InvariantCulture)
            : "";
        // For a balance fix, the target shown is the account balance on the operation's local day
        // as returned by GetBalanceOn. Other kinds leave the target blank.
        FormTargetBalance = tx.Type != TransactionType.BalanceAdjustment || FormAccount is null
            ? ""
            : _session.Accounts.GetBalanceOn(FormAccount.Id, DateOnly.FromDateTime(tx.DateUtc.ToLocalTime()), false)
                .ToString(CultureInfo.InvariantCulture);
        FormCategory = tx.CategoryId is { } categoryId
            ? FormCategories.FirstOrDefault(c => c.Id == categoryId)
            : null;
        FormToAccount = tx.ToAccountId is { } toAccountId ? FindAccountOption(toAccountId) : null;
        // Runs after the destination account is set, because off-budget detection depends on it.
        // The stored envelope id is passed so it stays selectable even when its kind does not
        // match the current filter.
        RefreshEnvelopes(tx.EnvelopeId);
        // Set after FormToAccount, because that account's change handler may copy FormAmount into
        // the to-amount. This line restores the stored value.
        FormToAmount = tx.ToAmount?.ToString(CultureInfo.InvariantCulture) ?? "";
        FormCounterparty = tx.CounterpartyId is { } counterpartyId
            ? _session.Counterparties.GetById(counterpartyId)?.Name
            : null;
        FormTags.Clear();
        FormTagInput = "";
        foreach (Guid tagId in tx.TagIds)
        {
            // A tag missing from the cache is read from the repository. Ids that resolve to no
            // name are skipped.
            string? name = _tagNamesById.GetValueOrDefault(tagId) ?? _session.Tags.GetById(tagId)?.Name;
            if (name is not null)
                FormTags.Add(name);
        }
        FormComment = tx.Comment;
        FormIsPosted = tx.IsPosted;
        LoadFormForDebt(tx);
        RaiseEditStateChanged();
        // The flag is cleared only after every field is filled, so no handler fires on partly
        // loaded values.
        _loadingForm = false;
        FocusDateRequested?.Invoke();
    }

    public void StartNewForAccount(Guid accountId)
    {
        ResetForm();
        // If the id is not among active accounts, the account left by ResetForm stays selected.
        FormAccount = ActiveAccounts.FirstOrDefault(a => a.Id == accountId) ?? FormAccount;
        FocusDateRequested?.Invoke();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        ResetForm();
    }

    /// <summary>Копирует редактируемую операцию на месяц вперёд как незапроведённую.</summary>
    [RelayCommand]
    private void PlanNextMonth()
    {
        Transaction? source = _editing;
        if (source is null)
            return;

        // One month later by AddMonths, which clamps to the last day of a shorter month. A 31
        // January operation is copied to the end of February.
        DateTime date = source.DateUtc.AddMonths(1);
        Account? account = _accountsById.GetValueOrDefault(source.AccountId);
        var copy = new Transaction
        {
            Id = Guid.NewGuid(),
            CreatedAtUtc = DateTime.UtcNow,
            Type = source.Type,
            DateUtc = date,
            AccountId = source.AccountId,
            Amount = source.Amount,
            BaseAmount = account is null ? source.BaseAmount : ToBase(source.Amount, account.CurrencyCode, date),
            ToAccountId = source.ToAccountId,
            ToAmount = source.ToAmount,
            CategoryId = source.CategoryId,
            EnvelopeId = source.EnvelopeId,
            CounterpartyId = source.CounterpartyId,
            Comment = source.Comment,
            IsPosted = false,
        };
        foreach (TransactionSplit split in source.Splits)
        {
            // Split ids are not copied, so the copy gets its own split records.
            copy.Splits.Add(new TransactionSplit
            {
                CategoryId = split.CategoryId,
                Amount = split.Amount,
                Note = split.Note,
            });
        }
        copy.TagIds.AddRange(source.TagIds);

        try
        {
            _session.Transactions.Add(copy);
            ResetForm();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteEdited()
    {
        Transaction? tx = _editing;
        if (tx is null)
            return;
        // Deletes by id without asking for confirmation, then clears the form and refreshes the
        // journal and balances.
        _session.Transactions.Delete(tx.Id);
        ResetForm();
        ApplyFilter();
        RefreshAccountBalances();
    }

    public void SetAccountFilter(Guid accountId)
    {
        // An unknown account id falls back to the "all accounts" entry instead of leaving the
        // filter empty.
        FilterAccount = FilterAccounts.FirstOrDefault(f => f.Id == accountId) ?? FilterAccounts[0];
    }

    public void ShowCategoryExpenses(Guid categoryId)
    {
        CategoryFilterId = categoryId;
        // Resets every other filter so only the category's expenses for the current month remain.
        // The closing ApplyFilter is needed because CategoryFilterId alone does not re-query.
        FilterAccount = FilterAccounts.FirstOrDefault(f => !f.Id.HasValue) ?? FilterAccounts[0];
        FilterType = FilterTypes.First(f => f.Value == TransactionType.Expense);
        SearchText = "";
        ShowCustomPeriod = false;
        DateFilter = DateFilters.First(d => d.Preset == DatePreset.ThisMonth);
        ApplyFilter();
    }

    public void ShowAccountMonth(Guid accountId)
    {
        CategoryFilterId = null;
        FilterType = FilterTypes.First(f => !f.Value.HasValue);
        SearchText = "";
        ShowCustomPeriod = false;
        DateFilter = DateFilters.First(d => d.Preset == DatePreset.ThisMonth);
        // Goes through SetAccountFilter, so an unknown account falls back to all accounts rather
        // than failing.
        SetAccountFilter(accountId);
        ApplyFilter();
    }

    public void ShowAccountDay(Guid accountId, DateOnly date)
    {
        CategoryFilterId = null;
        FilterType = FilterTypes.First(f => !f.Value.HasValue);
        SearchText = "";
        ShowCustomPeriod = false;
        // Bounds run from local midnight of the day to the next midnight, converted to UTC. The
        // filter covers exactly one local day.
        DateTime start = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Local);
        DateTime fromUtc = start.ToUniversalTime();
        DateTime toUtc = start.AddDays(1).ToUniversalTime();
        string text = date.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);
        // The first letter is upper-cased because the formatted month text may start in lower case
        // in the current culture.
        string label = char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
        var option = new DateFilterOption(DatePreset.CustomApplied, label, fromUtc, toUtc);
        if (_customDateFilter is not null)
            DateFilters.Remove(_customDateFilter);
        _customDateFilter = option;
        DateFilters.Add(option);
        // No explicit ApplyFilter here. Re-querying relies on the change handlers of DateFilter
        // and FilterAccount.
        DateFilter = option;
        SetAccountFilter(accountId);
    }

    public void ShowMonthOperations(int year, int month, Guid highlightTxId)
    {
        CategoryFilterId = null;
        FilterType = FilterTypes.First(f => !f.Value.HasValue);
        FilterAccount = FilterAccounts.FirstOrDefault(f => !f.Id.HasValue) ?? FilterAccounts[0];
        SearchText = "";
        ShowCustomPeriod = false;
        DateTime start = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Local);
        DateTime fromUtc = start.ToUniversalTime();
        DateTime toUtc = start.AddMonths(1).ToUniversalTime();
        string text = start.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        string label = char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
        var option = new DateFilterOption(DatePreset.CustomApplied, label, fromUtc, toUtc);
        if (_customDateFilter is not null)
            DateFilters.Remove(_customDateFilter);
        _customDateFilter = option;
        DateFilters.Add(option);
        DateFilter = option;
        // Raised after DateFilter changed and its handler rebuilt Rows, so the row to highlight is
        // already in the list if it falls within the limit.
        HighlightRowRequested?.Invoke(highlightTxId);
    }

    public void ReloadAll()
    {
        // Caches are refilled before any list that reads from them. Category stats and account
        // counts scan every transaction, so this call costs more as the book grows.
        _accounts = _session.Accounts.GetAll(true);
        _accountsById = _accounts.ToDictionary(a => a.Id);
        _instrumentsById = _session.Instruments.GetAll(true).ToDictionary(i => i.Id);
        _categoriesById = _session.Categories.GetAll(null, true).ToDictionary(c => c.Id);
        _categoryStats = CollectCategoryStats();
        _accountTxCounts = CountTransactionsByAccount();
        CategoryFilterId = null;
        ReloadCounterparties();
        ReloadTags();

        // The filtered account is remembered by Id because its option objects are rebuilt below.
        // It is restored if the account is still active, and otherwise falls back to all accounts.
        Guid? filterAccountId = FilterAccount?.Id;
        // Active accounts are rebuilt first, because the filter list copies their order and names.
        ReloadActiveAccounts();
        FilterAccounts.Clear();
        FilterAccounts.Add(new AccountFilterOption(null, "Все счета"));
        foreach (AccountOption option in ActiveAccounts)
            FilterAccounts.Add(new AccountFilterOption(option.Id, option.Name));
        FilterAccount = FilterAccounts.FirstOrDefault(f => f.Id == filterAccountId) ?? FilterAccounts[0];

        ReloadFormCategories();
        RefreshEnvelopes();
        ApplyFilter();
    }

    /// <summary>
    /// Пересобирает конверты формы: для перевода вне бюджета — транзитные, иначе — остальные;
    /// <paramref name="keepEnvelopeId"/> остаётся в списке в любом случае.
    /// </summary>
    private void RefreshEnvelopes(Guid? keepEnvelopeId = null)
    {
        // Read once before the list changes. The choice between transit and ordinary envelopes
        // depends on the current destination account.
        bool offBudget = IsOffBudgetTransfer;
        // Running reserves are taken as of today, not the form's date. With envelopes disabled,
        // the map is left empty.
        _runningByEnvelope = _envelopeService.IsEnabled
            ? _envelopeService.GetOverview(DateOnly.FromDateTime(DateTime.Today)).Envelopes
                .ToDictionary(s => s.Envelope.Id, s => s.Balance)
            : new Dictionary<Guid, decimal>();

        FormEnvelopes.Clear();
        // The placeholder at index 0 with Guid.Empty means "no envelope". ShowEnvelope and Save
        // both depend on it being first.
        FormEnvelopes.Add(new EnvelopeOption(Guid.Empty, "— без конверта —"));
        foreach (Envelope envelope in _session.Envelopes.GetAll(false))
        {
            // Transit envelopes are listed only for off-budget transfers, and other envelopes only
            // otherwise. The kept id bypasses this test so an edited operation shows its own
            // envelope.
            if ((envelope.Kind == EnvelopeKind.Transit) != offBudget && envelope.Id != keepEnvelopeId)
                continue;
            string categoryName = envelope.CategoryId is { } categoryId
                ? _categoriesById.GetValueOrDefault(categoryId)?.Name ?? "?"
                : "";
            FormEnvelopes.Add(new EnvelopeOption(envelope.Id, EnvelopeService.DisplayName(envelope, categoryName)));
        }

        // If the kept envelope is not found, the selection falls back to the placeholder.
        FormEnvelope = keepEnvelopeId is { } keep
            ? FormEnvelopes.FirstOrDefault(e => e.Id == keep) ?? FormEnvelopes[0]
            : FormEnvelopes[0];
        OnPropertyChanged(nameof(ShowEnvelope));
        OnPropertyChanged(nameof(ShowNoTransitEnvelopesHint));
        OnPropertyChanged(nameof(EnvelopeHint));
        OnPropertyChanged(nameof(HasEnvelopeHint));
    }

    /// <summary>Бронь выбранного транзитного конверта и нехватка, если сумма её превышает.</summary>
    public string EnvelopeHint
    {
        get
        {
            if (!IsOffBudgetTransfer || FormEnvelope is not { } envelope || envelope.Id == Guid.Empty)
                return "";
            // An envelope missing from the reserve map counts as zero reserve.
            decimal reserved = _runningByEnvelope.GetValueOrDefault(envelope.Id);
            string hint = $"Бронь конверта: {reserved:N0} {_session.BaseCurrencyCode}";
            // The reserve is in the base currency, so the amount is converted from the account's.
            if (TryParseAmount(FormAmount, out decimal amount) && FormAccount is not null
                && ToBase(amount, FormAccount.CurrencyCode, DateTime.UtcNow) is var inBase && inBase > reserved)
                hint += $" — не хватает {inBase - reserved:N0}, конверт уйдёт в минус";
            return hint;
        }
    }

    public bool HasEnvelopeHint => EnvelopeHint.Length > 0;

    private void ReloadFormCategories()
    {
        // Categories apply only to expenses and income. Every other type leaves the list empty.
        CategoryKind? kind = FormType?.Value switch
        {
            TransactionType.Expense => CategoryKind.Expense,
            TransactionType.Income => CategoryKind.Income,
            _ => null,
        };
        FormCategories.Clear();
        if (kind is { } k)
        {
            foreach (CategoryOption option in BuildCategoryOptions(_session.Categories.GetAll(k, false)))
                FormCategories.Add(option);
        }
        // Cleared on every rebuild. Callers that want a category selected must set it afterwards,
        // as Edit does.
        FormCategory = null;
    }

    /// <summary>
    /// Корневые статьи, под каждой — её подстатьи; подстатьи без показанного родителя идут в конце.
    /// </summary>
    private IEnumerable<CategoryOption> BuildCategoryOptions(List<Category> categories)
    {
        // Only one level of nesting is placed under roots. A category whose parent is itself a
        // child is not shown under it and ends up in the orphan tail.
        ILookup<Guid, Category> children = categories
            .Where(c => c.ParentId.HasValue)
            .ToLookup(c => c.ParentId!.Value);
        var shown = new HashSet<Guid>();

        foreach (Category root in SortCategories(categories.Where(c => !c.ParentId.HasValue).ToList()))
        {
            // The flag marks subcategories so the view can indent them. Roots pass false.
            yield return new CategoryOption(root, false);
            shown.Add(root.Id);
            foreach (Category child in SortCategories(children[root.Id].ToList()))
            {
                yield return new CategoryOption(child, true);
                shown.Add(child.Id);
            }
        }

        // Subcategories whose parent is not among the given categories are listed last, still
        // marked as children. The sequence is lazy and is built when ReloadFormCategories
        // enumerates it.
        foreach (Category orphan in SortCategories(categories.Where(c => c.ParentId.HasValue && !shown.Contains(c.Id)).ToList()))
            yield return new CategoryOption(orphan, true);
    }

    private IEnumerable<Category> SortCategories(List<Category> categories)
    {
        // Unused categories get (0, 0) from the stats, so they sort after used ones. Ties are
        // broken by name ignoring case.
        return _session.Settings.CategorySort switch
        {
            CategorySortMode.Frequency => categories
                .OrderByDescending(c => _categoryStats.GetValueOrDefault(c.Id).Count)
                .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase),
            CategorySortMode.Turnover => categories
                .OrderByDescending(c => _categoryStats.GetValueOrDefault(c.Id).Total)
                .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => categories.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase),
        };
    }

    private void ReloadActiveAccounts()
    {
        // The form account is remembered by Id and looked up again after the list is rebuilt.
        // FindAccountOption may re-add it as an archived entry.
        Guid? keep = FormAccount?.Id;
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        var valuation = new AccountValuationService(_session);
        IEnumerable<Account> active = _accounts.Where(a => !a.IsArchived);
        IOrderedEnumerable<Account> ordered = _session.Settings.AccountSort switch
        {
            AccountSortMode.Balance => active
                .OrderByDescending(a => valuation.ValueBaseOn(a, _session.Accounts.GetBalance(a.Id, false), today))
                .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            AccountSortMode.Alphabetical => active.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => active
                .OrderByDescending(a => _accountTxCounts.GetValueOrDefault(a.Id))
                .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
        };
        List<Account> list = ordered.ToList();

        // With this setting, the account the journal is filtered to is moved to the top of the
        // form's list.
        if (_session.Settings.FilterAccountFirst && FilterAccount?.Id is { } filterId)
        {
            Account? first = list.FirstOrDefault(a => a.Id == filterId);
            if (first is not null)
            {
                list.Remove(first);
                list.Insert(0, first);
            }
        }

        // Clearing also drops any archived entries added while editing.
        ActiveAccounts.Clear();
        foreach (Account account in list)
            ActiveAccounts.Add(new AccountOption(account, FormatAmount(_session.Accounts.GetBalance(account.Id, false), account), null));

        if (keep is { } id)
            FormAccount = FindAccountOption(id);
    }

    private Dictionary<Guid, int> CountTransactionsByAccount()
    {
        var counts = new Dictionary<Guid, int>();
        // The limit is set to int.MaxValue so every matching transaction is counted, not just a
        // page.
        foreach (Transaction tx in _session.Transactions.Query(new TransactionFilter { Limit = int.MaxValue }))
        {
            counts[tx.AccountId] = counts.GetValueOrDefault(tx.AccountId) + 1;
            if (tx.ToAccountId is { } toAccountId)
                counts[toAccountId] = counts.GetValueOrDefault(toAccountId) + 1;
        }
        return counts;
    }

    private Dictionary<Guid, (int Count, decimal Total)> CollectCategoryStats()
    {
        var stats = new Dictionary<Guid, (int Count, decimal Total)>();
        foreach (Transaction tx in _session.Transactions.Query(new TransactionFilter { Limit = int.MaxValue }))
        {
            // Only expense and income operations feed the category statistics.
            if (tx.Type is not (TransactionType.Expense or TransactionType.Income))
                continue;
            if (tx.Splits.Count == 0)
            {
                if (tx.CategoryId is { } categoryId)
                    Add(categoryId, tx.BaseAmount);
            }
            else
            {
                foreach (TransactionSplit split in tx.Splits)
                {
                    // The base amount is shared out by each split's part of the amount. For
                    // example, base 900, amount 100 and a split of 30 give 270. A zero amount
                    // gives a zero share instead of dividing by zero.
                    decimal share = tx.Amount == 0 ? 0 : tx.BaseAmount * split.Amount / tx.Amount;
                    Add(split.CategoryId, share);
                }
            }
        }
        return stats;

        // Each call adds one to the count, so an operation with two splits counts once for each
        // split's category.
        void Add(Guid categoryId, decimal amount)
        {
            (int Count, decimal Total) current = stats.GetValueOrDefault(categoryId);
            stats[categoryId] = (current.Count + 1, current.Total + amount);
        }
    }

    private void ApplyFilter()
    {
        var (from, to) = ResolveDateRange();
        var filter = new TransactionFilter
        {
            AccountId = FilterAccount?.Id,
            CategoryId = CategoryFilterId,
            Type = FilterType.Value,
            SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
            FromUtc = from,
            ToUtc = to,
            Limit = 300,
        };
        // Newest local days come first. Within a day, operations follow IntradayOrder ascending,
        // then the latest created first.
        List<Transaction> list = _session.Transactions.Query(filter)
            .OrderByDescending(t => t.DateUtc.ToLocalTime().Date)
            .ThenBy(t => t.IntradayOrder)
            .ThenByDescending(t => t.CreatedAtUtc)
            .ToList();

        Rows.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            string dateText = DateKey(list[i]);
            // Marks the last row of each day group when the next row has a different date. The
            // final row is never marked.
            bool isBoundary = i + 1 < list.Count && DateKey(list[i + 1]) != dateText;
            Rows.Add(BuildRow(list[i], dateText, isBoundary));
        }
        // Receives the same resolved bounds as the query, so the opening and closing rows match
        // the listed period.
        UpdateBalanceRows(from, to);
    }

    /// <summary>Сохраняет порядок операций внутри дня — сверху вниз, с шагом 10.</summary>
    public void ReorderDay(IReadOnlyList<Guid> orderedIdsTopToBottom)
    {
        if (orderedIdsTopToBottom is null || orderedIdsTopToBottom.Count == 0)
            return;
        // Orders are written in steps of 10. Ids A, B, C get 10, 20, 30, which leaves gaps between
        // them.
        var orders = new List<(Guid, int)>(orderedIdsTopToBottom.Count);
        for (int i = 0; i < orderedIdsTopToBottom.Count; i++)
            orders.Add((orderedIdsTopToBottom[i], (i + 1) * 10));
        _session.Transactions.SetIntradayOrder(orders);
        ApplyFilter();
    }

    /// <summary>Остатки на начало и конец периода — только при фильтре по одному счёту.</summary>
    private void UpdateBalanceRows(DateTime? fromUtc, DateTime? toUtc)
    {
        if (FilterAccount?.Id is not { } accountId || _accountsById.GetValueOrDefault(accountId) is not { } account)
        {
            ShowBalanceRows = false;
            return;
        }
        // With no lower bound, the opening figure is the account's own opening balance. Otherwise
        // it is the balance before the period starts.
        decimal opening = fromUtc is { } from
            ? _session.Accounts.GetBalanceBefore(accountId, from)
            : account.OpeningBalance;
        // With no upper bound, toUtc is null and is passed to GetBalanceBefore as is.
        decimal closing = _session.Accounts.GetBalanceBefore(accountId, toUtc);
        OpeningBalanceText = FormatAmount(opening, account);
        ClosingBalanceText = FormatAmount(closing, account);
        ShowBalanceRows = true;
    }

    private static string DateKey(Transaction t) =>
        t.DateUtc.ToLocalTime().ToString(DateFormat, CultureInfo.CurrentCulture);

    /// <summary>
    /// Builds one journal row: title, signed amount text and kind label by operation type, then a
    /// counterparty suffix and tag names.
    /// </summary>
    private TransactionRowViewModel BuildRow(Transaction tx, string dateText, bool isBoundary)
    {
        Account? account = _accountsById.GetValueOrDefault(tx.AccountId);
        string accountName = account?.DisplayName ?? "?";
        string title;
        string amountText;
        string kind;
        int transferSign = 0;

        switch (tx.Type)
        {
            case TransactionType.Transfer:
            {
                Account? to = tx.ToAccountId is { } toAccountId ? _accountsById.GetValueOrDefault(toAccountId) : null;
                title = accountName + " → " + (to?.DisplayName ?? "?");
                Guid? filterId = FilterAccount?.Id;
                // When the journal is filtered to the destination account, the row shows the
                // credited amount in that account's unit as incoming. When it is filtered to the
                // source, the row shows the debited amount as outgoing. Otherwise it shows the
                // source amount, plus the credited amount only when the denominations differ.
                if (filterId is not null && filterId == tx.ToAccountId && to is not null)
                {
                    amountText = "+" + FormatAmount(tx.ToAmount ?? tx.Amount, to);
                    transferSign = 1;
                }
                else if (filterId == tx.AccountId)
                {
                    amountText = "−" + FormatAmount(tx.Amount, account);
                    transferSign = -1;
                }
                else
                {
                    amountText = FormatAmount(tx.Amount, account);
                    if (to is not null && tx.ToAmount is { } toAmount
                        && (account is null || !SameDenomination(account, to)))
                        amountText += " → " + FormatAmount(toAmount, to);
                }
                kind = "Перевод";
                break;
            }
            case TransactionType.Income:
                title = accountName;
                amountText = "+" + FormatAmount(tx.Amount, account);
                kind = CategoryText(tx);
                break;
            case TransactionType.BalanceAdjustment:
                title = accountName;
                // A balance fix stores a signed difference. The sign is printed separately and the
                // absolute value is formatted, so a fix of -30 shows as minus 30.
                amountText = (tx.Amount >= 0 ? "+" : "−") + FormatAmount(Math.Abs(tx.Amount), account);
                kind = "Фиксация остатка";
                break;
            case TransactionType.DebtIn:
            case TransactionType.DebtOut:
                title = accountName + PartyNameFor(tx);
                amountText = (tx.Type == TransactionType.DebtIn ? "+" : "−") + FormatAmount(tx.Amount, account);
                kind = DebtKindName(tx);
                break;
            // Expense and any type not named above are shown as outgoing with their category text.
            default:
                title = accountName;
                amountText = "−" + FormatAmount(tx.Amount, account);
                kind = CategoryText(tx);
                break;
        }

        // The counterparty name is appended only when it is in the cached map.
        if (tx.CounterpartyId is { } counterpartyId
            && _counterpartyNamesById.TryGetValue(counterpartyId, out string? counterpartyName))
            title += " · " + counterpartyName;

        // Tags that resolve to no name are dropped from the row.
        List<string> tags = tx.TagIds
            .Select(TagName)
            .Where(name => !string.IsNullOrEmpty(name))
            .Select(name => name!)
            .ToList();

        return new TransactionRowViewModel(tx.Id, dateText, title, kind, amountText, tx.Comment, tx.Type, tx.IsPosted)
        {
            IsDateGroupBoundary = isBoundary,
            Tags = tags,
            TransferSign = transferSign,
        };
    }

    /// <summary>
    /// Reads the cache first, then the repository for tags added since the last reload.
    /// </summary>
    private string? TagName(Guid tagId) =>
        _tagNamesById.GetValueOrDefault(tagId) ?? _session.Tags.GetById(tagId)?.Name;

    private string CategoryText(Transaction tx)
    {
        // Split operations list every split's category joined by " + ", with "?" for unknown ones.
        if (tx.Splits.Count > 0)
            return string.Join(" + ", tx.Splits.Select(s => _categoriesById.GetValueOrDefault(s.CategoryId)?.Name ?? "?"));
        return tx.CategoryId is { } categoryId
            ? _categoriesById.GetValueOrDefault(categoryId)?.Name ?? "?"
            : "Без категории";
    }

    /// <summary>Находит счёт среди активных; архивный добавляет в список с пометкой.</summary>
    private AccountOption? FindAccountOption(Guid accountId)
    {
        AccountOption? option = ActiveAccounts.FirstOrDefault(a => a.Id == accountId);
        if (option is not null)
            return option;
        // Archived accounts are not in ActiveAccounts. When one is needed, for example by an
        // edited operation, an option labelled as archived is appended so the combo box can show
        // it.
        Account? account = _accounts.FirstOrDefault(a => a.Id == accountId);
        if (account is null)
            return null;
        var archived = new AccountOption(
            account,
            FormatAmount(_session.Accounts.GetBalance(account.Id, false), account),
            account.DisplayName + " (архив)");
        ActiveAccounts.Add(archived);
        return archived;
    }

    private void ResetForm()
    {
        _editing = null;
        // Walks backwards so removing an item does not shift the ones still to visit. Selections
        // that point at a removed archived option are cleared first.
        for (int i = ActiveAccounts.Count - 1; i >= 0; i--)
        {
            if (ActiveAccounts[i].Account.IsArchived)
            {
                if (ReferenceEquals(FormAccount, ActiveAccounts[i]))
                    FormAccount = null;
                if (ReferenceEquals(FormToAccount, ActiveAccounts[i]))
                    FormToAccount = null;
                ActiveAccounts.RemoveAt(i);
            }
        }
        // Setting the type to null runs OnFormTypeChanged. With _editing already cleared and no
        // loading in progress, that rebuilds categories and envelopes for an empty form.
        FormType = null;
        FormAmount = "";
        FormToAmount = "";
        FormTargetBalance = "";
        FormCounterparty = null;
        FormTags.Clear();
        FormTagInput = "";
        FormComment = null;
        FormCategory = null;
        FormEnvelope = FormEnvelopes.FirstOrDefault();
        FormIsPosted = true;
        FormDebtParty = null;
        FormDebt = null;
        _partyDebts.Clear();
        NewDebtPartyName = "";
        AskNewDebtParty = false;
        // The date of the last save is preferred, so a run of entries for one day keeps that day.
        FormDateText = _lastDateText ?? DateTime.Now.ToString(DateFormat, CultureInfo.CurrentCulture);
        Error = null;
        RaiseEditStateChanged();
        ClearCategoryInputRequested?.Invoke();
        FocusDateRequested?.Invoke();
    }

    private void RefreshAccountBalances()
    {
        // Updates balance text on the existing option objects, so selections are not disturbed.
        foreach (AccountOption option in ActiveAccounts)
            option.BalanceText = FormatAmount(_session.Accounts.GetBalance(option.Account.Id, false), option.Account);
    }

    private void RaiseEditStateChanged()
    {
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(SaveLabel));
        OnPropertyChanged(nameof(FormHeader));
        OnPropertyChanged(nameof(CanChangeType));
    }

    /// <summary>
    /// No conversion when the currency is the base currency. The rate is looked up for the
    /// operation's date, and the result is rounded to the base currency. If no rate is found, the
    /// amount is returned unchanged.
    /// </summary>
    private decimal ToBase(decimal amount, string currencyCode, DateTime dateUtc)
    {
        if (currencyCode == _session.BaseCurrencyCode)
            return amount;
        ExchangeRate? rate = _session.Rates.GetForConversion(currencyCode, DateOnly.FromDateTime(dateUtc));
        if (rate is not null)
            return MoneyMath.Round(amount * rate.RateToBase, _session.BaseCurrencyCode);
        return amount;
    }

    /// <summary>
    /// The decimal count comes from the currency's minor units, for example N2 for two minor
    /// digits, followed by the code.
    /// </summary>
    private static string FormatMoney(decimal amount, string currencyCode) =>
        amount.ToString("N" + CurrencyInfo.Get(currencyCode).MinorUnits, CultureInfo.CurrentCulture) + " " + currencyCode;

    /// <summary>
    /// An instrument account is shown with its quantity decimals and symbol or name. Otherwise the
    /// account currency is used, and with no account or currency the plain N2 format applies.
    /// </summary>
    private string FormatAmount(decimal amount, Account? account)
    {
        if (account?.InstrumentId is { } instrumentId && _instrumentsById.TryGetValue(instrumentId, out Instrument? instrument))
        {
            string unit = !string.IsNullOrWhiteSpace(instrument.Symbol) ? instrument.Symbol : instrument.Name;
            return amount.ToString("N" + instrument.QuantityDecimals, CultureInfo.CurrentCulture) + " " + unit;
        }
        string? currencyCode = account?.CurrencyCode;
        if (!string.IsNullOrEmpty(currencyCode))
            return FormatMoney(amount, currencyCode);
        return amount.ToString("N2", CultureInfo.CurrentCulture);
    }

    private int DecimalsOf(Account account)
    {
        if (account.InstrumentId is { } instrumentId && _instrumentsById.TryGetValue(instrumentId, out Instrument? instrument))
            return instrument.QuantityDecimals;
        return CurrencyInfo.Get(account.CurrencyCode).MinorUnits;
    }

    /// <summary>
    /// Rounds to the account's instrument quantity decimals, or to its currency's minor units.
    /// </summary>
    private decimal RoundFor(decimal amount, Account account) => MoneyMath.Round(amount, DecimalsOf(account));

    /// <summary>
    /// The instrument and the currency must both match. Two accounts in one currency but holding
    /// different instruments are different denominations.
    /// </summary>
    private static bool SameDenomination(Account a, Account b) =>
        a.InstrumentId == b.InstrumentId && a.CurrencyCode == b.CurrencyCode;

    /// <summary>
    /// A comma is treated as the decimal point and parsing uses the invariant culture. "12,5" and
    /// "12.5" both give 12.5.
    /// </summary>
    private static bool TryParseAmount(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number,
                         CultureInfo.InvariantCulture, out value);

    partial void OnFormTypeChanged(TypeOption? value)
    {
        OnPropertyChanged(nameof(IsTransfer));
        OnPropertyChanged(nameof(IsAdjustment));
        OnPropertyChanged(nameof(ShowAmount));
        OnPropertyChanged(nameof(ShowEnvelope));
        OnPropertyChanged(nameof(ShowNoTransitEnvelopesHint));
        OnPropertyChanged(nameof(ShowCategory));
        OnPropertyChanged(nameof(ShowCounterparty));
        OnPropertyChanged(nameof(ShowTags));
        OnPropertyChanged(nameof(FormBackground));
        OnPropertyChanged(nameof(DebtRole));
        OnPropertyChanged(nameof(IsDebtOperation));
        OnPropertyChanged(nameof(IsDebtRepayment));
        OnPropertyChanged(nameof(IsDebtMoneyOut));
        OnPropertyChanged(nameof(NoOpenDebts));
        // Debt lists are loaded only when the user switches to a debt kind. During Edit,
        // LoadFormForDebt loads them itself.
        if (!_loadingForm && IsDebtOperation)
        {
            ReloadDebtParties();
            RefreshPartyDebts();
        }
        SyncToAmount();
        // Always rebuilds categories, which also clears the selected category.
        ReloadFormCategories();
        if (!_loadingForm)
            RefreshEnvelopes();
    }

    partial void OnFormAccountChanged(AccountOption? value)
    {
        OnPropertyChanged(nameof(FormAmountUnit));
        SyncToAmount();
    }

    partial void OnFormAmountChanged(string value)
    {
        // Keeps a same-denomination to-amount in step, and refreshes the reserve shortfall hint,
        // which depends on the amount.
        SyncToAmount();
        OnPropertyChanged(nameof(EnvelopeHint));
        OnPropertyChanged(nameof(HasEnvelopeHint));
    }

    /// <summary>Выбор конверта подставляет его статью.</summary>
    partial void OnFormEnvelopeChanged(EnvelopeOption? value)
    {
        OnPropertyChanged(nameof(EnvelopeHint));
        OnPropertyChanged(nameof(HasEnvelopeHint));
        // Picking the placeholder or loading a saved operation does not touch the category.
        if (_loadingForm || value is null || value.Id == Guid.Empty)
            return;

        // Looks the envelope up among all envelopes, including inactive ones, and reads its
        // category.
        Guid? categoryId = _session.Envelopes.GetAll(true).FirstOrDefault(e => e.Id == value.Id)?.CategoryId;
        if (categoryId is { } id && FormCategories.FirstOrDefault(c => c.Id == id) is { } category)
        {
            FormCategory = category;
            return;
        }
        // When the envelope has no category, or its category is not offered for the current type,
        // the category is cleared and the view is told to clear its typed text.
        FormCategory = null;
        ClearCategoryInputRequested?.Invoke();
    }

    partial void OnFormToAccountChanged(AccountOption? value)
    {
        OnPropertyChanged(nameof(FormToAmountUnit));
        OnPropertyChanged(nameof(ShowEnvelope));
        OnPropertyChanged(nameof(ShowNoTransitEnvelopesHint));
        // The destination decides whether transit envelopes are listed, so the list is rebuilt
        // outside of form loading.
        if (!_loadingForm)
            RefreshEnvelopes();
        SyncToAmount();
    }

    partial void OnFormDebtPartyChanged(DebtPartyOption? value)
    {
        // A different party means a different set of debts. The selected debt is kept only if it
        // also belongs to the new party.
        RefreshPartyDebts();
        OnPropertyChanged(nameof(ShowEnvelope));
        OnPropertyChanged(nameof(NoOpenDebts));
    }

    partial void OnFormDebtChanged(DebtOption? value)
    {
        OnPropertyChanged(nameof(ShowEnvelope));
        OnPropertyChanged(nameof(DebtHint));
        OnPropertyChanged(nameof(HasDebtHint));
    }

    partial void OnNewDebtPartyNameChanged(string value)
    {
        OnPropertyChanged(nameof(NewDebtPartyQuestion));
    }

    partial void OnFilterAccountChanged(AccountFilterOption? value)
    {
        // Active accounts are re-sorted because the FilterAccountFirst setting puts the filtered
        // account at the top of the form list.
        ReloadActiveAccounts();
        ApplyFilter();
    }

    partial void OnFilterTypeChanged(TypeFilterOption value)
    {
        ApplyFilter();
    }

    partial void OnCategoryFilterIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(HasCategoryFilter));
        OnPropertyChanged(nameof(CategoryFilterLabel));
    }

    /// <summary>«Произвольный период…» открывает ввод дат, подставляя прежний период или текущий месяц.</summary>
    partial void OnDateFilterChanged(DateFilterOption? value)
    {
        // Choosing "Произвольный период…" only opens the date editor and does not query. The
        // journal stays as it was until ApplyCustomPeriod applies the dates.
        if (value?.Preset == DatePreset.Custom)
        {
            DateTime now = DateTime.Now;
            // The pickers are prefilled from the last applied period, or from the first of this
            // month to today. The stored end is an exclusive next midnight, so one day is taken
            // off to show the inclusive last day.
            CustomFrom = _customDateFilter?.FromUtc is { } from
                ? new DateTimeOffset(from.ToLocalTime().Date)
                : new DateTimeOffset(new DateTime(now.Year, now.Month, 1));
            CustomTo = _customDateFilter?.ToUtc is { } to
                ? new DateTimeOffset(to.ToLocalTime().AddDays(-1).Date)
                : new DateTimeOffset(now.Date);
            ShowCustomPeriod = true;
            return;
        }
        ShowCustomPeriod = false;
        ApplyFilter();
    }
}
