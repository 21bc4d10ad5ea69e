/*
 * Shows each account's balance at the end of the chosen day, with the change from the previous
 * day, and posts one expense, income or transfer for the selected account on that day.
 * RefreshBalances rebuilds the rows and the category list. It runs at construction, whenever Day
 * changes and after every successful Post. Row and category selections are restored by Id, because
 * every refresh creates new row objects. Changing Mode, the source row or the target row re-raises
 * NeedsToAmount, which Post uses to decide whether a cross-currency credited amount is required.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Разбор дня: остатки счетов на конец выбранного дня и быстрый ввод операций дня
/// по выбранному счёту (вид — расход, доход или перевод; клавиши — <see cref="Shortcuts.DayReviewHint"/>).
/// </summary>
public partial class DayReviewViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies accounts, balances, categories, rates, instruments and the transaction store used
    /// by every method here.
    /// </summary>
    private readonly BookSession _session;

    [ObservableProperty] private DateOnly _day = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] private DayReviewRow? _selectedRow;
    [ObservableProperty] private TypeOption _mode;
    [ObservableProperty] private string _amount = "";
    [ObservableProperty] private CategoryOption? _category;
    [ObservableProperty] private DayReviewRow? _toAccount;
    [ObservableProperty] private string _toAmount = "";
    [ObservableProperty] private string? _comment;
    [ObservableProperty] private string? _error;

    /// <summary>Счёт за день → журнал его операций за этот день.</summary>
    public event Action<Guid, DateOnly>? OpenJournalRequested;

    public event Action? OpenEnvelopesRequested;

    public DayReviewViewModel(BookSession session)
    {
        _session = session;
        // Assigned to the field rather than the property, so OnModeChanged does not fire here;
        // RefreshBalances below loads the categories for this mode.
        _mode = Modes[0];
        RefreshBalances();
    }

    public override string PageTitle => "Разбор дня";

    public override string PageSubtitle => DayText;

    public string DayText => Day.ToString("dddd, d MMMM yyyy", CultureInfo.CurrentCulture);

    public string Hint => Shortcuts.DayReviewHint;

    public string PostLabel => Shortcuts.WithCommit("Провести");

    /// <summary>Виды операции по Ctrl+1/2/3.</summary>
    public IReadOnlyList<TypeOption> Modes { get; } =
    [
        new(TransactionType.Expense, "Расход", DebtFormRole.None),
        new(TransactionType.Income, "Доход", DebtFormRole.None),
        new(TransactionType.Transfer, "Перевод", DebtFormRole.None),
    ];

    public ObservableCollection<DayReviewRow> Rows { get; } = new();
    public ObservableCollection<CategoryOption> Categories { get; } = new();

    public bool IsTransfer => Mode.Value == TransactionType.Transfer;

    /// <summary>Зачисляемую сумму вводят при переводе в другую валюту.</summary>
    public bool NeedsToAmount => IsTransfer && SelectedRow is { } from && ToAccount is { } to
                                 && from.Account.CurrencyCode != to.Account.CurrencyCode;

    /// <summary>Пересчитывает остатки на конец дня, сохраняя выбранный счёт.</summary>
    public void RefreshBalances()
    {
        // Rows are rebuilt as new objects, so the current source and target are remembered by Id
        // and looked up again after the rebuild.
        Guid? keep = SelectedRow?.Id;
        Guid? keepTo = ToAccount?.Id;
        Rows.Clear();
        foreach (var account in _session.Accounts.GetAll(false))
        {
            decimal end = _session.Accounts.GetBalanceOn(account.Id, Day, false);
            // The day's change is the end-of-day balance minus the previous day's end balance. For
            // example, 1500 minus 1200 gives "+300"; a zero change shows as an empty string.
            decimal change = end - _session.Accounts.GetBalanceOn(account.Id, Day.AddDays(-1), false);
            Rows.Add(new DayReviewRow(account, Format(end, account),
                change == 0 ? "" : (change > 0 ? "+" : "−") + Format(Math.Abs(change), account)));
        }
        // Falls back to the first row when the previous account is gone, or null when there are no
        // accounts.
        SelectedRow = Rows.FirstOrDefault(r => r.Id == keep) ?? Rows.FirstOrDefault();
        // Has no fallback, so the transfer target becomes null if that account is no longer
        // listed.
        ToAccount = Rows.FirstOrDefault(r => r.Id == keepTo);
        ReloadCategories();
        OnPropertyChanged(nameof(DayText));
        OnPropertyChanged(nameof(PageSubtitle));
    }

    [RelayCommand]
    private void PrevDay() => Day = Day.AddDays(-1);

    [RelayCommand]
    private void NextDay() => Day = Day.AddDays(1);

    [RelayCommand]
    private void PrevAccount() => MoveAccount(-1);

    [RelayCommand]
    private void NextAccount() => MoveAccount(1);

    /// <summary>
    /// With nothing selected, index is -1, so a step of +1 lands on the first row. Stepping past
    /// either end stays on the first or last row, for example index 4 + 1 in a 5-row list clamps to
    /// 4.
    /// </summary>
    private void MoveAccount(int step)
    {
        if (Rows.Count == 0) return;
        int index = SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
        SelectedRow = Rows[Math.Clamp(index + step, 0, Rows.Count - 1)];
    }

    /// <summary>Вид по номеру 1–3.</summary>
    public void SetMode(int number) => Mode = Modes[Math.Clamp(number, 1, Modes.Count) - 1];

    /// <summary>Следующий вид по кругу.</summary>
    [RelayCommand]
    private void CycleMode() => Mode = Modes[(Modes.ToList().IndexOf(Mode) + 1) % Modes.Count];

    [RelayCommand]
    private void OpenJournal(DayReviewRow? row)
    {
        // An explicit row from the view takes priority; otherwise the keyboard-selected row is
        // used.
        if ((row ?? SelectedRow) is { } target)
            OpenJournalRequested?.Invoke(target.Id, Day);
    }

    [RelayCommand]
    private void OpenEnvelopes() => OpenEnvelopesRequested?.Invoke();

    /// <summary>Проводит введённую операцию по выбранному счёту в выбранный день.</summary>
    [RelayCommand]
    private void Post()
    {
        // Validation runs in order: account, then positive amount, then transfer target or
        // category. The first failure sets Error and stops before anything is written.
        Error = null;
        if (SelectedRow is not { } from)
        {
            Error = "Выберите счёт.";
            return;
        }
        if (!TryParse(Amount, out decimal amount) || amount <= 0)
        {
            Error = "Сумма — положительное число.";
            return;
        }
        decimal? toAmount = null;
        if (IsTransfer)
        {
            // A transfer needs a target that differs from the source account.
            if (ToAccount is not { } to || to.Id == from.Id)
            {
                Error = "Выберите другой счёт-получатель.";
                return;
            }
            // In the same currency the credited amount equals the debited amount. Across
            // currencies the typed credited amount is rounded to the target currency.
            if (!NeedsToAmount)
                toAmount = amount;
            else if (TryParse(ToAmount, out decimal entered) && entered > 0)
                toAmount = MoneyMath.Round(entered, to.Account.CurrencyCode);
            else
            {
                Error = "Перевод в другую валюту: укажите зачисляемую сумму.";
                return;
            }
        }
        else if (Category is null)
        {
            Error = "Выберите статью.";
            return;
        }

        // Rounded to the source currency's precision before the base amount is computed from it.
        amount = MoneyMath.Round(amount, from.Account.CurrencyCode);
        // Combines the chosen day with the current local time of day and converts that local
        // moment to UTC.
        DateTime dateUtc = new DateTimeOffset(Day.ToDateTime(TimeOnly.FromDateTime(DateTime.Now))).UtcDateTime;
        _session.Transactions.Add(new Transaction
        {
            Type = Mode.Value,
            DateUtc = dateUtc,
            AccountId = from.Id,
            Amount = amount,
            BaseAmount = ToBase(amount, from.Account.CurrencyCode),
            ToAccountId = IsTransfer ? ToAccount!.Id : null,
            ToAmount = toAmount,
            CategoryId = IsTransfer ? null : Category!.Id,
            Comment = string.IsNullOrWhiteSpace(Comment) ? null : Comment.Trim(),
            IsPosted = true,
        });
        // Clears the inputs first; RefreshBalances then keeps the same source and target accounts
        // selected.
        Cancel();
        RefreshBalances();
    }

    /// <summary>Сбрасывает введённое (Esc).</summary>
    [RelayCommand]
    private void Cancel()
    {
        Amount = "";
        ToAmount = "";
        Category = null;
        Comment = null;
        Error = null;
    }

    /// <summary>
    /// Lists root categories alphabetically (culture-aware, case-insensitive), each followed by its
    /// own children. Only roots and their direct children appear. Transfers get an empty list and a
    /// null Category.
    /// </summary>
    private void ReloadCategories()
    {
        Guid? keep = Category?.Id;
        Categories.Clear();
        CategoryKind? kind = Mode.Value switch
        {
            TransactionType.Expense => CategoryKind.Expense,
            TransactionType.Income => CategoryKind.Income,
            _ => null,
        };
        if (kind is { } k)
        {
            var all = _session.Categories.GetAll(k, false);
            foreach (var root in all.Where(c => c.ParentId is null).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                Categories.Add(new CategoryOption(root, false));
                foreach (var child in all.Where(c => c.ParentId == root.Id).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
                    Categories.Add(new CategoryOption(child, true));
            }
        }
        Category = Categories.FirstOrDefault(c => c.Id == keep);
    }

    /// <summary>
    /// Amounts already in the base currency are returned unchanged. Otherwise the amount is
    /// multiplied by the rate for the chosen day and rounded to the base currency. When no rate is
    /// returned, the amount is kept as is.
    /// </summary>
    private decimal ToBase(decimal amount, string currencyCode)
    {
        if (currencyCode == _session.BaseCurrencyCode)
            return amount;
        var rate = _session.Rates.GetForConversion(currencyCode, Day);
        return rate is null ? amount : MoneyMath.Round(amount * rate.RateToBase, _session.BaseCurrencyCode);
    }

    /// <summary>
    /// Instrument accounts show quantity decimals and the symbol, or the name when the symbol is
    /// blank. Others use the currency's minor units, for example "N2", followed by the currency
    /// code.
    /// </summary>
    private string Format(decimal amount, Account account)
    {
        if (account.InstrumentId is { } id && _session.Instruments.GetById(id) is { } instrument)
            return amount.ToString("N" + instrument.QuantityDecimals, CultureInfo.CurrentCulture) + " "
                   + (string.IsNullOrWhiteSpace(instrument.Symbol) ? instrument.Name : instrument.Symbol);
        return amount.ToString("N" + CurrencyInfo.Get(account.CurrencyCode).MinorUnits, CultureInfo.CurrentCulture)
               + " " + account.CurrencyCode;
    }

    /// <summary>
    /// Accepts a comma or a dot as the decimal mark, so " 12,50 " becomes 12.50. Commas are not
    /// treated as thousands separators.
    /// </summary>
    private static bool TryParse(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// RefreshBalances also re-raises DayText and PageSubtitle, so the header follows the new day.
    /// </summary>
    partial void OnDayChanged(DateOnly value) => RefreshBalances();

    partial void OnModeChanged(TypeOption value)
    {
        OnPropertyChanged(nameof(IsTransfer));
        OnPropertyChanged(nameof(NeedsToAmount));
        ReloadCategories();
    }

    partial void OnSelectedRowChanged(DayReviewRow? value) => OnPropertyChanged(nameof(NeedsToAmount));

    partial void OnToAccountChanged(DayReviewRow? value) => OnPropertyChanged(nameof(NeedsToAmount));
}
