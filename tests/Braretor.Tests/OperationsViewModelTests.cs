/*
 * Connects the desktop view models as the shell does and drives them only through form properties
 * and commands. Book creates a RUB card holding 1000 and a USD account via AccountsViewModel and
 * links the accounts page to a shared TransactionsViewModel. Tests post through the journal,
 * dashboard and day review, then check view-model state and balances read straight from the
 * session. Reload or ReloadAll is called before a view model must show data written elsewhere.
 */
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.ViewModels;

namespace Braretor.Tests;

/// <summary>Счета, операции, обзор и разбор дня — через модели разделов, соединённые как в оболочке.</summary>
public class OperationsViewModelTests
{
    /// <summary>
    /// Holds one test's session and its two connected view models, and disposes the session before
    /// the temporary book.
    /// </summary>
    private sealed class Book : IDisposable
    {
        private readonly TestBook _book = new();
        public readonly BookSession S;
        public readonly AccountsViewModel Accounts;
        public readonly TransactionsViewModel Tx;
        public readonly Guid Card, Usd;

        /// <summary>Книга в RUB, два счёта из формы «Счета» (карта 1000 RUB, USD) и журнал, подписанный как в оболочке.</summary>
        public Book()
        {
            S = _book.CreateSession();
            Accounts = new AccountsViewModel(S);
            Accounts.NewName = "Карта";
            Accounts.NewOpeningBalance = "1000";
            // The second account is entered in the same form after the first save. It later has
            // exactly the 5.5 transferred to it, so saving cleared the opening-balance field.
            Accounts.SaveAccountCommand.Execute(null);
            Accounts.NewName = "Доллары";
            Accounts.NewCurrency = CurrencyInfo.Get("USD");
            Accounts.SaveAccountCommand.Execute(null);
            Card = Accounts.Accounts.Single(r => r.Name == "Карта").Id;
            Usd = Accounts.Accounts.Single(r => r.Name == "Доллары").Id;
            Tx = new TransactionsViewModel(S);
            // Mirrors the shell's handling: reload the journal, filter it to the account and start
            // a new operation on it.
            Accounts.OpenJournalRequested += id =>
            {
                Tx.ReloadAll();
                Tx.SetAccountFilter(id);
                Tx.StartNewForAccount(id);
            };
        }

        public decimal Balance(Guid id) => S.Accounts.GetBalance(id);

        /// <summary>Заполняет форму операции; статья — первая подходящая, если она нужна.</summary>
        public void Fill(string type, Guid account, string amount, bool category = true, string? comment = null)
        {
            Tx.FormType = Tx.FormTypes.First(t => t.Label == type);
            Tx.FormAccount = Tx.ActiveAccounts.First(a => a.Id == account);
            Tx.FormAmount = amount;
            Tx.FormComment = comment;
            // A category is chosen only when the form shows one, so types without categories are
            // left untouched.
            if (category && Tx.ShowCategory)
                Tx.FormCategory = Tx.FormCategories[0];
        }

        public void Save(string? expectedError = null)
        {
            Tx.SaveCommand.Execute(null);
            // A null expected error means the save must succeed.
            Assert.Equal(expectedError, Tx.Error);
        }

        public void Dispose()
        {
            S.Dispose();
            _book.Dispose();
        }
    }

    [Fact]
    public void AccountsPage_CreatesEditsFixesArchives_AndHidesPremiumTypes()
    {
        using var b = new Book();
        var vm = b.Accounts;
        // Without premium the metal account type is hidden and the denomination list has a single
        // entry, with no create-new option.
        Assert.DoesNotContain(vm.AccountTypes, t => t.Value == AccountType.MetalAccount);
        Assert.Single(vm.InstrumentDenominations);
        Assert.Equal(["Карта", "Доллары"], vm.Accounts.Select(r => r.Name));
        Assert.Equal("Валютные счета", vm.Accounts[0].GroupHeader);
        // Balance text is the current-culture N2 format followed by the currency code.
        Assert.Equal(1000m.ToString("N2") + " RUB", vm.Accounts[0].BalanceText);

        // The form is empty after the two saves in Book, so saving now fails on the missing name.
        vm.SaveAccountCommand.Execute(null);
        Assert.Equal("Укажите название счёта.", vm.Error);

        vm.EditAccountCommand.Execute(vm.Accounts[0]);
        Assert.True(vm.IsAccountEditing);
        vm.FixBalanceAmount = "abc";
        vm.FixBalanceCommand.Execute(null);
        Assert.Equal("Остаток — некорректное число.", vm.Error);
        vm.FixBalanceAmount = "1000";
        vm.FixBalanceCommand.Execute(null);
        // A target equal to the current 1000 is refused with a message and posts nothing. The
        // single adjustment found below comes from the 820 target.
        Assert.StartsWith("Остаток на ", vm.Error);
        vm.FixBalanceAmount = "820";
        vm.FixBalanceCommand.Execute(null);
        Assert.Equal(820m, b.Balance(b.Card));
        // The adjustment is the difference from the current balance: 820 − 1000 = −180.
        Assert.Equal(-180m, b.S.Transactions.Query(new TransactionFilter { Type = TransactionType.BalanceAdjustment }).Single().Amount);

        vm.NewName = "Карта банка";
        vm.SaveAccountCommand.Execute(null);
        Assert.False(vm.IsAccountEditing);
        vm.EditAccountCommand.Execute(vm.Accounts.Single(r => r.Id == b.Card));
        vm.ToggleArchiveEditedCommand.Execute(null);
        Assert.DoesNotContain(vm.Accounts, r => r.Id == b.Card);
        vm.ShowArchived = true;
        var archived = vm.Accounts.Single(r => r.Id == b.Card);
        Assert.Equal(("Карта банка", true), (archived.Name, archived.IsArchived));
        Guid? opened = null;
        vm.OpenJournalRequested += id => opened = id;
        vm.RequestOpenJournal(archived);
        // An archived account does not raise the journal request.
        Assert.Null(opened);

        b.S.Settings.PremiumEnabled = true;
        vm.Reload();
        Assert.Contains(vm.AccountTypes, t => t.Value == AccountType.MetalAccount);
        Assert.Contains(vm.InstrumentDenominations, o => o.IsCreateNew);

        var gold = new Instrument { Name = "Золото", CurrencyCode = "RUB", QuantityDecimals = 4 };
        b.S.Instruments.Add(gold);
        b.S.Instruments.UpsertRate(gold.Id, new InstrumentRate(DateOnly.FromDateTime(DateTime.Today), 100m));
        var grams = new Account { Name = "Граммы", Type = AccountType.MetalAccount, CurrencyCode = "RUB", InstrumentId = gold.Id };
        b.S.Accounts.Add(grams);
        vm.Reload();
        vm.EditAccountCommand.Execute(vm.Accounts.Single(r => r.Id == grams.Id));
        vm.FixBalanceAmount = "1,2345";
        vm.FixBalanceCommand.Execute(null);
        var fix = b.S.Transactions.Query(new TransactionFilter { AccountId = grams.Id }).Single();
        // For the metal account the target is a quantity, 1.2345, within the instrument's four
        // decimals. Its base amount is quantity times today's rate: 1.2345 × 100 = 123.45.
        Assert.Equal((1.2345m, 123.45m), (fix.Amount, fix.BaseAmount));
    }

    [Fact]
    public void Journal_SavesExpenseIncomeTransferAndAdjustment_FromAnAccountsJournal()
    {
        using var b = new Book();
        b.Accounts.RequestOpenJournal(b.Accounts.Accounts.Single(r => r.Id == b.Card));
        Assert.Equal(b.Card, b.Tx.FilterAccount?.Id);
        Assert.Equal(b.Card, b.Tx.FormAccount?.Id);

        b.Fill("Расход", b.Card, "250", category: false);
        b.Save("Выберите статью.");
        b.Tx.FormCategory = b.Tx.FormCategories[0];
        b.Save();
        // 1000 − 250 = 750, and the journal's account list shows the same balance.
        Assert.Equal(750m, b.Balance(b.Card));
        Assert.Equal(750m.ToString("N2") + " RUB", b.Tx.ActiveAccounts.Single(a => a.Id == b.Card).BalanceText);
        Assert.Single(b.Tx.Rows);

        b.Fill("Доход", b.Card, "100");
        b.Save();
        b.Fill("Перевод", b.Card, "-5");
        b.Save("Сумма — положительное число.");
        b.Fill("Перевод", b.Card, "500");
        b.Tx.FormToAccount = b.Tx.ActiveAccounts.First(a => a.Id == b.Usd);
        Assert.True(b.Tx.CanEditToAmount);
        // A transfer to another currency is refused until the received amount is given.
        b.Save("Перевод в другой номинал (валюту/инструмент): укажите зачисляемую сумму.");
        b.Tx.FormToAmount = "5,5";
        b.Save();
        // After the +100 income the card had 850. Sending 500 leaves 350, and the USD account
        // receives the separately entered 5.5.
        Assert.Equal((350m, 5.5m), (b.Balance(b.Card), b.Balance(b.Usd)));
        // In the card's journal a transfer out shows a Unicode minus sign and the source currency.
        Assert.Equal("−" + 500m.ToString("N2") + " RUB", b.Tx.Rows.First(r => r.Type == TransactionType.Transfer).AmountText);

        // A balance fixation takes its value from FormTargetBalance, so the amount field is left
        // empty.
        b.Fill("Фиксация остатка", b.Usd, "");
        b.Tx.FormTargetBalance = "7";
        b.Save();
        Assert.Equal(7m, b.Balance(b.Usd));
        b.Accounts.Reload();
        Assert.Equal(7m.ToString("N2") + " USD", b.Accounts.Accounts.Single(r => r.Id == b.Usd).BalanceText);

        // An existing +50 adjustment at the last second of today, local time, raises the card from
        // 350 to 400.
        var late = new Transaction { Type = TransactionType.BalanceAdjustment, AccountId = b.Card, Amount = 50m, BaseAmount = 50m,
            DateUtc = DateTime.Today.AddDays(1).AddSeconds(-1).ToUniversalTime() };
        b.S.Transactions.Add(late);
        b.Tx.ReloadAll();
        b.Tx.EditCommand.Execute(b.Tx.Rows.Single(r => r.Id == late.Id));
        b.Tx.FormTargetBalance = "300";
        b.Save();
        // Editing that adjustment to a target of 300 recalculates it, so the card ends at 300
        // rather than 300 plus the old 50.
        Assert.Equal(300m, b.Balance(b.Card));
    }

    [Fact]
    public void Journal_BorrowsFromANewPartyAndRepaysPart()
    {
        using var b = new Book();
        b.Fill("Взять в долг", b.Card, "1000");
        b.Save("Выберите контрагента.");
        b.Tx.RequestNewDebtPartyCommand.Execute(null);
        // Requesting a new party with an empty name fails. With a name, it asks for confirmation
        // before the party is created.
        Assert.Equal("Укажите имя контрагента.", b.Tx.Error);
        b.Tx.NewDebtPartyName = "Пётр";
        b.Tx.RequestNewDebtPartyCommand.Execute(null);
        Assert.True(b.Tx.AskNewDebtParty);
        b.Tx.ConfirmNewDebtPartyCommand.Execute(null);
        Assert.Equal("Пётр", b.Tx.FormDebtParty?.Name);
        b.Save();
        // Borrowing adds money to the card: 1000 + 1000 = 2000.
        Assert.Equal(2000m, b.Balance(b.Card));

        b.Fill("Возврат долга", b.Card, "400");
        b.Tx.FormDebtParty = b.Tx.DebtParties.Single();
        Assert.Equal(DebtDirection.Borrowed, b.Tx.FormDebt?.Direction);
        // The party's debt is borrowed, so repaying it takes money out: 2000 − 400 = 1600.
        Assert.True(b.Tx.IsDebtMoneyOut);
        b.Save();
        Assert.Equal(1600m, b.Balance(b.Card));
        var status = new DebtService(b.S).GetStatuses().Single();
        // Of the 1000 borrowed, 600 remains after repaying 400. The journal lists the repayment
        // above the borrowing.
        Assert.Equal((1000m, 600m), (status.Debt.Amount, status.Remaining));
        Assert.Equal(["Возврат долга", "Взять в долг"], b.Tx.Rows.Select(r => r.CategoryName));
    }

    [Fact]
    public void Journal_PlansNextMonth_FiltersSearches_AndReordersADay()
    {
        using var b = new Book();
        b.Fill("Расход", b.Card, "10", comment: "кофе");
        b.Save();
        b.Fill("Расход", b.Card, "20", comment: "обед");
        b.Save();
        b.Fill("Доход", b.Usd, "30");
        b.Save();
        Assert.Equal(3, b.Tx.Rows.Count);

        var coffee = b.Tx.Rows.Single(r => r.Comment == "кофе");
        b.Tx.EditCommand.Execute(coffee);
        Assert.True(b.Tx.IsEditing);
        // Planning the edited coffee expense for next month makes it appear as a single planned
        // row under the next-month filter.
        b.Tx.PlanNextMonthCommand.Execute(null);
        b.Tx.DateFilter = b.Tx.DateFilters.First(d => d.Preset == DatePreset.NextMonth);
        Assert.True(b.Tx.Rows.Single().IsPlanned);
        // The card balance is still 1000 − 10 − 20 = 970.
        Assert.Equal(970m, b.Balance(b.Card));

        b.Tx.ClearFiltersCommand.Execute(null);
        b.Tx.FilterType = b.Tx.FilterTypes.First(f => f.Value == TransactionType.Income);
        Assert.Equal(b.Usd, b.S.Transactions.GetById(b.Tx.Rows.Single().Id)!.AccountId);
        b.Tx.FilterType = b.Tx.FilterTypes[0];
        b.Tx.FilterAccount = b.Tx.FilterAccounts.First(f => f.Id == b.Card);
        // Filtered to the card, the two expenses remain and running-balance rows are shown.
        Assert.Equal(2, b.Tx.Rows.Count);
        Assert.True(b.Tx.ShowBalanceRows);
        b.Tx.SearchText = "обед";
        b.Tx.SearchCommand.Execute(null);
        Assert.Equal("обед", b.Tx.Rows.Single().Comment);

        b.Tx.SearchText = "";
        b.Tx.SearchCommand.Execute(null);
        var reversed = b.Tx.Rows.Select(r => r.Id).Reverse().ToList();
        // ReorderDay takes the day's ids in their new order, and the rows then follow it exactly.
        b.Tx.ReorderDay(reversed);
        Assert.Equal(reversed, b.Tx.Rows.Select(r => r.Id));

        b.Tx.DateFilter = b.Tx.DateFilters.First(d => d.Preset == DatePreset.Custom);
        Assert.True(b.Tx.ShowCustomPeriod);
        b.Tx.CustomTo = b.Tx.CustomFrom!.Value.AddDays(-1);
        b.Tx.ApplyCustomPeriodCommand.Execute(null);
        // A custom period that ends the day before it starts is refused with an error.
        Assert.Equal("Дата «по» не может быть раньше даты «с».", b.Tx.Error);
    }

    [Fact]
    public void Dashboard_OpensACategorysExpensesAndAnAccountsMonth()
    {
        using var b = new Book();
        b.Fill("Расход", b.Card, "40");
        b.Save();
        b.Fill("Расход", b.Card, "60");
        b.Tx.FormCategory = b.Tx.FormCategories[1];
        b.Save();
        b.Fill("Перевод", b.Card, "100");
        b.Tx.FormToAccount = b.Tx.ActiveAccounts.First(a => a.Id == b.Usd);
        b.Tx.FormToAmount = "1";
        b.Save();

        var dash = new DashboardViewModel(b.S);
        dash.OpenCategoryExpensesRequested += id =>
        {
            b.Tx.ReloadAll();
            b.Tx.ShowCategoryExpenses(id);
        };
        dash.OpenAccountJournalRequested += id =>
        {
            b.Tx.ReloadAll();
            b.Tx.ShowAccountMonth(id);
        };
        Assert.Equal(2, dash.Expenses.Count);
        // The dashboard lists two categories totalling 40 + 60 = 100. The 100 transfer is not
        // counted as an expense.
        Assert.Equal(100m.ToString("N2") + " RUB", dash.ExpenseText);

        var top = dash.Expenses[0];
        dash.OpenCategoryCommand.Execute(top);
        Assert.True(b.Tx.HasCategoryFilter);
        // Opening the top category filters the journal to that category's single expense.
        Assert.Equal(top.Name, b.Tx.Rows.Single().CategoryName);

        dash.OpenAccountCommand.Execute(dash.Accounts.Single(r => r.Id == b.Usd));
        Assert.False(b.Tx.HasCategoryFilter);
        // Opening the USD account's month clears the category filter and shows only the incoming
        // transfer.
        Assert.Equal(TransactionType.Transfer, b.Tx.Rows.Single().Type);
    }

    [Fact]
    public void DayReview_MovesByDayAndAccount_PostsAndOpensTheAccountsDay()
    {
        using var b = new Book();
        var day = new DayReviewViewModel(b.S);
        day.OpenJournalRequested += (id, d) =>
        {
            b.Tx.ReloadAll();
            b.Tx.ShowAccountDay(id, d);
        };
        day.SelectedRow = day.Rows.First(r => r.Id == b.Card);
        day.Amount = "100";
        day.PostCommand.Execute(null);
        // Posting an expense here also needs a category.
        Assert.Equal("Выберите статью.", day.Error);
        day.Category = day.Categories[0];
        day.PostCommand.Execute(null);
        Assert.Null(day.Error);
        // After a successful post the card is at 900 and the amount field is cleared for the next
        // entry.
        Assert.Equal((900m, ""), (b.Balance(b.Card), day.Amount));
        Assert.Equal("−" + 100m.ToString("N2") + " RUB", day.SelectedRow?.ChangeText);

        // Mode index 3 with a destination account set needs a received amount. From the USD
        // account to the RUB card, the post is refused without it.
        day.SetMode(3);
        day.PrevAccountCommand.Execute(null);
        Assert.Equal(b.Usd, day.SelectedRow?.Id);
        day.ToAccount = day.Rows.First(r => r.Id == b.Card);
        day.Amount = "10";
        Assert.True(day.NeedsToAmount);
        day.PostCommand.Execute(null);
        Assert.Equal("Перевод в другую валюту: укажите зачисляемую сумму.", day.Error);
        day.CycleModeCommand.Execute(null);
        Assert.Equal("Расход", day.Mode.Label);
        day.NextAccountCommand.Execute(null);

        day.PrevDayCommand.Execute(null);
        // On the previous day the card shows its opening 1000 and no change.
        Assert.Equal((1000m.ToString("N2") + " RUB", ""), (day.SelectedRow?.BalanceText, day.SelectedRow?.ChangeText));
        day.NextDayCommand.Execute(null);
        day.OpenJournalCommand.Execute(null);
        Assert.Equal(b.Card, b.Tx.FilterAccount?.Id);
        // The slice drops the leading sign and the trailing " RUB", leaving the N2 text of the
        // day's single 100 expense.
        Assert.Equal(100m.ToString("N2"), b.Tx.Rows.Single().AmountText[1..^4]);
    }
}
