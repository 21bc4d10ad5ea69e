/*
 * Backs the accounts page: it lists accounts with their current balances and drives one form that
 * either creates an account or edits the one loaded by EditAccount, with _editingId deciding
 * which. Reload rebuilds the type and denomination pickers before the rows, so the current picks
 * survive a rebuild. It runs on construction, after each save, archive toggle or balance fix, and
 * whenever ShowArchived changes. Creating an instrument-denominated account can first add a new
 * instrument and a manual rate. FixBalance posts a balance-adjustment transaction valued in the
 * base currency, and notifications for computed form properties are raised by hand.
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
/// Accounts page: list of accounts, computed balances, and an add/edit form.
/// Instrument-denominated accounts also show an estimate in the book's base currency.
/// </summary>
public partial class AccountsViewModel : ViewModelBase
{
    /// <summary>
    /// Every read and write goes through this session: accounts, instruments, rates, transactions,
    /// the base currency code and the premium flag.
    /// </summary>
    private readonly BookSession _session;
    /// <summary>
    /// Set by EditAccount and cleared by ResetForm; several computed properties read it, so
    /// RefreshAccountFormState must follow each change or the bindings keep showing the old mode.
    /// </summary>
    private Guid? _editingId; // null = creating a new account; otherwise editing that account
    /// <summary>
    /// Backing delegate for the custom OpenJournalRequested accessors; RequestOpenJournal invokes
    /// it.
    /// </summary>
    private Action<Guid>? _openJournalRequested;
    /// <summary>
    /// Built once from the same session; gives base-currency estimates for instrument accounts in
    /// row hints and in FixBalance.
    /// </summary>
    private readonly AccountValuationService _valuation;

    /// <summary>
    /// Both printing and parsing of FixDateText use this pattern: two-digit day, two-digit month
    /// and four-digit year, separated by dots.
    /// </summary>
    private const string FixDateFormat = "dd.MM.yyyy";

    /// <summary>
    /// Changing this reloads the list through OnShowArchivedChanged, and GetAll receives it as its
    /// filter.
    /// </summary>
    [ObservableProperty]
    private bool _showArchived;

    [ObservableProperty]
    private string _newName = "";

    [ObservableProperty]
    private AccountTypeOption _newType;

    [ObservableProperty]
    private CurrencyInfo _newCurrency;

    /// <summary>
    /// Parsed only when creating; the edit branch of SaveAccount ignores it.
    /// </summary>
    [ObservableProperty]
    private string _newOpeningBalance = "0";

    [ObservableProperty]
    private bool _newOnBudget = true;

    /// <summary>
    /// Both the plain currency option and the create-new option have a null Instrument; IsCreateNew
    /// tells them apart.
    /// </summary>
    [ObservableProperty]
    private InstrumentDenominationOption? _selectedDenomination;

    /// <summary>
    /// Empty text means no spread; otherwise TryParseSpreadPercent accepts 0 to 100.
    /// </summary>
    [ObservableProperty]
    private string _spreadPercent = "";

    [ObservableProperty]
    private string _newInstrumentName = "";

    [ObservableProperty]
    private string _newInstrumentUnit = "";

    [ObservableProperty]
    private CurrencyInfo _newInstrumentCurrency;

    /// <summary>
    /// Accepted range in TryCreateInstrument is 0 to 8.
    /// </summary>
    [ObservableProperty]
    private string _newInstrumentDecimals = "4";

    /// <summary>
    /// Optional; when empty no rate is stored and the new account's row shows a missing-rate hint.
    /// </summary>
    [ObservableProperty]
    private string _newInstrumentRate = "";

    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// Starts at today's date; EditAccount resets it to today again.
    /// </summary>
    [ObservableProperty]
    private string _fixDateText = DateTime.Now.ToString(FixDateFormat, CultureInfo.CurrentCulture);

    [ObservableProperty]
    private string _fixBalanceAmount = "";

    public override string PageTitle => "Счета";

    public override string PageSubtitle => "учётная валюта: " + _session.BaseCurrencyCode;

    /// <summary>Raised when the user asks to open the journal for an account.</summary>
    public event Action<Guid>? OpenJournalRequested
    {
        // Handlers are combined into the private delegate, so unsubscribing removes them in the
        // usual multicast way.
        add => _openJournalRequested += value;
        remove => _openJournalRequested -= value;
    }

    /// <summary>Asks for the journal of the given account to be opened.</summary>
    public void RequestOpenJournal(AccountRowViewModel row)
    {
        // Archived rows never raise the event, so listeners only receive ids of active accounts.
        if (row.IsArchived)
        {
            return; // archived accounts aren't opened from here
        }
        _openJournalRequested?.Invoke(row.Id);
    }

    /// <summary>
    /// Backing fields are assigned directly, so no change notifications fire before Reload runs;
    /// Reload then reads NewType and SelectedDenomination to keep those picks.
    /// </summary>
    public AccountsViewModel(BookSession session)
    {
        _session = session;
        _valuation = new AccountValuationService(session);
        // The static option array is initialised before any instance, so its first entry, Cash, is
        // the default type.
        _newType = AccountTypeOptions[0];
        _newCurrency = CurrencyInfo.Get(session.BaseCurrencyCode);
        _newInstrumentCurrency = CurrencyInfo.Get(session.BaseCurrencyCode);
        Reload();
    }

    /// <summary>
    /// Cleared and refilled by every Reload; rows are never updated in place.
    /// </summary>
    public ObservableCollection<AccountRowViewModel> Accounts { get; } = new();

    /// <summary>
    /// Looks in the standard types, then the premium ones, and falls back to the enum name for a
    /// type in neither list.
    /// </summary>
    private static string LabelFor(AccountType t)
    {
        foreach (var opt in AccountTypeOptions)
        {
            if (opt.Value == t)
            {
                return opt.Label;
            }
        }
        foreach (var opt in PremiumAccountTypeOptions)
        {
            if (opt.Value == t)
            {
                return opt.Label;
            }
        }
        return t.ToString();
    }

    /// <summary>
    /// Offered to every book; RebuildOptions always puts these first in the picker.
    /// </summary>
    private static readonly AccountTypeOption[] AccountTypeOptions =
    {
        new(AccountType.Cash, "Наличные"),
        new(AccountType.Bank, "Банковский счёт"),
        new(AccountType.Card, "Карта"),
        new(AccountType.Deposit, "Депозит"),
        new(AccountType.Loan, "Кредит/займ"),
    };

    /// <summary>
    /// Added to the picker only when the session is premium.
    /// </summary>
    private static readonly AccountTypeOption[] PremiumAccountTypeOptions =
    {
        new(AccountType.MetalAccount, "ОМС (металлический счёт)"),
        new(AccountType.EWallet, "Электронный кошелёк"),
        new(AccountType.CryptoWallet, "Криптокошелёк"),
        new(AccountType.Brokerage, "Брокерский счёт"),
        new(AccountType.RealEstate, "Недвижимость"),
        new(AccountType.OtherProperty, "Прочее имущество"),
    };

    /// <summary>
    /// Refilled by RebuildOptions; EditAccount may append a type missing from it.
    /// </summary>
    public ObservableCollection<AccountTypeOption> AccountTypes { get; } = new();
    /// <summary>
    /// The plain currency option is always item 0; the instrument options and the create-new item
    /// exist only for premium books.
    /// </summary>
    public ObservableCollection<InstrumentDenominationOption> InstrumentDenominations { get; } = new();

    public IReadOnlyCollection<CurrencyInfo> Currencies => CurrencyInfo.All;

    public bool IsPremium => _session.IsPremium;

    /// <summary>
    /// The "В бюджете" checkbox is hidden for accounts denominated in an instrument (existing or being created).
    /// </summary>
    public bool ShowOnBudgetOption => !IsInstrumentDenominated;

    /// <summary>
    /// Reads the plain field, so its change notification comes from RefreshAccountFormState.
    /// </summary>
    public bool IsCreating => _editingId is null;

    /// <summary>Форма правит существующий счёт.</summary>
    public bool IsAccountEditing => _editingId is not null;

    /// <summary>The "➕ Создать инструмент…" item is selected in the drop-down.</summary>
    public bool IsCreatingInstrument => SelectedDenomination?.IsCreateNew == true;

    /// <summary>The account is denominated in an instrument, either an existing one or one being created.</summary>
    public bool IsInstrumentDenominated => SelectedDenomination?.Instrument is not null || IsCreatingInstrument;

    /// <summary>The currency picker is shown only when creating an account that isn't denominated in an instrument.</summary>
    public bool ShowCurrencyPicker => IsCreating && !IsInstrumentDenominated;

    /// <summary>Placeholder reads "Вступительный остаток, {unit}" once an instrument is picked or its unit is typed; "Вступительный остаток" for plain currency accounts.</summary>
    public string OpeningBalancePlaceholder
    {
        get
        {
            // An existing instrument wins; its unit label is the symbol or, failing that, the
            // name.
            var instrument = SelectedDenomination?.Instrument;
            if (instrument is not null)
            {
                return "Вступительный остаток, " + LabelFor(instrument);
            }
            if (IsCreatingInstrument)
            {
                if (!string.IsNullOrWhiteSpace(NewInstrumentUnit))
                {
                    return "Вступительный остаток, " + NewInstrumentUnit.Trim();
                }
                return "Вступительный остаток (в единицах инструмента)";
            }
            return "Вступительный остаток";
        }
    }

    /// <summary>Header for the add/edit account form.</summary>
    public string AccountFormHeader => IsAccountEditing ? "Изменение счёта" : "Новый счёт";

    /// <summary>"Добавить" vs. "Сохранить", with the commit hotkey hint.</summary>
    public string AccountSaveLabel => Shortcuts.WithCommit(IsAccountEditing ? "Сохранить" : "Добавить");

    /// <summary>
    /// A blank symbol falls back to the name, so an instrument without a unit still gets a label.
    /// </summary>
    private static string LabelFor(Instrument i) =>
        string.IsNullOrWhiteSpace(i.Symbol) ? i.Name : i.Symbol;

    /// <summary>
    /// Decides the Kind of an instrument created inline from the chosen account type; Brokerage,
    /// EWallet and any other type map to Other.
    /// </summary>
    private static InstrumentKind KindFor(AccountType t) => t switch
    {
        AccountType.MetalAccount => InstrumentKind.Metal,
        AccountType.CryptoWallet => InstrumentKind.Crypto,
        _ => InstrumentKind.Other,
    };

    /// <summary>Saves a new account, or applies the form's fields to the account currently being edited. Editing never changes an account's currency or opening balance.</summary>
    [RelayCommand]
    private void SaveAccount()
    {
        // Cleared first so a message from an earlier attempt doesn't outlive a successful save.
        Error = null;
        if (string.IsNullOrWhiteSpace(NewName))
        {
            Error = "Укажите название счёта.";
            return;
        }
        try
        {
            // Parsed before the branch because both editing and creating store the spread.
            if (!TryParseSpreadPercent(out var spreadPercent))
            {
                Error = "Спред — число процентов от 0 до 100.";
                return;
            }

            // Editing writes only name, type, on-budget flag and spread; currency, instrument and
            // opening balance stay as they were.
            if (_editingId is Guid id)
            {
                // The throw lands in the catch below, which shows the message as Error.
                var account = _session.Accounts.GetById(id) ?? throw new InvalidOperationException("Счёт не найден.");
                account.Name = NewName.Trim();
                account.Type = NewType.Value;
                account.OnBudget = NewOnBudget;
                account.SpreadPercent = account.IsInstrumentDenominated ? spreadPercent : null; // spread only applies to instrument-denominated accounts
                _session.Accounts.Update(account);
            }
            else
            {
                // Commas are accepted as decimal separators, so "12,5" parses as 12.5.
                if (!TryParseDecimal(NewOpeningBalance, out var opening))
                {
                    Error = "Вступительный остаток — некорректное число.";
                    return;
                }

                // Starts from an existing instrument; the create-new option has none, so
                // TryCreateInstrument supplies it below.
                Instrument? createdInstrument = SelectedDenomination?.Instrument;
                // TryCreateInstrument sets Error itself, so nothing more is needed before
                // returning.
                if (IsCreatingInstrument && !TryCreateInstrument(out createdInstrument))
                {
                    return;
                }

                // An instrument account takes the instrument's quote currency; only plain accounts
                // use the picked currency.
                var currencyCode = createdInstrument?.CurrencyCode ?? NewCurrency.Code;
                // Quantities round to the instrument's decimals and money to the currency's, so
                // with 4 decimals an entered 12.345678 is stored with four places.
                var openingQuantity = createdInstrument is null
                    ? MoneyMath.Round(opening, currencyCode)
                    : MoneyMath.Round(opening, createdInstrument.QuantityDecimals);
                _session.Accounts.Add(new Account
                {
                    Name = NewName.Trim(),
                    Type = NewType.Value,
                    CurrencyCode = currencyCode, // never editable after the fact
                    InstrumentId = createdInstrument?.Id,
                    OpeningBalance = openingQuantity, // in the instrument's own unit when denominated in an instrument
                    SpreadPercent = createdInstrument is not null ? spreadPercent : null,
                    OpeningDate = DateOnly.FromDateTime(DateTime.Today),
                    OnBudget = NewOnBudget,
                });
            }

            // ResetForm runs before Reload so the rebuilt pickers keep the plain option; Reload
            // also brings a just-created instrument into the denomination list.
            ResetForm();
            Reload();
        }
        catch (Exception ex)
        {
            // Repository failures, including an instrument that was added before the account,
            // surface here as the form's error text.
            Error = ex.Message;
        }
    }

    /// <summary>Validates and creates the inline "new instrument" row before an account references it — returns false (with <see cref="Error"/> set) on any bad input.</summary>
    private bool TryCreateInstrument(out Instrument? instrument)
    {
        // Null until validation passes, so every false return leaves the out value null.
        instrument = null;
        if (string.IsNullOrWhiteSpace(NewInstrumentName))
        {
            Error = "Укажите название инструмента (например, «Золото»).";
            return false;
        }
        // Whitespace around the number is trimmed; "9" or "-1" fail the range check.
        if (!int.TryParse(NewInstrumentDecimals.Trim(), out var decimals) || decimals is < 0 or > 8)
        {
            Error = "Точность инструмента — целое число от 0 до 8 знаков.";
            return false;
        }

        decimal? rate = null;
        // Blank rate text is allowed and simply stores no rate.
        if (!string.IsNullOrWhiteSpace(NewInstrumentRate))
        {
            if (!TryParseDecimal(NewInstrumentRate, out var r) || r < 0)
            {
                Error = "Текущий курс — неотрицательное число.";
                return false;
            }
            rate = r;
        }

        // A blank unit leaves Symbol null, so labels fall back to the name.
        var newInstrument = new Instrument
        {
            Name = NewInstrumentName.Trim(),
            Symbol = string.IsNullOrWhiteSpace(NewInstrumentUnit) ? null : NewInstrumentUnit.Trim(),
            CurrencyCode = NewInstrumentCurrency.Code,
            QuantityDecimals = decimals,
            Kind = KindFor(NewType.Value),
        };
        _session.Instruments.Add(newInstrument); // failures propagate up to SaveAccount's own catch
        // The rate is dated today and marked manual, so the valuation can price the account from
        // its first day.
        if (rate is decimal r2)
        {
            _session.Instruments.UpsertRate(newInstrument.Id, new InstrumentRate(DateOnly.FromDateTime(DateTime.Today), r2, RateSource.Manual));
        }
        instrument = newInstrument;
        return true;
    }

    /// <summary>Loads an account into the form for editing and switches the card's header/button to "Сохранить"/"Изменение счёта".</summary>
    [RelayCommand]
    private void EditAccount(AccountRowViewModel row)
    {
        // A row whose account no longer exists leaves the form untouched.
        var account = _session.Accounts.GetById(row.Id);
        if (account is null)
        {
            return;
        }
        _editingId = account.Id;
        NewName = account.Name;
        // A type absent from the picker, such as a premium type in a non-premium book, gets an
        // option appended so the picker can show it; the next RebuildOptions drops it again.
        var type = AccountTypes.FirstOrDefault(t => t.Value == account.Type);
        if (type is null)
        {
            type = new AccountTypeOption(account.Type, LabelFor(account.Type));
            AccountTypes.Add(type);
        }
        NewType = type;
        NewCurrency = CurrencyInfo.Get(account.CurrencyCode);
        NewOnBudget = account.OnBudget;
        // Picks the account's instrument option so the instrument-related flags and placeholder
        // match the account.
        SelectedDenomination = FindDenominationOption(account);
        // Written with the invariant culture so TryParseDecimal, which also uses it, reads the
        // same value back.
        SpreadPercent = account.SpreadPercent?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        FixDateText = DateTime.Now.ToString(FixDateFormat, CultureInfo.CurrentCulture);
        FixBalanceAmount = "";
        // Needed because _editingId changed without going through a generated property.
        RefreshAccountFormState();
    }

    /// <summary>
    /// Only a missing instrument gets a new option here, so repeated edits reuse the option the
    /// first call added.
    /// </summary>
    private InstrumentDenominationOption FindDenominationOption(Account account)
    {
        if (account.InstrumentId is Guid instrumentId)
        {
            var match = InstrumentDenominations.FirstOrDefault(o => o.Instrument?.Id == instrumentId);
            if (match is null)
            {
                // Instrument isn't in the loaded list — add an option so the account's denomination still has a label.
                var instrument = _session.Instruments.GetById(instrumentId);
                match = new InstrumentDenominationOption(instrument, instrument is not null ? $"{instrument.Name} ({LabelFor(instrument)})" : "инструмент", false);
                InstrumentDenominations.Add(match);
            }
            return match;
        }
        // RebuildOptions always inserts the plain currency option first, so this lookup finds it.
        return InstrumentDenominations.FirstOrDefault(o => o.Instrument is null)!; // regular currency-denominated account
    }

    /// <summary>Clears the form back to its just-opened state (used after a successful save and when "Отмена" is pressed).</summary>
    [RelayCommand]
    private void CancelAccountEdit() => ResetForm();

    /// <summary>
    /// Also the target of CancelAccountEdit, so cancelling and a successful save leave the same
    /// form.
    /// </summary>
    private void ResetForm()
    {
        _editingId = null;
        NewName = "";
        // NewType/NewCurrency left as-is — they're general defaults, not per-account data worth resetting.
        NewOpeningBalance = "0";
        NewOnBudget = true;
        // The create-new item also has a null Instrument, hence the IsCreateNew check to land on
        // the plain option.
        SelectedDenomination = InstrumentDenominations.FirstOrDefault(o => o is not null && o.Instrument is null && !o.IsCreateNew)!; // back to plain "Валюта (обычный счёт)"
        SpreadPercent = "";
        NewInstrumentName = "";
        NewInstrumentUnit = "";
        NewInstrumentCurrency = CurrencyInfo.Get(_session.BaseCurrencyCode);
        NewInstrumentDecimals = "4";
        NewInstrumentRate = "";
        Error = null;
        RefreshAccountFormState();
    }

    /// <summary>
    /// These properties depend on _editingId or the edited account's archive flag, neither of which
    /// raises change notifications by itself.
    /// </summary>
    private void RefreshAccountFormState()
    {
        OnPropertyChanged(nameof(IsAccountEditing));
        OnPropertyChanged(nameof(IsCreating));
        OnPropertyChanged(nameof(ShowCurrencyPicker));
        OnPropertyChanged(nameof(AccountFormHeader));
        OnPropertyChanged(nameof(AccountSaveLabel));
        OnPropertyChanged(nameof(EditedArchiveLabel));
        OnPropertyChanged(nameof(EditedArchiveIcon));
    }

    /// <summary>
    /// The exact pattern is tried first; a general parse in the current culture lets other readable
    /// date texts through as well.
    /// </summary>
    private bool TryParseFixDate(out DateTime result)
    {
        var text = (FixDateText ?? "").Trim();
        return DateTime.TryParseExact(text, FixDateFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out result)
            || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);
    }

    /// <summary>Shifts <see cref="FixDateText"/> by the given number of days. Unparseable text starts from today.</summary>
    public void NudgeFixDate(int days)
    {
        // A negative count moves back; unparseable text is first replaced by the current date and
        // then shifted.
        var current = (TryParseFixDate(out var parsed) ? parsed : DateTime.Now).AddDays(days);
        FixDateText = current.ToString(FixDateFormat, CultureInfo.CurrentCulture);
    }

    /// <summary>"Зафиксировать остаток" on the edit card: posts an adjustment for the difference between the entered balance and the edited account's balance on the chosen date.</summary>
    [RelayCommand]
    private void FixBalance()
    {
        // Runs only while an account is being edited; otherwise the command silently does nothing.
        Error = null;
        if (_editingId is not Guid id || _session.Accounts.GetById(id) is not { } account)
        {
            return;
        }

        // Comma or dot both work as the decimal separator.
        if (!TryParseDecimal(FixBalanceAmount, out var target))
        {
            Error = "Остаток — некорректное число.";
            return;
        }
        // The target is rounded to the account's minor units (an instrument's quantity decimals)
        // before comparing, so extra typed digits can't create a tiny adjustment.
        target = account.InstrumentId is Guid instrumentId && _session.Instruments.GetById(instrumentId) is { } instrument
            ? MoneyMath.Round(target, instrument.QuantityDecimals)
            : MoneyMath.Round(target, account.CurrencyCode);

        if (!TryParseFixDate(out var parsed))
        {
            Error = "Дата в формате дд.ММ.гггг.";
            return;
        }
        // The picked date is anchored at the current time of day rather than at midnight.
        var local = parsed.Date + DateTime.Now.TimeOfDay;
        // The local time is converted to UTC through the machine's offset, while the balance check
        // below uses the local calendar day.
        var timestampUtc = new DateTimeOffset(local).UtcDateTime;
        var day = DateOnly.FromDateTime(local);
        // For a target of 1000 and a balance of 950 on that day, delta is 50; a target of 900
        // gives -50.
        var delta = target - _session.Accounts.GetBalanceOn(id, day, false);
        // A zero delta posts nothing; the message names the date and the already matching amount.
        if (delta == 0)
        {
            Error = $"Остаток на {day:dd.MM.yyyy} уже равен {FormatMoney(target, account.CurrencyCode)}.";
            return;
        }
        // The adjustment is valued in the base currency: instrument accounts through the valuation
        // service, plain accounts through the currency rate on the same day.
        _session.Transactions.Add(new Transaction
        {
            Type = TransactionType.BalanceAdjustment,
            DateUtc = timestampUtc,
            AccountId = id,
            Amount = delta,
            BaseAmount = account.IsInstrumentDenominated
                ? _valuation.ValueBaseOn(account, delta, day)
                : ToBaseAmount(delta, account.CurrencyCode, day),
            Comment = "Фиксация остатка из карточки счёта",
        });
        // Only the amount is cleared; the form stays on the edited account so more fixes can
        // follow.
        FixBalanceAmount = "";
        Reload();
    }

    /// <summary>
    /// False while creating or when the edited account can't be found.
    /// </summary>
    private bool IsEditedAccountArchived() =>
        _editingId is Guid id && (_session.Accounts.GetById(id)?.IsArchived ?? false);

    public string EditedArchiveLabel => IsEditedAccountArchived() ? "Вернуть из архива" : "В архив";

    public string EditedArchiveIcon => IsEditedAccountArchived() ? "🗑↑" : "🗑↓";

    /// <summary>Archives the edited account, or brings it back from the archive.</summary>
    [RelayCommand]
    private void ToggleArchiveEdited()
    {
        // Same guard as FixBalance: no edited account, no action.
        if (_editingId is not Guid id || _session.Accounts.GetById(id) is not { } account)
        {
            return;
        }
        _session.Accounts.SetArchived(id, !account.IsArchived);
        // The form is reset after toggling, so the card closes and the edit mode ends.
        ResetForm();
        Reload();
    }

    /// <summary>Rebuilds the pickers and the account list: currency accounts first (base currency on top), then instrument accounts.</summary>
    public void Reload()
    {
        // The premium flag can differ between reloads, so its bindings are refreshed before the
        // options are rebuilt from it.
        OnPropertyChanged(nameof(IsPremium));
        RebuildOptions();
        Accounts.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var baseCode = _session.BaseCurrencyCode;
        // Archived accounts are included only when ShowArchived is on.
        var all = _session.Accounts.GetAll(ShowArchived);

        // Accounts in the base currency come first because true sorts above false in descending
        // order; with base EUR, EUR accounts precede USD ones, then names sort within each
        // currency.
        var currencyAccounts = all
            .Where(a => !a.IsInstrumentDenominated)
            .OrderByDescending(a => a.CurrencyCode == baseCode)
            .ThenBy(a => a.CurrencyCode, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase);

        // An account whose instrument can't be found sorts with an empty name, which puts it at
        // the top of the group.
        var instrumentAccounts = all
            .Where(a => a.IsInstrumentDenominated)
            .Select(a => (Account: a, Instrument: _session.Instruments.GetById(a.InstrumentId!.Value)))
            .OrderBy(x => x.Instrument?.Name ?? "", StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Account.Name, StringComparer.CurrentCultureIgnoreCase);

        // Only the first row of each group carries a header, and a group with no accounts shows
        // none.
        var first = true;
        foreach (var account in currencyAccounts)
        {
            var row = BuildRow(account, null, today);
            if (first)
            {
                row.GroupHeader = "Валютные счета";
                first = false;
            }
            Accounts.Add(row);
        }

        first = true;
        foreach (var (account, instrument) in instrumentAccounts)
        {
            var row = BuildRow(account, instrument, today);
            if (first)
            {
                row.GroupHeader = "Инструментальные счета";
                first = false;
            }
            Accounts.Add(row);
        }
    }

    private AccountRowViewModel BuildRow(Account account, Instrument? instrument, DateOnly today)
    {
        // The balance is in the account's own unit: currency for plain accounts, instrument
        // quantity otherwise.
        var balance = _session.Accounts.GetBalance(account.Id, false);
        string? valueHint = null;
        if (account.IsInstrumentDenominated)
        {
            // A unit value in the base currency must exist before an estimate is shown; otherwise
            // the hint says which rate is missing.
            valueHint = _valuation.UnitValueBase(account, today).HasValue
                ? "≈ " + FormatMoney(_valuation.ValueBaseOn(account, balance, today), _session.BaseCurrencyCode)
                : MissingRateHint(account, today);
        }
        return new AccountRowViewModel(account, balance, LabelFor(account.Type), instrument, valueHint);
    }

    /// <summary>
    /// With no instrument rate on that day the instrument is blamed; if that rate exists, the
    /// conversion from the quote currency must be what failed.
    /// </summary>
    private string MissingRateHint(Account account, DateOnly on)
    {
        var hasInstrumentRate = account.InstrumentId is Guid instrumentId
            && _session.Instruments.GetRateOn(instrumentId, on) is not null;
        if (!hasInstrumentRate)
        {
            return "курс инструмента не задан";
        }
        return "нет курса валюты котировки — задайте в «Курсах»";
    }

    private void RebuildOptions()
    {
        // The type and instrument picks are remembered by value and id, because clearing the
        // collections would otherwise lose them.
        var selectedType = NewType?.Value;
        AccountTypes.Clear();
        foreach (var opt in AccountTypeOptions)
        {
            AccountTypes.Add(opt);
        }
        if (IsPremium)
        {
            foreach (var opt in PremiumAccountTypeOptions)
            {
                AccountTypes.Add(opt);
            }
        }
        // A remembered premium type that no longer appears falls back to the first entry, Cash.
        NewType = AccountTypes.FirstOrDefault(t => t.Value == selectedType) ?? AccountTypes[0];

        var selectedInstrumentId = SelectedDenomination?.Instrument?.Id;
        InstrumentDenominations.Clear();
        // Always present, so FindDenominationOption and ResetForm can rely on finding it.
        InstrumentDenominations.Add(new InstrumentDenominationOption(null, "Валюта (обычный счёт)", false));
        if (IsPremium)
        {
            foreach (var instrument in _session.Instruments.GetAll(false))
            {
                InstrumentDenominations.Add(new InstrumentDenominationOption(instrument, $"{instrument.Name} ({LabelFor(instrument)})", false));
            }
            InstrumentDenominations.Add(new InstrumentDenominationOption(null, "➕ Создать инструмент…", true));
        }
        // Options with a null Instrument match only when no instrument was selected, and the plain
        // option comes first, so a create-new selection returns to the plain option after a
        // rebuild.
        SelectedDenomination = InstrumentDenominations.FirstOrDefault(o => o.Instrument is null
            ? selectedInstrumentId is null
            : o.Instrument.Id == selectedInstrumentId) ?? InstrumentDenominations[0];
    }

    /// <summary>
    /// Plain currency amounts convert with the rate for the given day and round to the base
    /// currency, e.g. 10 at a rate of 90.5 gives 905.
    /// </summary>
    private decimal ToBaseAmount(decimal amount, string currencyCode, DateOnly on)
    {
        if (currencyCode == _session.BaseCurrencyCode)
        {
            return amount;
        }
        var rate = _session.Rates.GetForConversion(currencyCode, on);
        if (rate is not null)
        {
            return MoneyMath.Round(amount * rate.RateToBase, _session.BaseCurrencyCode);
        }
        return amount;
    }

    /// <summary>
    /// The currency's minor units set the decimals, so 2 minor units format 1234.5 with two
    /// decimals in the current culture, followed by the code.
    /// </summary>
    private static string FormatMoney(decimal amount, string currencyCode) =>
        amount.ToString("N" + CurrencyInfo.Get(currencyCode).MinorUnits, CultureInfo.CurrentCulture) + " " + currencyCode;

    /// <summary>
    /// Commas become dots before an invariant-culture parse, so both "3,75" and "3.75" read as
    /// 3.75.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>Empty text means no spread; otherwise a percentage from 0 to 100.</summary>
    private bool TryParseSpreadPercent(out decimal? spreadPercent)
    {
        // Null is the result for empty text and for failed parses.
        spreadPercent = null;
        if (string.IsNullOrWhiteSpace(SpreadPercent))
        {
            return true;
        }
        // "1,5" is accepted as 1.5; "150" or "-2" are rejected.
        if (!TryParseDecimal(SpreadPercent, out var value) || value < 0 || value > 100)
        {
            return false;
        }
        spreadPercent = value;
        return true;
    }

    /// <summary>
    /// Toggling the checkbox rebuilds the list with or without archived accounts.
    /// </summary>
    partial void OnShowArchivedChanged(bool value) => Reload();

    /// <summary>
    /// Every property derived from the denomination choice is refreshed so checkboxes, pickers and
    /// placeholder follow the selection.
    /// </summary>
    partial void OnSelectedDenominationChanged(InstrumentDenominationOption? value)
    {
        OnPropertyChanged(nameof(IsInstrumentDenominated));
        OnPropertyChanged(nameof(ShowOnBudgetOption));
        OnPropertyChanged(nameof(IsCreatingInstrument));
        OnPropertyChanged(nameof(ShowCurrencyPicker));
        OnPropertyChanged(nameof(OpeningBalancePlaceholder));
    }

    /// <summary>
    /// The placeholder shows the typed unit while an instrument is being created, so it must
    /// refresh with each keystroke.
    /// </summary>
    partial void OnNewInstrumentUnitChanged(string value) => OnPropertyChanged(nameof(OpeningBalancePlaceholder));
}
