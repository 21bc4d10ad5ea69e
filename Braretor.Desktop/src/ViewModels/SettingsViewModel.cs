/*
 * Binds book settings and telemetry consent to the settings page. Reload copies the stored values
 * in while _loading is set, so the generated change handlers do not write them back. After that,
 * each property change is written straight to _session.Settings, the autopilot or the telemetry
 * service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Services;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Настройки книги, которые читает программа, и согласие на телеметрию. Каждое изменение
/// записывается сразу. Переключателя премиума здесь нет.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly BookSession _session;
    private readonly TelemetryService? _telemetry;
    /// <summary>
    /// The autopilot owns the MonthsBack value, which is read and written here separately from the
    /// book settings.
    /// </summary>
    private readonly BudgetAutopilot _autopilot;

    /// <summary>Пока Reload раскладывает сохранённые значения, обработчики ничего не пишут.</summary>
    private bool _loading;

    public override string PageTitle => "Настройки";
    public override string PageSubtitle => "настройки книги";

    public IReadOnlyList<CategorySortOption> CategorySortOptions { get; } =
    [
        new(CategorySortMode.Frequency, "По частоте"),
        new(CategorySortMode.Turnover, "По обороту"),
        new(CategorySortMode.Alphabetical, "По алфавиту"),
    ];

    public IReadOnlyList<AccountSortOption> AccountSortOptions { get; } =
    [
        new(AccountSortMode.OperationCount, "По числу операций"),
        new(AccountSortMode.Balance, "По остатку"),
        new(AccountSortMode.Alphabetical, "По алфавиту"),
    ];

    /// <summary>Автопилот берёт от 1 до 24 прошлых месяцев.</summary>
    public IReadOnlyList<int> AutopilotMonthOptions { get; } = Enumerable.Range(1, 24).ToList();

    [ObservableProperty] private CategorySortOption _categorySort;
    [ObservableProperty] private AccountSortOption _accountSort;
    [ObservableProperty] private bool _filterAccountFirst;
    [ObservableProperty] private bool _includeForeignInstruments;
    [ObservableProperty] private int _autopilotMonths;
    [ObservableProperty] private bool _telemetryAllowed;

    /// <summary>Без службы телеметрии (например, в тестах) блок согласия не показывается.</summary>
    public bool HasTelemetry => _telemetry is not null;

    public SettingsViewModel(BookSession session, TelemetryService? telemetry = null)
    {
        _session = session;
        _telemetry = telemetry;
        _autopilot = new BudgetAutopilot(session);
        // The backing fields are set directly so that no change handler runs before Reload, and
        // the two option properties start with a value.
        _categorySort = CategorySortOptions[0];
        _accountSort = AccountSortOptions[0];
        Reload();
    }

    public void Reload()
    {
        // _loading is on for every assignment below, so each handler returns without writing.
        _loading = true;
        var settings = _session.Settings;
        // Each stored mode is mapped to the option record whose Value matches it, so the combo box
        // shows that option.
        CategorySort = CategorySortOptions.First(o => o.Value == settings.CategorySort);
        AccountSort = AccountSortOptions.First(o => o.Value == settings.AccountSort);
        FilterAccountFirst = settings.FilterAccountFirst;
        IncludeForeignInstruments = settings.CapitalIncludeForeignInstruments;
        AutopilotMonths = _autopilot.MonthsBack;
        // With no telemetry service this is false.
        TelemetryAllowed = _telemetry?.IsAllowed == true;
        _loading = false;
    }

    // A ComboBox may write null back while its view is torn down; that is not a choice.
    partial void OnCategorySortChanged(CategorySortOption value)
    {
        // Only the option's enum Value is stored in the book settings.
        if (!_loading && value is not null) _session.Settings.CategorySort = value.Value;
    }

    partial void OnAccountSortChanged(AccountSortOption value)
    {
        if (!_loading && value is not null) _session.Settings.AccountSort = value.Value;
    }

    partial void OnFilterAccountFirstChanged(bool value)
    {
        if (!_loading) _session.Settings.FilterAccountFirst = value;
    }

    partial void OnIncludeForeignInstrumentsChanged(bool value)
    {
        if (!_loading) _session.Settings.CapitalIncludeForeignInstruments = value;
    }

    partial void OnAutopilotMonthsChanged(int value)
    {
        // Only 1 to 24 is accepted, matching AutopilotMonthOptions, so any other value such as 0
        // is ignored.
        if (!_loading && value is >= 1 and <= 24) _autopilot.MonthsBack = value;
    }

    partial void OnTelemetryAllowedChanged(bool value)
    {
        // Without a service the choice is not stored anywhere.
        if (_loading || _telemetry is null) return;
        if (value) _telemetry.Allow();
        else _telemetry.Decline();
    }
}
