/*
 * Backs the rates page. It lists every currency other than the base currency, taken from accounts
 * and instruments, followed by the active instruments, and shows the dated history of the selected
 * row for the chosen period. Manual rates are added, edited and deleted through the session's
 * stores. Any change to a currency rate (not an instrument price) recalculates the stored
 * base-amount snapshots. Each change ends with CancelEdit and Reload, which rebuilds the list,
 * keeps the selection, refreshes the history and may start a single background fetch from the
 * central bank.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Валютные курсы: по какой ставке пересчитываются счета и операции в других
/// валютах в учётную. Список объединяет валюты счетов и инструментов и сами
/// инструменты; курс редактируется вручную, и его можно подтянуть с ЦБ РФ.
/// </summary>
public partial class CurrenciesViewModel : ViewModelBase
{
    /// <summary>
    /// One static client is shared by every instance of this view model. When the 20-second timeout
    /// is hit, the exception is caught in FetchCbr and shown in Status.
    /// </summary>
    private static readonly HttpClient CbrHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly BookSession _session;
    private readonly CbrRateProvider _cbrProvider = new(CbrHttp);
    /// <summary>
    /// Both collections are cleared and refilled in place rather than replaced, so the view stays
    /// bound to the same instances.
    /// </summary>
    private readonly ObservableCollection<RateTargetRow> _targets = [];
    private readonly ObservableCollection<RateHistoryRow> _history = [];
    /// <summary>
    /// The constructor looks up ThisYear in this list with First, so removing that entry would make
    /// construction throw.
    /// </summary>
    private readonly IReadOnlyList<CurrencyRatePeriodOption> _periodOptions =
    [
        new(CurrencyRatePeriod.ThisMonth, "Текущий месяц"),
        new(CurrencyRatePeriod.LastMonth, "Прошлый месяц"),
        new(CurrencyRatePeriod.ThisYear, "Текущий год"),
        new(CurrencyRatePeriod.AllTime, "Всё время"),
    ];

    /// <summary>Период истории курсов по выбранной валюте или инструменту.</summary>
    [ObservableProperty] private CurrencyRatePeriodOption _period;

    /// <summary>
    /// Any assignment of a different row runs OnSelectedTargetChanged. That handler discards an
    /// unfinished edit and reloads the history.
    /// </summary>
    [ObservableProperty] private RateTargetRow? _selectedTarget;

    /// <summary>
    /// Status carries messages from the central bank fetch, while Error carries validation messages
    /// from the entry form.
    /// </summary>
    [ObservableProperty] private string? _status;

    /// <summary>
    /// The default text uses dd.MM.yyyy, which is the format TryParseDate tries first, so the form
    /// can be saved without touching the date.
    /// </summary>
    [ObservableProperty] private string _entryDateText =
        DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);

    [ObservableProperty] private string _entryRateText = "";

    [ObservableProperty] private string? _error;

    /// <summary>
    /// SaveRate never reads this flag and uses the same upsert path either way. The flag only
    /// changes the button label through OnIsEditingChanged.
    /// </summary>
    [ObservableProperty] private bool _isEditing;

    /// <summary>
    /// Автоматическая загрузка курсов с ЦБ РФ запускается не более одного раза за сессию.
    /// </summary>
    private bool _autoFetchStarted;

    /// <summary>
    /// The period is written to the backing field, which skips the generated setter, so
    /// OnPeriodChanged does not refresh history before any targets exist. Reload then builds
    /// everything.
    /// </summary>
    public CurrenciesViewModel(BookSession session)
    {
        _session = session;
        _period = PeriodOptions.First(static option => option.Value == CurrencyRatePeriod.ThisYear);
        Reload();
    }

    public override string PageTitle => "Курсы";
    public override string PageSubtitle => "валюты и инструменты";
    public override string PageCrumb => "Справочники";

    /// <summary>Код учётной валюты — курс всегда в ней.</summary>
    public string BaseCurrencyCode => _session.BaseCurrencyCode;

    /// <summary>Строки списка: сначала валюты, затем инструменты.</summary>
    public ObservableCollection<RateTargetRow> Targets => _targets;
    public ObservableCollection<RateHistoryRow> History => _history;
    public IReadOnlyList<CurrencyRatePeriodOption> PeriodOptions => _periodOptions;

    /// <summary>
    /// These computed properties raise no change events themselves. Reload raises them after
    /// rebuilding the list.
    /// </summary>
    public bool HasTargets => _targets.Count > 0;
    public string EmptyHint => !HasTargets
        ? "Валют, кроме учётной, и инструментов пока нет. Заведите счёт в другой " +
          "валюте или инструмент — они появятся здесь."
        : "";

    /// <summary>Есть ли что подтягивать с ЦБ РФ — инструменты там не котируются.</summary>
    public bool HasCurrencyTargets => _targets.Any(static t => !t.IsInstrument);

    /// <summary>Подсказка в поле курса: «Курс 1 USD в RUB» /
    /// «Цена 1 &lt;инструмент&gt; в RUB».</summary>
    public string RatePlaceholder
    {
        get
        {
            // For instrument rows, Code holds the instrument's own currency, so prices read in
            // that currency. Currency rows read in the base currency, for example "Курс 1 USD в
            // RUB" when the base is RUB.
            RateTargetRow? target = SelectedTarget;
            if (target is null)
                return "Курс";
            return target.IsInstrument
                ? $"Цена 1 {target.Title} в {target.Code}"
                : $"Курс 1 {target.Code} в {_session.BaseCurrencyCode}";
        }
    }

    /// <summary>Кнопка меняет смысл в режиме правки.</summary>
    public string SaveLabel => Shortcuts.WithCommit(IsEditing ? "Сохранить" : "Добавить");

    // ----- выбор и добавление --------------------------------------------

    partial void OnPeriodChanged(CurrencyRatePeriodOption value) => RefreshHistory();

    /// <summary>
    /// Switching rows clears the entry fields so that a rate typed for one row cannot be saved
    /// against another.
    /// </summary>
    partial void OnSelectedTargetChanged(RateTargetRow? value)
    {
        CancelEdit();
        RefreshHistory();
    }

    /// <summary>
    /// SaveLabel is computed from IsEditing, so its change has to be announced by hand.
    /// </summary>
    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(SaveLabel));

    [RelayCommand]
    private void EditRate(RateHistoryRow? row)
    {
        if (row is null)
            return;
        EntryDateText = row.DateText;
        // Use the invariant format so SaveRate can parse the value back. Every stored decimal is
        // kept (trailing zeros dropped), so saving without changes stores the same value.
        EntryRateText = row.Rate.ToString("0.############################", CultureInfo.InvariantCulture);
        // From here on, SaveRate behaves exactly as for a new entry: it upserts the rate for the
        // date shown in the form.
        IsEditing = true;
        Error = null;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EntryRateText = "";
        EntryDateText = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
        Error = null;
    }

    [RelayCommand]
    private void SaveRate()
    {
        Error = null;
        RateTargetRow? target = SelectedTarget;
        if (target is null)
        {
            Error = "Выберите валюту или инструмент слева.";
            return;
        }

        // TryParseDate tries the exact dd.MM.yyyy pattern first and falls back to a general
        // current-culture parse.
        if (!TryParseDate(EntryDateText, out DateOnly date))
        {
            Error = "Дата в формате дд.ММ.гггг.";
            return;
        }

        // Commas become dots before the invariant parse, so "92,5" reads as 92.5. Zero, negative
        // values and text that does not parse all land in the same error.
        if (!decimal.TryParse(EntryRateText.Trim().Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out decimal rate) || rate <= 0)
        {
            Error = "Курс — положительное число.";
            return;
        }

        // Only instrument rows carry an InstrumentId. Their prices go to the instrument store and
        // trigger no snapshot recalculation, because only currency rates feed the snapshots.
        if (target.InstrumentId is { } instrumentId)
        {
            _session.Instruments.UpsertRate(instrumentId,
                new InstrumentRate(date, rate, RateSource.Manual));
        }
        else
        {
            _session.Rates.Upsert(new ExchangeRate
            {
                CurrencyCode = target.Code,
                Date = date,
                RateToBase = rate,
                Source = RateSource.Manual,
            });
            RecalculateSnapshots();
        }
        // CancelEdit resets the form, and Reload refreshes the row summaries and the history so
        // the saved value appears in both.
        CancelEdit();
        Reload();
    }

    [RelayCommand]
    private void DeleteRate(RateHistoryRow? row)
    {
        // Nothing happens without a row to delete or a selected target. Deletion is keyed by the
        // target and the row's date.
        if (row is null || SelectedTarget is not { } target)
            return;
        if (target.InstrumentId is { } instrumentId)
            _session.Instruments.DeleteRate(instrumentId, row.Date);
        else
        {
            _session.Rates.Delete(target.Code, row.Date);
            RecalculateSnapshots();
        }
        CancelEdit();
        Reload();
    }

    // ----- ЦБ РФ -----------------------------------------------------------

    [RelayCommand]
    private async Task FetchCbr()
    {
        Status = null;
        // Only account currencies are requested, so a currency that appears only on instruments is
        // listed but never fetched.
        List<string> currencies = RequestedCurrencies();
        if (currencies.Count == 0)
        {
            Status = "Нет валют, кроме учётной, — загружать нечего.";
            return;
        }

        // По сегодняшней дате; ЦБ может вернуть курс на последний рабочий день.
        DateOnly date = DateOnly.FromDateTime(DateTime.Today);
        try
        {
            // Every returned rate is upserted as it arrives. Snapshots are recalculated only when
            // at least one rate came back, and the status reports the date of the first rate,
            // which may be an earlier working day. A failure leaves stored rates as they were and
            // only sets Status.
            IReadOnlyList<ExchangeRate> rates = await _cbrProvider
                .FetchAsync(date, _session.BaseCurrencyCode, currencies);
            foreach (ExchangeRate rate in rates)
                _session.Rates.Upsert(rate);
            if (rates.Count > 0)
                RecalculateSnapshots();
            Status = rates.Count > 0
                ? $"Получено курсов: {rates.Count} (на {rates[0].Date:dd.MM.yyyy}). Снимки операций пересчитаны."
                : "ЦБ РФ не котирует валюты ваших счетов.";
            Reload();
        }
        catch (Exception ex)
        {
            Status = $"Не удалось получить курсы ЦБ РФ: {ex.Message}";
        }
    }

    /// <summary>
    /// Один раз за сессию подтягивает курсы с ЦБ РФ, если хотя бы для одной
    /// валюты счетов нет курса на сегодня.
    /// </summary>
    private void AutoFetchCbr()
    {
        // The flag is set only when a fetch actually starts. While every rate is current, each
        // Reload repeats the check.
        if (_autoFetchStarted)
            return;

        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // A rate dated any day other than today counts as missing. For example, a rate last stored
        // yesterday triggers the fetch.
        if (!RequestedCurrencies().Any(code =>
            {
                ExchangeRate? latest = _session.Rates.GetOn(code, today);
                return latest is null || latest.Date != today;
            }))
            return;

        _autoFetchStarted = true;
        Status = "Загружаю курсы валют с ЦБ РФ…";
        // The task is discarded. FetchCbr reports its own outcome through Status.
        _ = FetchCbr();
    }

    /// <summary>
    /// Какие валюты просить у ЦБ: валюты счетов (включая архивные), кроме учётной.
    /// </summary>
    private List<string> RequestedCurrencies()
    {
        // Duplicates are removed case-insensitively, and the first spelling of each code is kept.
        // The base currency is excluded in any casing.
        return _session.Accounts.GetAll(includeArchived: true)
            .Select(static a => a.CurrencyCode)
            .Where(code => !string.Equals(code, _session.BaseCurrencyCode, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ----- загрузка --------------------------------------------------------

    /// <summary>Перестраивает список валют и инструментов, сохраняя выбранную
    /// строку, и при необходимости запускает загрузку курсов с ЦБ РФ.</summary>
    public void Reload()
    {
        // Выбранную строку запоминаем: список, очищенный ради перестройки,
        // сбрасывает <c>SelectedTarget</c> в null.
        RateTargetRow? previouslySelected = SelectedTarget;

        // Clearing the list resets the selection, which runs OnSelectedTargetChanged and so also
        // cancels any edit in progress.
        _targets.Clear();
        string baseCode = _session.BaseCurrencyCode;

        // Валюты счетов и инструментов, кроме учётной.
        List<string> currencies = _session.Accounts.GetAll(includeArchived: true)
            .Select(static a => a.CurrencyCode)
            .Concat(_session.Instruments.GetAll(includeArchived: true).Select(static i => i.CurrencyCode))
            .Where(code => !string.Equals(code, baseCode, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static code => code, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The group heading goes only on the first row of each group. The flag is reset before the
        // instrument loop.
        bool first = true;
        foreach (string code in currencies)
        {
            ExchangeRate? latest = _session.Rates.GetLatest(code);
            string summary = latest is null
                ? "курс не задан"
                : $"{latest.RateToBase.ToString("0.####", CultureInfo.CurrentCulture)} {baseCode} · {latest.Date:dd.MM.yyyy}";
            // A currency row has a null InstrumentId and uses its code as both Code and Title.
            _targets.Add(new RateTargetRow(null, code, code, summary, first ? "Валюты" : null));
            first = false;
        }

        // Затем — инструменты со своими котировками.
        first = true;
        // Unlike the currency list above, archived instruments are left out here. They are sorted
        // by name in the current culture.
        foreach (Instrument instrument in _session.Instruments.GetAll(includeArchived: false).OrderBy(static i => i.Name, StringComparer.CurrentCulture))
        {
            // Asking for the rate on DateOnly.MaxValue yields the latest known price.
            InstrumentRate? latest = _session.Instruments.GetRateOn(instrument.Id, DateOnly.MaxValue);
            string label = string.IsNullOrWhiteSpace(instrument.Symbol)
                ? instrument.Name
                : $"{instrument.Name} ({instrument.Symbol})";
            string summary = latest is null
                ? $"цена не задана · {instrument.CurrencyCode}"
                : $"{latest.Price.ToString("0.####", CultureInfo.CurrentCulture)} {instrument.CurrencyCode} · {latest.Date:dd.MM.yyyy}";
            _targets.Add(new RateTargetRow(instrument.Id, instrument.CurrencyCode, label, summary, first ? "Инструменты" : null));
            first = false;
        }

        OnPropertyChanged(nameof(HasTargets));
        OnPropertyChanged(nameof(HasCurrencyTargets));
        OnPropertyChanged(nameof(EmptyHint));
        // The previous row is found again by matching all three fields. If it has gone, the first
        // row is selected, or null when the list is empty.
        SelectedTarget = Targets.FirstOrDefault(target =>
                             target.InstrumentId == previouslySelected?.InstrumentId
                             && target.Code == previouslySelected?.Code
                             && target.Title == previouslySelected?.Title)
                         ?? Targets.FirstOrDefault();
        // The generated setter skips its change handler when the new value equals the old one, so
        // the history is refreshed explicitly here.
        RefreshHistory();
        AutoFetchCbr();
    }

    private void RefreshHistory()
    {
        History.Clear();
        // The placeholder depends on SelectedTarget, so it is re-announced on every refresh,
        // including when nothing is selected and the history stays empty.
        OnPropertyChanged(nameof(RatePlaceholder));
        if (SelectedTarget is not { } target)
            return;

        (DateOnly from, DateOnly to) = RangeFor(Period.Value);

        if (target.InstrumentId is { } instrumentId)
        {
            // Котировки инструментов лежат в своей таблице.
            string units = target.Code;
            foreach (InstrumentRate rate in _session.Instruments.GetRatesInRange(instrumentId, from, to))
                History.Add(new RateHistoryRow(rate.Date, rate.Price, rate.Source,
                    rate.Price.ToString("0.####", CultureInfo.CurrentCulture) + " " + units));
        }
        else
        {
            string baseCode = _session.BaseCurrencyCode;
            foreach (ExchangeRate rate in _session.Rates.GetForCurrencyInRange(target.Code, from, to))
                History.Add(new RateHistoryRow(rate.Date, rate.RateToBase, rate.Source,
                    rate.RateToBase.ToString("0.####", CultureInfo.CurrentCulture) + " " + baseCode));
        }
    }

    // ----- разбор и диапазоны ----------------------------------------------

    private static bool TryParseDate(string text, out DateOnly date) =>
        DateOnly.TryParseExact(text.Trim(), "dd.MM.yyyy", CultureInfo.CurrentCulture,
                DateTimeStyles.None, out date)
        || DateOnly.TryParse(text.Trim(), out date);

    /// <summary>
    /// Each period ends at the first day after it. Whether that end day is included depends on the
    /// store's range queries. AddMonths(-1) carries LastMonth across the year boundary in January,
    /// and AllTime spans the full DateOnly range.
    /// </summary>
    private static (DateOnly From, DateOnly To) RangeFor(CurrencyRatePeriod period)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        DateOnly monthStart = new(today.Year, today.Month, 1);
        return period switch
        {
            CurrencyRatePeriod.ThisMonth => (monthStart, monthStart.AddMonths(1)),
            CurrencyRatePeriod.LastMonth => (monthStart.AddMonths(-1), monthStart),
            CurrencyRatePeriod.ThisYear => (new DateOnly(today.Year, 1, 1),
                new DateOnly(today.Year + 1, 1, 1)),
            _ => (DateOnly.MinValue, DateOnly.MaxValue),
        };
    }

    /// <summary>Операции в других валютах хранят рассчитанный снимок своего курса:
    /// после правки курса его пересчитывают.</summary>
    private void RecalculateSnapshots()
    {
        // This runs only after currency rates change. A new recalculator is built over the session
        // on each call.
        try
        {
            new BaseAmountRecalculator(_session).Recalculate();
        }
        catch
        {
            // Курс сохранён; ошибка пересчёта снимков не мешает работе.
        }
    }
}
