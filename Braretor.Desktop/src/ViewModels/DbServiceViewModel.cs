/*
 * Backs a database service tab with two tools: clearing transactions for a chosen period, and a
 * federation check for the current month. Clearing takes two steps. ClearOperations builds the
 * range and a description through TryGetClearRange and raises a pending confirmation. ConfirmClear
 * builds the range again and passes it to session.Transactions.DeleteInRange. Any change to the
 * scope or to either date drops a pending confirmation, so the confirmed text always matches the
 * current selection. CheckFederation asks EnvelopeService for the figures and formats them in the
 * session's base currency.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Data;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Вариант пункта меню объёма очистки. Обёртка нужна, потому что перечисление не несёт подписи:
/// подпись пункта меню принадлежит интерфейсу.
/// </summary>
public sealed record ClearScopeOption(ClearScope Value, string Label)
{
    /// <summary>
    /// Returning the label lets a list control that shows items through ToString display the
    /// caption instead of the record's default text.
    /// </summary>
    public override string ToString() => Label;
}

public partial class DbServiceViewModel : ViewModelBase
{
    private readonly BookSession session;

    /// <summary>Варианты объёма очистки по порядку показа.</summary>
    public IReadOnlyList<ClearScopeOption> ScopeOptions { get; } =
    [
        new(ClearScope.All, "Все операции"),
        new(ClearScope.ThisMonth, "Этот месяц"),
        new(ClearScope.ThisYear, "Этот год"),
        new(ClearScope.Range, "Заданный диапазон дат")
    ];

    [ObservableProperty] private ClearScopeOption selectedScope;
    [ObservableProperty] private DateTime? rangeFrom;
    [ObservableProperty] private DateTime? rangeTo;

    /// <summary>
    /// Подтверждение очистки. Деструктивная операция требует отдельного шага:
    /// пользователь видит, что именно будет удалено, и подтверждает его.
    /// </summary>
    [ObservableProperty] private bool hasPendingClear;
    [ObservableProperty] private string pendingClearText = "";

    [ObservableProperty] private string? status;

    /// <summary>Текст отчёта проверки Федерации. Пусто, пока проверка не запускалась.</summary>
    [ObservableProperty] private string federationText = "";

    /// <summary>Итог проверки отдельной строкой с цветом.</summary>
    [ObservableProperty] private string federationVerdict = "";
    [ObservableProperty] private string federationVerdictColor = DebtFormat.PositiveColor;

    public DbServiceViewModel(BookSession session)
    {
        this.session = session;
        // Starts on the first option, "All", so SelectedScope is not null once the constructor
        // finishes.
        SelectedScope = ScopeOptions[0];
    }

    public override string PageTitle => "Сервис БД";

    public override string PageSubtitle => "обслуживание книги";

    public override string PageCrumb => "Инструменты";

    /// <summary>
    /// This is a computed property, so it raises no change notification of its own;
    /// OnSelectedScopeChanged raises it by hand.
    /// </summary>
    public bool IsRangeScope => SelectedScope?.Value == ClearScope.Range;

    partial void OnSelectedScopeChanged(ClearScopeOption value)
    {
        OnPropertyChanged(nameof(IsRangeScope));
        // A pending confirmation describes the previous range, so it must not survive a change of
        // scope.
        ClearPendingConfirmation();
    }

    partial void OnRangeFromChanged(DateTime? value) => ClearPendingConfirmation();
    partial void OnRangeToChanged(DateTime? value) => ClearPendingConfirmation();

    [RelayCommand]
    private void ClearOperations()
    {
        // Status is cleared first because TryGetClearRange writes its validation message there,
        // and an older message would otherwise linger.
        Status = null;
        if (!TryGetClearRange(out _, out _, out var description))
        {
            return;
        }
        PendingClearText = $"Очистить операции {description}? Действие необратимо.";
        HasPendingClear = true;
    }

    [RelayCommand]
    private void CancelClear() => ClearPendingConfirmation();

    [RelayCommand]
    private void ConfirmClear()
    {
        // The range is built again rather than stored. For ThisMonth and ThisYear it uses
        // DateTime.Today as of the confirmation, not as of the first click.
        if (!TryGetClearRange(out var from, out var to, out var description))
        {
            ClearPendingConfirmation();
            return;
        }
        try
        {
            var deleted = session.Transactions.DeleteInRange(from, to);
            Status = $"Удалено операций ({description}): {deleted}. Балансы конвертов пересчитаны.";
        }
        catch (Exception exception)
        {
            // Any exception from the deletion becomes a status message instead of escaping the
            // command.
            Status = "Не удалось очистить операции: " + exception.Message;
        }
        finally
        {
            // Runs on success and on failure, so the confirmation prompt always closes after an
            // attempt.
            HasPendingClear = false;
        }
    }

    [RelayCommand]
    private void CheckFederation()
    {
        var today = DateTime.Today;
        var service = new EnvelopeService(session);
        // The check always covers the current local year and month.
        var check = service.CheckFederation(today.Year, today.Month);
        FederationText =
            $"Деньги на счетах в бюджете: {FormatMoney(check.OnBudgetMoney)}\n" +
            $"Сумма по конвертам: {FormatMoney(check.EnvelopesTotal)}\n" +
            $"«К распределению»: {FormatMoney(check.ToBeBudgeted)}\n" +
            $"Расхождение: {FormatMoney(check.Difference)}";
        FederationVerdict = check.IsBalanced
            ? "Федерация сходится: деньги разложены по конвертам и свободному остатку без потерь."
            : "Тождество не сошлось. С контейнерной модели оно выполняется по построению, " +
              "поэтому ненулевое расхождение означает ошибку в расчётах, а не свойство модели.";
        FederationVerdictColor = check.IsBalanced ? DebtFormat.PositiveColor : DebtFormat.NegativeColor;
    }

    /// <summary>
    /// The format uses as many decimals as the currency's minor units. For example, "N2" shows
    /// 1234.5 as "1,234.50" under en-US, followed by the currency code.
    /// </summary>
    private string FormatMoney(decimal value)
        => value.ToString("N" + Core.CurrencyInfo.Get(session.BaseCurrencyCode).MinorUnits,
                CultureInfo.CurrentCulture)
           + " " + session.BaseCurrencyCode;

    /// <summary>Сброс состояния вкладки при активации, чтобы в нём не жил итог прошлых действий.</summary>
    public void Reload()
    {
        // Each page activation starts with no prompt, no status and an empty federation report.
        ClearPendingConfirmation();
        Status = null;
        FederationText = "";
        FederationVerdict = "";
    }

    private void ClearPendingConfirmation()
    {
        HasPendingClear = false;
        PendingClearText = "";
    }

    /// <summary>
    /// Диапазон удаления и его подпись для пользователя. <c>null</c> для границ означает «без ограничения».
    /// </summary>
    private bool TryGetClearRange(out DateTime? from, out DateTime? to, out string description)
    {
        from = null;
        to = null;
        description = "";
        var today = DateTime.Today;
        // A null selection or an unlisted value falls through to the final return false without
        // setting Status.
        switch (SelectedScope?.Value)
        {
            // Both bounds stay null here, which means the range has no limit on either side.
            case ClearScope.All:
                description = "все операции";
                return true;
            case ClearScope.ThisMonth:
            {
                // For a date such as 17 March, this gives a lower bound of 1 March 00:00 local
                // time and an upper bound of 1 April 00:00, both converted to UTC.
                var monthStart = new DateTime(today.Year, today.Month, 1);
                from = AsUtc(monthStart);
                to = AsUtc(monthStart.AddMonths(1));
                description = "за " + today.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
                return true;
            }
            case ClearScope.ThisYear:
            {
                var yearStart = new DateTime(today.Year, 1, 1);
                from = AsUtc(yearStart);
                to = AsUtc(yearStart.AddYears(1));
                description = $"за {today.Year} год";
                return true;
            }
            case ClearScope.Range:
                if (RangeFrom is null || RangeTo is null)
                {
                    Status = "Укажите обе даты диапазона: «С» и «По».";
                    return false;
                }
                var fromDate = RangeFrom.Value;
                var toDate = RangeTo.Value;
                // Only the dates are compared, so the time of day is ignored. Equal dates are
                // allowed and give a one-day range.
                if (fromDate.Date > toDate.Date)
                {
                    Status = "Дата «С» не может быть позже даты «По».";
                    return false;
                }
                from = AsUtc(fromDate.Date);
                // The upper bound is midnight at the start of the day after "To". For 05.03 to
                // 07.03, the bounds are 05.03 00:00 and 08.03 00:00 local time, both converted to
                // UTC.
                to = AsUtc(toDate.Date.AddDays(1));
                description = $"с {fromDate:dd.MM.yyyy} по {toDate:dd.MM.yyyy}";
                return true;
        }
        return false;
    }

    /// <summary>Локальная календарная дата идёт в хранение в UTC, как во всём приложении.</summary>
    private static DateTime AsUtc(DateTime localDate)
        => DateTime.SpecifyKind(localDate, DateTimeKind.Local).ToUniversalTime();
}
