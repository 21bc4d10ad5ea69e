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
    private readonly LoanCalculatorViewModel _loanCalculator = new();
    private readonly AssetsViewModel _assets;
    private readonly PortfolioViewModel _portfolio;
    private readonly DebtPartiesViewModel _debtParties;
    private readonly DebtsViewModel _debts;
    private readonly SectionHubViewModel _tools;
    private readonly SectionHubViewModel _directories;

    [ObservableProperty] private ViewModelBase _currentSection;

    /// <summary>История разделов для кнопок «назад/вперёд» в шапке.</summary>
    private readonly NavigationHistory<NavigationEntry> _navigation = new(
        (s, t) => s.SameTargetAs(t));

    private bool _restoring;

    /// <summary>Ключ «свёрнуто/развёрнуто» меню в настройках книги.</summary>
    private const string MenuSettingKey = "ui.menu_expanded";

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
    public double MenuWidth => IsMenuExpanded ? 210d : 56d;

    /// <summary>Подпись кнопки сворачивания меню.</summary>
    public string MenuToggleLabel => IsMenuExpanded ? "Свернуть меню" : "Развернуть меню";

    /// <summary>Кнопка переключения: «свернуть» при развёрнутом меню, «развернуть» при свёрнутом.</summary>
    public string MenuToggleIcon => IsMenuExpanded
        ? "M14.5,6 L8.5,12 L14.5,18"
        : "M4,7 H20 M4,12 H20 M4,17 H20";

    /// <summary>Сворачивает или разворачивает боковое меню; выбор запоминается для этой книги.</summary>
    [RelayCommand]
    private void ToggleMenu() => IsMenuExpanded = !IsMenuExpanded;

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
            // Reloaded before the filter is applied, so the day view is built on fresh data and
            // not on stale rows.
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
        _accounts.OpenJournalRequested += account =>
        {
            // Opening the journal from an account turns on that account's filter and then starts a
            // new operation for it. StartNewForAccount runs after the section switch.
            _transactions.ReloadAll();
            _transactions.SetAccountFilter(account);
            CurrentSection = _transactions;
            _transactions.StartNewForAccount(account);
        };

        // В конвертах ячейка конверта ведёт в отчёт с его движением за месяц,
        // а операции месяца — в журнал.
        _envelopes.OpenEnvelopeLedgerRequested += (envelopeId, year, month) =>
        {
            // The report tab is not reloaded before the envelope ledger is shown.
            // ShowEnvelopeLedger builds its own view for the given month.
            _reports.ShowEnvelopeLedger(envelopeId, year, month);
            CurrentSection = _reports;
        };
        _envelopes.OpenMonthOperationsRequested += (year, month, highlightTxId) =>
        {
            _transactions.ReloadAll();
            // Here the section is switched before ShowMonthOperations, unlike the other handlers.
            // This order keeps the history step on the journal itself and not on the month view.
            CurrentSection = _transactions;
            _transactions.ShowMonthOperations(year, month, highlightTxId);
        };

        // Разделы-хабы: плитки со ссылками на разделы и их короткой сводкой.
        _tools = new SectionHubViewModel("Инструменты", [
            new HubEntry("Базы данных", "Книги: список и файлы, создание и подключение, папка и расписание копий.",
                "M4,5 H9 A2,2 0 0 1 11,7 V19 A2,2 0 0 0 9,17 H4 Z M20,5 H15 A2,2 0 0 0 13,7 V19 A2,2 0 0 1 15,17 H20 Z",
                ShowDatabasesCommand, DatabasesStat),
            new HubEntry("Калькулятор", "Расчёт кредитов и вкладов: платежи, переплата, график.",
                "M6,3 H18 V21 H6 Z M8.5,6.5 H15.5 V9.5 H8.5 Z M9,13.5 H9.4 M12,13.5 H12.4 M15,13.5 H15.4 M9,17.5 H9.4 M12,17.5 H12.4 M15,17.5 H15.4",
                ShowLoanCalculatorCommand,
                () => new HubStat(Note: "расчёт не сохраняется в книге")),
            new HubEntry("Синхронизация", "Обмен книгой между компьютерами: экспорт и импорт зашифрованного файла.",
                "M4,12 A8,8 0 0 1 18,6.8 M18,3 V7 H14 M20,12 A8,8 0 0 1 6,17.2 M6,21 V17 H10",
                ShowSyncCommand, () => new HubStat(Note: $"книга «{databases.ActiveName}»")),
            new HubEntry("Бэкап", "Резервные копии книги и восстановление из них.",
                "M12,3 L20,6 V12 C20,17 16,20 12,21 C8,20 4,17 4,12 V6 Z M9,12 L11,14 L15,10",
                ShowBackupCommand, BackupStat),
            new HubEntry("Сервис БД", "Обслуживание книги: очистка операций за период и проверка сходимости конвертов.",
                "M12,3 C16.4,3 20,4.3 20,6 C20,7.7 16.4,9 12,9 C7.6,9 4,7.7 4,6 C4,4.3 7.6,3 12,3 Z M4,6 V18 C4,19.7 7.6,21 12,21 C16.4,21 20,19.7 20,18 V6 M4,12 C4,13.7 7.6,15 12,15 C16.4,15 20,13.7 20,12",
                ShowDbServiceCommand,
                () => HubStat.Count(_session.Transactions.Count(), "операций в книге")),
        ]);
        _directories = new SectionHubViewModel("Справочники", [
            new HubEntry("Статьи", "Статьи доходов и расходов (бывшие категории), два уровня.",
                "M4.5,7 H5.5 M4.5,12 H5.5 M4.5,17 H5.5 M9,7 H20 M9,12 H20 M9,17 H16",
                ShowCategoriesCommand, CategoriesStat),
            new HubEntry("Адресаты", "Отправители и получатели в операциях, два уровня; порядок — перетаскиванием.",
                "M12,11 A3.2,3.2 0 1 0 12.01,11 Z M5,20 C5,16 8,14 12,14 C16,14 19,16 19,20",
                ShowCounterpartiesCommand,
                () => HubStat.Count(_session.Counterparties.GetAll(false).Count, "")),
            new HubEntry("Теги", "Метки расходных операций: добавление, переименование, удаление.",
                "M4,4 H11 L20,13 L13,20 L4,11 Z M7.4,7.4 H7.41",
                ShowTagsCommand, () => HubStat.Count(_session.Tags.GetAll().Count, "")),
            new HubEntry("Курсы", "Курсы валют и котировки инструментов: история, ручной ввод и загрузка с ЦБ РФ.",
                "M4,16 L9,11 L13,15 L20,7 M15,7 H20 V12",
                ShowCurrenciesCommand, CommandForCurrencies),
            new HubEntry("Контрагенты", "Лица и организации, с которыми есть долговые отношения.",
                "M8,10 A2.6,2.6 0 1 0 8.01,10 Z M16,10 A2.6,2.6 0 1 0 16.01,10 Z M3,19 C3,16.2 5,14.6 8,14.6 C11,14.6 13,16.2 13,19 M14,14.8 C14.6,14.7 15.3,14.6 16,14.6 C19,14.6 21,16.2 21,19",
                ShowDebtPartiesCommand,
                () => HubStat.Count(_session.Debts.GetParties(false).Count, "")),
            new HubEntry("Долги", "Взятое и данное в долг: тело, покрытие и остаток по каждому обязательству.",
                "M6,3 H15 L18,6 V21 H6 Z M9,10 H15 M9,14 H15 M9,18 H12",
                ShowDebtsCommand, CommandForDebts),
        ]);
        _reports.KindChanged += OnReportKindChanged;

        // Sets the backing field directly, so the change handler does not run during construction.
        // The first history entry is added by hand on the next line, and the menu is not built yet
        // at this point.
        _currentSection = _envelopes.IsEnabled ? _envelopes : _dashboard;
        _navigation.Visit(EntryFor(_currentSection));
        // Any stored value other than "0", including a missing setting, leaves the menu expanded.
        // The field is written directly, so this value is not saved back to the book settings.
        _isMenuExpanded = session.Settings.Get(MenuSettingKey) != "0";
        // Must run after _currentSection is set, because BuildMenu ends with SyncMenuSelection,
        // which highlights the item that owns the current section.
        BuildMenu();
    }

    /// <summary>Сводка плитки «Статьи»: всего статей и сколько из них первого уровня.</summary>
    private HubStat CategoriesStat()
    {
        var all = _session.Categories.GetAll(null, false);
        var topLevel = all.Count(category => category.ParentId is null);
        // The extra note appears only when some categories sit under a parent. For example, 12
        // categories with 4 at the top level show "12, 4 первого уровня".
        return HubStat.Count(all.Count, topLevel == all.Count ? "" : $"{topLevel} первого уровня");
    }

    /// <summary>Сводка плитки «Курсы»: число валют и дата последнего курса.</summary>
    private HubStat CommandForCurrencies()
    {
        var count = _session.Rates.GetCurrencyCodes().Count;
        // The most recent rate sets the date on the tile. If there are currency codes but no
        // recent rate, the tile shows a general caption instead.
        var latest = _session.Rates.GetRecent(1).FirstOrDefault();
        return count is 0
            ? new HubStat(Note: "курсов ещё нет")
            : HubStat.Count(count, latest is null
                ? "валют и инструментов"
                : "последний курс от " + latest.Date.ToString("dd.MM.yyyy"));
    }

    private HubStat CommandForDebts()
    {
        // Only open debts count. If every debt is settled, the tile shows a neutral note and no
        // amount.
        var open = new DebtService(_session).GetStatuses(null, true)
            .Where(status => !status.IsSettled)
            .ToList();
        if (open.Count == 0)
            return new HubStat(Note: "всё закрыто", Tone: "Brush.Neutral");
        // The balance is money lent minus money borrowed, in the base currency. For example, 5000
        // lent and 8000 borrowed gives -3000, which shows in the negative tone.
        var balance = open.Where(status => status.Debt.Direction == DebtDirection.Lent).Sum(status => status.RemainingBase)
                      - open.Where(status => status.Debt.Direction == DebtDirection.Borrowed).Sum(status => status.RemainingBase);
        return new HubStat(
            Total: DebtFormat.Signed(balance, _session.BaseCurrencyCode),
            Note: $"{open.Count} открытых",
            Tone: balance >= 0 ? "Brush.Positive" : "Brush.Negative");
    }

    /// <summary>Сводка плитки «Базы данных»: число книг и открытая книга.</summary>
    private HubStat DatabasesStat()
    {
        var count = _databases.Databases.Count;
        // With exactly one book, the tile does not name the open book.
        return HubStat.Count(count, count == 1 ? "книга" : "книг, открыта «" + _databases.ActiveName + "»");
    }

    /// <summary>Сводка плитки «Бэкап»: дата последней копии, их число и напоминание о давней копии.</summary>
    private HubStat BackupStat()
    {
        var (latest, count) = _backup.BackupState();
        if (!latest.HasValue)
            return new HubStat("", "копий ещё не было", "", "книга без резервной копии", "Brush.Warning");
        var stamp = latest.Value.ToLocalTime();
        // The copy time is converted to local time before it is compared with DateTime.Now. The
        // reminder appears from 7 whole days on; for example, 9.6 days shows as 9.
        var overdue = DateTime.Now - stamp;
        return new HubStat(
            stamp.ToString("dd.MM.yyyy"),
            count == 1 ? "1 копия" : $"{count} копий",
            "",
            overdue.TotalDays >= 7 ? $"копии не было {(int)overdue.TotalDays} дней" : "",
            "Brush.Warning");
    }

    /// <summary>Раздел сопровождает соответствующий элемент меню навсегда.</summary>
    private void BuildMenu()
    {
        MenuItems =
        [
            new ShellMenuItem("Конверты", "M3,6 H21 V18 H3 Z M3,6 L12,13 L21,6",
                ShowEnvelopesCommand, [_envelopes]),
            new ShellMenuItem("Обзор", "M4,4 H10 V10 H4 Z M14,4 H20 V9 H14 Z M14,13 H20 V20 H14 Z M4,14 H10 V20 H4 Z",
                ShowDashboardCommand, [_dashboard]),
            new ShellMenuItem("Счета", "M3,7 H18 A2,2 0 0 1 20,9 V17 A2,2 0 0 1 18,19 H5 A2,2 0 0 1 3,17 Z M3,7 A2,2 0 0 1 5,5 H16 M15.5,13 H18",
                ShowAccountsCommand, [_accounts]),
            new ShellMenuItem("Операции", "M4,9 H17 M14,6 L17,9 L14,12 M20,15 H7 M10,12 L7,15 L10,18",
                ShowTransactionsCommand, [_transactions]),
            new ShellMenuItem("Разбор дня", "M4,6 H20 V20 H4 Z M4,10 H20 M8,3 V7 M16,3 V7 M9,15 L11,17 L15,13",
                ShowDayReviewCommand, [_dayReview]),
            new ShellMenuItem("Отчёты", "M3,20 H21 M6,20 V14 M11,20 V9 M16,20 V12 M20,20 V6",
                ShowReportsCommand, [_reports]),
            new ShellMenuItem("Цели", "M12,4 A8,8 0 1 0 12.01,4 Z M12,8.5 A3.5,3.5 0 1 0 12.01,8.5 Z M12,11.6 A0.4,0.4 0 1 0 12.01,11.6 Z",
                ShowGoalsCommand, [_goals]),
            new ShellMenuItem("Портфель", "M3,8 H21 V19 H3 Z M9,8 V5 H15 V8 M3,13 H21",
                ShowPortfolioCommand, [_portfolio]),
            new ShellMenuItem("Имущество", "M4,11 L12,4 L20,11 M6,10 V19 H18 V10",
                ShowAssetsCommand, [_assets]),
            new ShellMenuItem("Справочники", "M12,7 C10,5 7,5 4,6 V18 C7,17 10,17 12,19 C14,17 17,17 20,18 V6 C17,5 14,5 12,7 Z M12,7 V19",
                ShowDirectoriesCommand,
                [_directories, _categories, _counterparties, _tags, _currencies, _debtParties, _debts]) { StartsGroup = true },
            new ShellMenuItem("Инструменты", "M18,5 A4.2,4.2 0 0 0 12.6,10.4 L5,18 L7,20 L14.6,12.4 A4.2,4.2 0 0 0 20,7 L17.4,9.6 L15.4,7.6 Z",
                ShowToolsCommand, [_tools, _loanCalculator, _sync, _backup, _dbService, _databasesPage]),
            new ShellMenuItem("Настройки", "M12,8.8 A3.2,3.2 0 1 0 12.01,8.8 Z M12,3.5 V6.5 M12,17.5 V20.5 M3.5,12 H6.5 M17.5,12 H20.5 M6,6 L8.1,8.1 M15.9,15.9 L18,18 M18,6 L15.9,8.1 M8.1,15.9 L6,18",
                ShowSettingsCommand, [_settings]),
        ];
        SyncMenuSelection();
    }

    /// <summary>Выделяет пункт, содержащий раздел: сам пункт, внутренние вкладки и переходы.</summary>
    private void SyncMenuSelection()
    {
        foreach (var item in MenuItems)
            item.Sync(CurrentSection);
    }

    /// <summary>Смена вида отчёта — тоже шаг истории, если это не возврат по стрелке.</summary>
    private void OnReportKindChanged()
    {
        // SetKind in a restored history entry raises this event. Without this guard, stepping back
        // onto a report would record a new step and clear the forward history.
        if (_restoring) return;
        NavigateTo(_reports);
    }

    /// <summary>Кладёт раздел в историю. Стрелки уводят через <see cref="Go(NavigationEntry?)"/> и историю не трогают.</summary>
    private void NavigateTo(ViewModelBase section)
    {
        _navigation.Visit(EntryFor(section));
        RefreshHistoryCommands();
    }

    /// <summary>
    ///     Запись истории для раздела. Вкладка отчётов запоминается вместе с её видом,
    ///     чтобы стрелка вернула не только вкладку, но и вид отчёта.
    /// </summary>
    private NavigationEntry EntryFor(ViewModelBase section)
    {
        // Every section other than reports is identified only by its instance, so going back
        // reopens it in whatever state it is in now.
        if (section != _reports) return new NavigationEntry(section, null, null);

        // The kind is copied into a local so that Restore reapplies the kind from the moment of
        // the visit, not the kind the report shows later.
        var kind = _reports.CurrentKind;
        return new NavigationEntry(_reports, kind, () => _reports.SetKind(kind));
    }

    /// <summary>Есть ли куда вернуться и куда продолжить после возврата.</summary>
    public bool CanGoBack => _navigation.CanGoBack;

    public bool CanGoForward => _navigation.CanGoForward;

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
        if (entry is null) return;

        // While set, changing CurrentSection or the report kind does not add a history step, so
        // moving back or forward leaves the stack as it is. The flag is cleared only after Restore
        // runs, because SetKind raises KindChanged and would otherwise push a fresh step and cut
        // off the forward entries.
        _restoring = true;
        RefreshSection(entry.Section);
        CurrentSection = entry.Section;
        // Runs after CurrentSection is set, so a report kind is applied to the report tab that is
        // already on screen. For sections other than reports this is null and nothing happens.
        entry.Restore?.Invoke();
        _restoring = false;
        RefreshHistoryCommands();
    }

    private void RefreshHistoryCommands()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
        GoBackCommand.NotifyCanExecuteChanged();
        GoForwardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Открывает раздел, перечитав его данные; шаг попадает в историю при смене раздела.</summary>
    private void OpenSection(ViewModelBase section)
    {
        RefreshSection(section);
        CurrentSection = section;
    }

    // Перечитывает данные раздела перед показом.
    private void RefreshSection(ViewModelBase? section)
    {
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
            // The day review only refreshes its balances here.
            case DayReviewViewModel day:
                day.RefreshBalances();
                break;
        }
    }

    /// <summary>Обновляет ширину и кнопку меню и сохраняет выбор для этой книги.</summary>
    partial void OnIsMenuExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(MenuWidth));
        OnPropertyChanged(nameof(MenuToggleLabel));
        OnPropertyChanged(nameof(MenuToggleIcon));
        // Saved on every change, including each toggle. The reader in the constructor treats only
        // "0" as collapsed.
        _session.Settings.Set(MenuSettingKey, value ? "1" : "0");
    }

    /// <summary>Подсвечивает пункт меню и записывает шаг в историю, если это не возврат по стрелке.</summary>
    partial void OnCurrentSectionChanged(ViewModelBase value)
    {
        SyncMenuSelection();
        // SyncMenuSelection runs before the guard, so the menu highlight follows the section
        // during back and forward navigation too. Only the history step is skipped.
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
        // The hub tiles call their summary functions again, so the counts and dates are read at
        // the moment the hub opens.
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
        _debtParties.Reload();
        OpenSection(_debtParties);
    }

    [RelayCommand]
    private void ShowDebts()
    {
        _debts.Reload();
        OpenSection(_debts);
    }
}
