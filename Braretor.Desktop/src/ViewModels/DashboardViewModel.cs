/*
 * Builds the overview for the current local calendar month. Income and expense totals and the
 * per-category expense rows come from a report service over that month's UTC range. Account rows,
 * and a total valued in the book's base currency, come from the active accounts. Reload recomputes
 * everything and is first run by the constructor. Clicking a category or an account raises an
 * event with its id for a listener to open the matching journal.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Desktop.ViewModels;

/// <summary>Обзор: доходы и расходы текущего месяца, расходы по статьям и остатки счетов.</summary>
public partial class DashboardViewModel : ViewModelBase
{
    private readonly BookSession _session;
    private readonly ReportService _reports;

    [ObservableProperty] private string _incomeText = "";
    [ObservableProperty] private string _expenseText = "";
    [ObservableProperty] private string _totalText = "";

    /// <summary>Строка статьи → её расходы за месяц в журнале.</summary>
    public event Action<Guid>? OpenCategoryExpensesRequested;

    /// <summary>Счёт → его операции за месяц.</summary>
    public event Action<Guid>? OpenAccountJournalRequested;

    public DashboardViewModel(BookSession session)
    {
        _session = session;
        _reports = new ReportService(session);
        Reload();
    }

    public override string PageTitle => "Обзор";

    public override string PageSubtitle => DateTime.Today.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    public ObservableCollection<DashboardCategoryRow> Expenses { get; } = new();
    public ObservableCollection<AccountRowViewModel> Accounts { get; } = new();

    public void Reload()
    {
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Local month bounds are converted to UTC. For example, at UTC+3 local midnight on the
        // first becomes 21:00 UTC on the previous day.
        var fromUtc = monthStart.ToUniversalTime();
        var toUtc = monthStart.AddMonths(1).ToUniversalTime();
        var baseCode = _session.BaseCurrencyCode;

        var expenses = _reports.ByCategory(CategoryKind.Expense, fromUtc, toUtc);
        var income = _reports.ByCategory(CategoryKind.Income, fromUtc, toUtc).Sum(r => r.Total);
        IncomeText = Money(income, baseCode);
        ExpenseText = Money(expenses.Sum(r => r.Total), baseCode);
        Expenses.Clear();
        foreach (var row in expenses)
            Expenses.Add(new DashboardCategoryRow(row.KeyId, row.CategoryName, Money(row.Total, baseCode), (double)row.SharePercent / 100));

        var today = DateOnly.FromDateTime(DateTime.Today);
        var valuation = new AccountValuationService(_session);
        decimal total = 0;
        Accounts.Clear();
        foreach (var account in _session.Accounts.GetAll(false))
        {
            var balance = _session.Accounts.GetBalance(account.Id, false);
            // The total adds each balance valued on today's date in the base currency, while each
            // row shows the balance in the account's own units.
            total += valuation.ValueBaseOn(account, balance, today);
            var instrument = account.InstrumentId is { } id ? _session.Instruments.GetById(id) : null;
            // The row is given an empty type label and no value hint.
            Accounts.Add(new AccountRowViewModel(account, balance, "", instrument, null));
        }
        TotalText = Money(total, baseCode);
        // The subtitle depends on today's date, so it is announced again on each reload.
        OnPropertyChanged(nameof(PageSubtitle));
    }

    [RelayCommand]
    private void OpenCategory(DashboardCategoryRow row)
    {
        // The row without a category has no id and opens nothing.
        if (row.CategoryId is { } id)
            OpenCategoryExpensesRequested?.Invoke(id);
    }

    [RelayCommand]
    private void OpenAccount(AccountRowViewModel row) => OpenAccountJournalRequested?.Invoke(row.Id);

    /// <summary>
    /// The number of decimals follows the currency's minor units; for example, 2 minor units give
    /// format N2.
    /// </summary>
    private static string Money(decimal amount, string currencyCode) =>
        amount.ToString("N" + CurrencyInfo.Get(currencyCode).MinorUnits, CultureInfo.CurrentCulture) + " " + currencyCode;
}
