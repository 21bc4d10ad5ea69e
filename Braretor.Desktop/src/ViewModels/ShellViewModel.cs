/*
 * Hosts the main window's sections, keeps the side menu and the back/forward history in step with
 * the section on screen, and links sections so that one section can open another. Each section is
 * built once in the constructor and shares the same book session. Sections open through the Show
 * commands, hub tiles and cross-section events, which reload a section's data and then assign
 * CurrentSection. The generated change handler for CurrentSection then highlights the menu and
 * records a history step. Back/forward replays a stored entry with _restoring raised, so replaying
 * never adds new history. The menu's expanded state is read from and written to the book's
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Services;

namespace Braretor.Desktop.ViewModels;

/// <summary>Корневая модель окна: навигация по разделам и глобальные команды.</summary>
public partial class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// Book session passed to every section and read directly by the hub tile summaries.
    /// </summary>
    private readonly BookSession _session;
    private readonly DashboardViewModel _dashboard;
    private readonly EnvelopesViewModel _envelopes;
    private readonly DayReviewViewModel _dayReview;
    private readonly AccountsViewModel _accounts;
    private readonly TransactionsViewModel _transactions;
    private readonly ReportsViewModel _reports;
    private readonly BackupViewModel _backup;
    private readonly SyncViewModel _sync;
    private readonly CategoriesViewModel _categories;
    private readonly CounterpartiesViewModel _counterparties;
    private readonly TagsViewModel _tags;
    private readonly CurrenciesViewModel _currencies;
    private readonly SettingsViewModel _settings;
    private readonly DbServiceViewModel _dbService;
    private readonly DatabasesViewModel _databasesPage;
    private readonly DatabaseManager _databases;
    private readonly GoalsViewModel _goals;
    /// <summary>
    /// Built without the session, unlike the other sections; RefreshSection has no case for it, so
    /// it is shown as it stands.
    /// </summary>
    private readonly LoanCalculatorViewModel _loanCalculator = new();
    private readonly AssetsViewModel _assets;
    private readonly PortfolioViewModel _portfolio;
    private readonly DebtPartiesViewModel _debtParties;
    private readonly DebtsViewModel _debts;
    /// <summary>
    /// The two hub pages. They are created after the cross-section handlers because their tiles
    /// point to this class's generated Show commands.
    /// </summary>
    private readonly SectionHubViewModel _tools;
    private readonly SectionHubViewModel _directories;

    /// <summary>
    /// Assigning the generated property runs OnCurrentSectionChanged only when the value actually
    /// changes. Reopening the section already on screen neither records history nor re-highlights
    /// the menu.
    /// </summary>
    [ObservableProperty] private ViewModelBase _currentSection;

    /// <summary>История разделов для кнопок «назад/вперёд» в шапке.</summary>
    private readonly NavigationHistory<NavigationEntry> _navigation = new(
        (s, t) => s.SameTargetAs(t));

    /// <summary>
    /// Raised only inside Go while a history entry is replayed. While it is set, section changes
    /// and report-kind changes do not record history steps.
    /// </summary>
    private bool _restoring;

    /// <summary>Ключ «свёрнуто/развёрнуто» меню в настройках книги.</summary>
    private const string MenuSettingKey = "ui.menu_expanded";

    /// <summary>
    /// Filled once by BuildMenu from the constructor. The private setter raises no change
    /// notification, so it must be set before the view binds.
    /// </summary>
    private IReadOnlyList<ShellMenuItem> _menuItems = [];

    /// <summary>Развёрнуто ли боковое меню.</summary>
    [ObservableProperty] private bool _isMenuExpanded = true;

    [ObservableProperty] private bool _isHeaderCompact;

    /// <summary>Пункты бокового меню.</summary>
    public IReadOnlyList<ShellMenuItem> MenuItems
    {
        get => _menuItems;
        private set => _menuItems = value;
    }

    /// <summary>Ширина боковой панели: узкая при свёрнутом меню, широкая при развёрнутом.</summary>
    public double MenuWidth => IsMenuExpanded ? ShellMenuWidths.Expanded : ShellMenuWidths.Collapsed;

    /// <summary>Подпись кнопки сворачивания меню.</summary>
    public string MenuToggleLabel => IsMenuExpanded ? "Свернуть меню" : "Развернуть меню";

    /// <summary>Кнопка переключения: «свернуть» при развёрнутом меню, «развернуть» при свёрнутом.</summary>
    public string MenuToggleIcon => IsMenuExpanded
        ? ShellIcons.Collapse
        : ShellIcons.Expand;

    /// <summary>Сворачивает или разворачивает боковое меню; выбор запоминается для этой книги.</summary>
    [RelayCommand]
    private void ToggleMenu() => IsMenuExpanded = !IsMenuExpanded;

    /// <summary>
    /// Telemetry is optional and is passed only to the settings section.
    /// </summary>
    public ShellViewModel(BookSession session, DatabaseManager databases, TelemetryService? telemetry = null)
    {
        _session = session;
        _dashboard = new DashboardViewModel(session);
        _accounts = new AccountsViewModel(session);
        _transactions = new TransactionsViewModel(session);
        _reports = new ReportsViewModel(session);
        _backup = new BackupViewModel(session, databases);
        _sync = new SyncViewModel(session, databases);
        _categories = new CategoriesViewModel(session);
        _counterparties = new CounterpartiesViewModel(session);
        _tags = new TagsViewModel(session);
        _currencies = new CurrenciesViewModel(session);
        _settings = new SettingsViewModel(session, telemetry);
        _dbService = new DbServiceViewModel(session);
        _databases = databases;
        _databasesPage = new DatabasesViewModel(session, databases);
        _goals = new GoalsViewModel(session);
        _envelopes = new EnvelopesViewModel(session);
        _assets = new AssetsViewModel(session);
        _portfolio = new PortfolioViewModel(session);
        _debtParties = new DebtPartiesViewModel(session);
        _debts = new DebtsViewModel(session);
        _dayReview = new DayReviewViewModel(session);

        // Переходы из разбора дня: счёт за день → журнал его операций; конверты → раздел конвертов.
        _dayReview.OpenJournalRequested += (account, day) =>
        {
            // Reloaded here directly because assigning CurrentSection does not go through
            // RefreshSection.
            _transactions.ReloadAll();
            _transactions.ShowAccountDay(account, day);
            CurrentSection = _transactions;
        };
        _dayReview.OpenEnvelopesRequested += () =>
        {
            _envelopes.Reload();
            CurrentSection = _envelopes;
        };

        // Обзор: строка категории → её расходы, счёт → его операции за месяц; счёт в «Счетах» → журнал.
        _dashboard.OpenCategoryExpensesRequested += category =>
        {
            _transactions.ReloadAll();
            _transactions.ShowCategoryExpenses(category);
            CurrentSection = _transactions;
        };
        _dashboard.OpenAccountJournalRequested += account =>
        {
            _transactions.ReloadAll();
            _transactions.ShowAccountMonth(account);
            CurrentSection = _transactions;
        };
        // The account filter is applied before the switch. Starting a new operation for the
        // account happens only after the journal has become the current section.
        _accounts.OpenJournalRequested += account =>
        {
            _transactions.ReloadAll();
            _transactions.SetAccountFilter(account);
            CurrentSection = _transactions;
            _transactions.StartNewForAccount(account);
        };

        // В конвертах ячейка конверта ведёт в отчёт с его движением за месяц,
        // а операции месяца — в журнал.
        _envelopes.OpenEnvelopeLedgerRequested += (envelopeId, year, month) =>
        {
            _reports.ShowEnvelopeLedger(envelopeId, year, month);
            CurrentSection = _reports;
        };
        // Here the section is switched first and only then told which month to show and which
        // operation to highlight.
        _envelopes.OpenMonthOperationsRequested += (year, month, highlightTxId) =>
        {
            _transactions.ReloadAll();
            CurrentSection = _transactions;
            _transactions.ShowMonthOperations(year, month, highlightTxId);
        };

        // Разделы-хабы: плитки со ссылками на разделы и их короткой сводкой.
        _tools = new SectionHubViewModel("Инструменты", [
            new HubEntry("Базы данных", "Книги: список и файлы, создание и подключение, папка и расписание копий.",
                ShellIcons.Books,
                ShowDatabasesCommand, DatabasesStat),
            new HubEntry("Калькулятор", "Расчёт кредитов и вкладов: платежи, переплата, график.",
                ShellIcons.Calculator,
                ShowLoanCalculatorCommand,
                () => new HubStat(Note: "расчёт не сохраняется в книге")),
            new HubEntry("Синхронизация", "Обмен книгой между компьютерами: экспорт и импорт зашифрованного файла.",
                ShellIcons.Sync,
                ShowSyncCommand, () => new HubStat(Note: $"книга «{databases.ActiveName}»")),
            new HubEntry("Бэкап", "Резервные копии книги и восстановление из них.",
                ShellIcons.Shield,
                ShowBackupCommand, BackupStat),
            new HubEntry("Сервис БД", "Обслуживание книги: очистка операций за период и проверка сходимости конвертов.",
                ShellIcons.Database,
                ShowDbServiceCommand,
                () => HubStat.Count(_session.Transactions.Count(), "операций в книге")),
        ]);
        _directories = new SectionHubViewModel("Справочники", [
            new HubEntry("Статьи", "Статьи доходов и расходов (бывшие категории), два уровня.",
                ShellIcons.List,
                ShowCategoriesCommand, CategoriesStat),
            new HubEntry("Адресаты", "Отправители и получатели в операциях, два уровня; порядок — перетаскиванием.",
                ShellIcons.Person,
                ShowCounterpartiesCommand,
                () => HubStat.Count(_session.Counterparties.GetAll(false).Count, "")),
            new HubEntry("Теги", "Метки расходных операций: добавление, переименование, удаление.",
                ShellIcons.Tag,
                ShowTagsCommand, () => HubStat.Count(_session.Tags.GetAll().Count, "")),
            new HubEntry("Курсы", "Курсы валют и котировки инструментов: история, ручной ввод и загрузка с ЦБ РФ.",
                ShellIcons.Rate,
                ShowCurrenciesCommand, CurrenciesStat),
            new HubEntry("Контрагенты", "Лица и организации, с которыми есть долговые отношения.",
                ShellIcons.Parties,
                ShowDebtPartiesCommand,
                () => HubStat.Count(_session.Debts.GetParties(false).Count, "")),
            new HubEntry("Долги", "Взятое и данное в долг: тело, покрытие и остаток по каждому обязательству.",
                ShellIcons.Note,
                ShowDebtsCommand, DebtsStat),
        ]);
        // A change of report kind counts as a navigation step too. See OnReportKindChanged.
        _reports.KindChanged += OnReportKindChanged;

        // Sets the backing field directly, which skips OnCurrentSectionChanged. The first history
        // entry is therefore added explicitly on the next line. The start section is envelopes
        // when that section is enabled, otherwise the dashboard.
        _currentSection = _envelopes.IsEnabled ? _envelopes : _dashboard;
        _navigation.Visit(EntryFor(_currentSection));
        // Any stored value other than "0" means expanded. Setting the field directly also avoids
        // writing the value straight back through OnIsMenuExpandedChanged.
        _isMenuExpanded = session.Settings.Get(MenuSettingKey) != "0";
        BuildMenu();
    }

    /// <summary>Сводка плитки «Статьи»: всего статей и сколько из них первого уровня.</summary>
    private HubStat CategoriesStat()
    {
        var all = _session.Categories.GetAll(null, false);
        var topLevel = all.Count(category => category.ParentId is null);
        // With 10 categories of which 4 have no parent, the note reads "4 первого уровня". When
        // every category is top level, the note is empty.
        return HubStat.Count(all.Count, topLevel == all.Count ? "" : $"{topLevel} первого уровня");
    }

    /// <summary>Сводка плитки «Курсы»: число валют и дата последнего курса.</summary>
    private HubStat CurrenciesStat()
    {
        var count = _session.Rates.GetCurrencyCodes().Count;
        var latest = _session.Rates.GetRecent(1).FirstOrDefault();
        // No currency codes gives a plain "no rates yet" note. With codes but no recent rate, the
        // count keeps its generic label. Otherwise the label carries the date of the newest rate.
        return count is 0
            ? new HubStat(Note: "курсов ещё нет")
            : HubStat.Count(count, latest is null
                ? "валют и инструментов"
                : "последний курс от " + latest.Date.ToString("dd.MM.yyyy"));
    }

    private HubStat DebtsStat()
    {
        // Only unsettled debts count. Their remaining amounts in base currency are netted as lent
        // minus borrowed.
        var open = new DebtService(_session).GetStatuses(null, true)
            .Where(status => !status.IsSettled)
            .ToList();
        if (open.Count == 0)
            return new HubStat(Note: "всё закрыто", Tone: Palette.Neutral);
        // Example: 5000 lent and 2000 borrowed still open give +3000 with the positive tone. A net
        // of exactly zero also takes the positive tone, because the check is >= 0.
        var balance = open.Where(status => status.Debt.Direction == DebtDirection.Lent).Sum(status => status.RemainingBase)
                      - open.Where(status => status.Debt.Direction == DebtDirection.Borrowed).Sum(status => status.RemainingBase);
        return new HubStat(
            Total: DebtFormat.Signed(balance, _session.BaseCurrencyCode),
            Note: $"{open.Count} открытых",
            Tone: balance >= 0 ? Palette.Positive : Palette.Negative);
    }

    /// <summary>Сводка плитки «Базы данных»: число книг и открытая книга.</summary>
    private HubStat DatabasesStat()
    {
        var count = _databases.Databases.Count;
        // With exactly one book the label is just "книга". Any other count, including zero, adds
        // the name of the active book.
        return HubStat.Count(count, count == 1 ? "книга" : "книг, открыта «" + _databases.ActiveName + "»");
    }

    /// <summary>Сводка плитки «Бэкап»: дата последней копии, их число и напоминание о давней копии.</summary>
    private HubStat BackupStat()
    {
        // The latest timestamp is converted to local time before it is shown and before its age is
        // measured.
        var (latest, count) = _backup.BackupState();
        if (!latest.HasValue)
            return new HubStat("", "копий ещё не было", "", "книга без резервной копии", Palette.Warning);
        var stamp = latest.Value.ToLocalTime();
        // The age is truncated to whole days for the reminder. For example, 9.6 days since the
        // last copy gives "копии не было 9 дней". Under 7 days, no reminder text is shown.
        var overdue = DateTime.Now - stamp;
        return new HubStat(
            stamp.ToString("dd.MM.yyyy"),
            count == 1 ? "1 копия" : $"{count} копий",
            "",
            overdue.TotalDays >= 7 ? $"копии не было {(int)overdue.TotalDays} дней" : "",
            Palette.Warning);
    }

    /// <summary>Раздел сопровождает соответствующий элемент меню навсегда.</summary>
    private void BuildMenu()
    {
        // Each item's command opens the first section in its list. The remaining sections are
        // reached from inside it, and listing them keeps the item highlighted while they are on
        // screen.
        MenuItems =
        [
            new ShellMenuItem("Конверты", ShellIcons.Envelope,
                ShowEnvelopesCommand, [_envelopes]),
            new ShellMenuItem("Обзор", ShellIcons.Dashboard,
                ShowDashboardCommand, [_dashboard]),
            new ShellMenuItem("Счета", ShellIcons.Wallet,
                ShowAccountsCommand, [_accounts]),
            new ShellMenuItem("Операции", ShellIcons.Exchange,
                ShowTransactionsCommand, [_transactions]),
            new ShellMenuItem("Разбор дня", ShellIcons.DayReview,
                ShowDayReviewCommand, [_dayReview]),
            new ShellMenuItem("Отчёты", ShellIcons.Chart,
                ShowReportsCommand, [_reports]),
            new ShellMenuItem("Цели", ShellIcons.Target,
                ShowGoalsCommand, [_goals]),
            new ShellMenuItem("Портфель", ShellIcons.Briefcase,
                ShowPortfolioCommand, [_portfolio]),
            new ShellMenuItem("Имущество", ShellIcons.Home,
                ShowAssetsCommand, [_assets]),
            new ShellMenuItem("Справочники", ShellIcons.Book,
                ShowDirectoriesCommand,
                [_directories, _categories, _counterparties, _tags, _currencies, _debtParties, _debts]) { StartsGroup = true },
            new ShellMenuItem("Инструменты", ShellIcons.Wrench,
                ShowToolsCommand, [_tools, _loanCalculator, _sync, _backup, _dbService, _databasesPage]),
            new ShellMenuItem("Настройки", ShellIcons.Gear,
                ShowSettingsCommand, [_settings]),
        ];
        // Needed once the items exist, because the start section was set before the menu was
        // built.
        SyncMenuSelection();
    }

    /// <summary>Выделяет пункт, содержащий раздел: сам пункт, внутренние вкладки и переходы.</summary>
    private void SyncMenuSelection()
    {
        // Every item is told the current section and decides its own highlight from its section
        // list.
        foreach (var item in MenuItems)
            item.Sync(CurrentSection);
    }

    /// <summary>Смена вида отчёта — тоже шаг истории, если это не возврат по стрелке.</summary>
    private void OnReportKindChanged()
    {
        // During a replay, SetKind from a history entry fires this event; returning early keeps
        // the replay from being recorded as a new step.
        if (_restoring) return;
        // Records the reports section again with its new kind. While reports is already current,
        // assigning CurrentSection would not fire a change, so this is the only way the kind
        // switch reaches history.
        NavigateTo(_reports);
    }

    /// <summary>Кладёт раздел в историю. Стрелки уводят через <see cref="Go(NavigationEntry?)"/> и историю не трогают.</summary>
    private void NavigateTo(ViewModelBase section)
    {
        // The comparer given to the history at construction decides which entries count as the
        // same target.
        _navigation.Visit(EntryFor(section));
        RefreshHistoryCommands();
    }

    /// <summary>
    ///     Запись истории для раздела. Вкладка отчётов запоминается вместе с её видом,
    ///     чтобы стрелка вернула не только вкладку, но и вид отчёта.
    /// </summary>
    private NavigationEntry EntryFor(ViewModelBase section)
    {
        // Only the reports section carries extra state. For every other section, the kind and
        // restore action are null.
        if (section != _reports) return new NavigationEntry(section, null, null);

        // Copied into a local variable so the restore closure keeps the kind as it was when the
        // entry was made, not whatever kind is current when the arrow is pressed.
        var kind = _reports.CurrentKind;
        return new NavigationEntry(_reports, kind, () => _reports.SetKind(kind));
    }

    /// <summary>Есть ли куда вернуться и куда продолжить после возврата.</summary>
    public bool CanGoBack => _navigation.CanGoBack;

    public bool CanGoForward => _navigation.CanGoForward;

    /// <summary>
    /// Enabled state comes from CanGoBack. RefreshHistoryCommands must run after each history
    /// change for the buttons to update.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack() => Go(_navigation.Back());

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void GoForward() => Go(_navigation.Forward());

    /// <summary>
    ///     Открывает раздел из стрелки, не записывая шаг в историю, и возвращает
    ///     раздел в прежнее состояние.
    /// </summary>
    private void Go(NavigationEntry? entry)
    {
        // A null entry means there was nothing to move to, and nothing changes.
        if (entry is null) return;

        // The flag is set before the section changes, so OnCurrentSectionChanged and
        // OnReportKindChanged see a replay and skip recording.
        _restoring = true;
        // Data is reloaded before the section is shown, the same order OpenSection uses.
        RefreshSection(entry.Section);
        CurrentSection = entry.Section;
        // Runs after the switch, so for reports the stored kind is applied to the section that is
        // now on screen.
        entry.Restore?.Invoke();
        _restoring = false;
        // Back and Forward move the history position, so both arrows' enabled state must be
        // re-evaluated.
        RefreshHistoryCommands();
    }

    private void RefreshHistoryCommands()
    {
        // Notifies the bound properties and the commands separately, because the commands read the
        // CanExecute state through their own notification.
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
        GoBackCommand.NotifyCanExecuteChanged();
        GoForwardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Открывает раздел, перечитав его данные; шаг попадает в историю при смене раздела.</summary>
    private void OpenSection(ViewModelBase section)
    {
        // Reloaded before assignment, so the section is current before the view shows it. If the
        // section is already current, the data is still reloaded, but no history step is added.
        RefreshSection(section);
        CurrentSection = section;
    }

    // Перечитывает данные раздела перед показом.
    private void RefreshSection(ViewModelBase? section)
    {
        // Dispatches on the runtime type. Sections without a case, and a null section, are shown
        // without reloading here. The hubs, debt parties and debts are reloaded in their own Show
        // commands instead.
        switch (section)
        {
            case DashboardViewModel dash:
                dash.Reload();
                break;
            case EnvelopesViewModel env:
                env.Reload();
                break;
            case AccountsViewModel acc:
                acc.Reload();
                break;
            case TransactionsViewModel trans:
                trans.ReloadAll();
                break;
            case ReportsViewModel reports:
                reports.Reload();
                break;
            case BackupViewModel backup:
                backup.Reload();
                break;
            case SyncViewModel sync:
                sync.Refresh();
                break;
            case CurrenciesViewModel currencies:
                currencies.Reload();
                break;
            case CategoriesViewModel cats:
                cats.Reload();
                break;
            case CounterpartiesViewModel cps:
                cps.Reload();
                break;
            case TagsViewModel tags:
                tags.Reload();
                break;
            case SettingsViewModel settings:
                settings.Reload();
                break;
            case DbServiceViewModel dbs:
                dbs.Reload();
                break;
            case DatabasesViewModel databasesPage:
                databasesPage.Reload();
                break;
            case GoalsViewModel goals:
                goals.Reload();
                break;
            case AssetsViewModel assets:
                assets.Reload();
                break;
            case PortfolioViewModel portfolio:
                portfolio.Reload();
                break;
            // The day review only refreshes its balances rather than doing a full reload.
            case DayReviewViewModel day:
                day.RefreshBalances();
                break;
        }
    }

    /// <summary>Обновляет ширину и кнопку меню и сохраняет выбор для этой книги.</summary>
    partial void OnIsMenuExpandedChanged(bool value)
    {
        // MenuWidth, MenuToggleLabel and MenuToggleIcon are computed from IsMenuExpanded and have
        // no change notification of their own, so each is raised here.
        OnPropertyChanged(nameof(MenuWidth));
        OnPropertyChanged(nameof(MenuToggleLabel));
        OnPropertyChanged(nameof(MenuToggleIcon));
        // Stored as "1" or "0". On load, only "0" is read back as collapsed.
        _session.Settings.Set(MenuSettingKey, value ? "1" : "0");
    }

    /// <summary>Подсвечивает пункт меню и записывает шаг в историю, если это не возврат по стрелке.</summary>
    partial void OnCurrentSectionChanged(ViewModelBase value)
    {
        // The menu highlight follows the section even during a replay. Only the history step is
        // skipped.
        SyncMenuSelection();
        if (_restoring) return;
        NavigateTo(value);
    }

    [RelayCommand]
    private void ShowDashboard() => OpenSection(_dashboard);

    [RelayCommand]
    private void ShowEnvelopes() => OpenSection(_envelopes);

    [RelayCommand]
    private void ShowAccounts() => OpenSection(_accounts);

    [RelayCommand]
    private void ShowTransactions() => OpenSection(_transactions);

    [RelayCommand]
    private void ShowDayReview() => OpenSection(_dayReview);

    [RelayCommand]
    private void ShowReports() => OpenSection(_reports);

    [RelayCommand]
    private void ShowBackup() => OpenSection(_backup);

    [RelayCommand]
    private void ShowSync() => OpenSection(_sync);

    [RelayCommand]
    private void ShowCategories() => OpenSection(_categories);

    [RelayCommand]
    private void ShowCounterparties() => OpenSection(_counterparties);

    [RelayCommand]
    private void ShowTags() => OpenSection(_tags);

    [RelayCommand]
    private void ShowCurrencies() => OpenSection(_currencies);

    [RelayCommand]
    private void ShowTools()
    {
        // Hub tiles are recomputed before opening, because RefreshSection has no case for hub
        // pages.
        _tools.Refresh();
        OpenSection(_tools);
    }

    [RelayCommand]
    private void ShowDirectories()
    {
        _directories.Refresh();
        OpenSection(_directories);
    }

    [RelayCommand]
    private void ShowSettings() => OpenSection(_settings);

    [RelayCommand]
    private void ShowDbService() => OpenSection(_dbService);

    [RelayCommand]
    private void ShowDatabases() => OpenSection(_databasesPage);

    [RelayCommand]
    private void ShowGoals() => OpenSection(_goals);

    [RelayCommand]
    private void ShowLoanCalculator() => OpenSection(_loanCalculator);

    [RelayCommand]
    private void ShowAssets() => OpenSection(_assets);

    [RelayCommand]
    private void ShowPortfolio() => OpenSection(_portfolio);

    [RelayCommand]
    private void ShowDebtParties()
    {
        // Reloaded here because RefreshSection has no case for this section.
        _debtParties.Reload();
        OpenSection(_debtParties);
    }

    [RelayCommand]
    private void ShowDebts()
    {
        // As with debt parties, the reload happens here because RefreshSection does not handle
        // debts.
        _debts.Reload();
        OpenSection(_debts);
    }
}
