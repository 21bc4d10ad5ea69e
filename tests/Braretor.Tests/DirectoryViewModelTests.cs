/*
 * Tests the directory screens for categories, counterparties, tags, debt parties and debts, plus
 * the currencies screen, each over a fresh TestBook session. Every test works only through bound
 * properties and commands, then checks both the view model's rows or error text and what the
 * session's repositories store. The currencies test belongs to the "cbr" collection because it
 * starts CbrStandIn.
 */
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.ViewModels;

namespace Braretor.Tests;

/// <summary>Справочники: разделы так, как их создаёт оболочка — <c>new XxxViewModel(session)</c>.</summary>
public class DirectoryViewModelTests
{
    [Fact]
    public void CategoriesTwoTreesTwoLevelsRenameAndArchive()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var vm = new CategoriesViewModel(s);
        // A null parent picks the top-level option, whose Id is null; otherwise the option is
        // found by its label. First throws if no option matches.
        void Add(string name, string? parent = null)
        {
            vm.NewName = name;
            vm.SelectedParent = vm.ParentOptions.First(p => parent is null ? p.Id is null : p.Label == parent);
            vm.SaveCommand.Execute(null);
        }
        CategoryRowViewModel Row(string name) => vm.Rows.Single(r => r.Name == name);

        Add("Дом");
        Add("Ремонт", "Дом");
        Assert.Equal((true, true), (Row("Дом").HasChildren, Row("Ремонт").IsChild));
        // A child row must come directly after its parent in the flat Rows list.
        Assert.Equal(vm.Rows.IndexOf(Row("Дом")) + 1, vm.Rows.IndexOf(Row("Ремонт")));
        var home = s.Categories.GetAll(CategoryKind.Expense).Single(c => c.Name == "Дом");
        Assert.Equal(home.Id, s.Categories.GetAll(CategoryKind.Expense).Single(c => c.Name == "Ремонт").ParentId);

        // Два уровня: статья с вложенными не уходит под другую.
        vm.EditCommand.Execute(Row("Дом"));
        // While "Дом" is being edited, it must not be offered as its own parent.
        Assert.DoesNotContain(vm.ParentOptions, p => p.Id == home.Id);
        // Putting a category that has children under another parent must produce an error and
        // leave its stored ParentId null.
        vm.SelectedParent = vm.ParentOptions[1];
        vm.SaveCommand.Execute(null);
        Assert.NotNull(vm.Error);
        Assert.Null(s.Categories.GetAll(CategoryKind.Expense).Single(c => c.Id == home.Id).ParentId);
        vm.CancelEditCommand.Execute(null);
        // After the edit is cancelled, a name made only of spaces is refused.
        vm.NewName = " ";
        vm.SaveCommand.Execute(null);
        Assert.Equal("Укажите название статьи.", vm.Error);

        // Switching to income lists only income categories, which is why the expense "Ремонт" is
        // absent further down.
        vm.SelectedKind = vm.KindOptions.Single(k => k.Value == CategoryKind.Income);
        Add("Аренда");
        vm.EditCommand.Execute(Row("Аренда"));
        Assert.True(vm.IsEditing);
        vm.NewName = "Аренда квартиры";
        vm.SaveCommand.Execute(null);
        Assert.False(vm.IsEditing);
        // Renaming keeps the category at the top level.
        Assert.Contains(s.Categories.GetAll(CategoryKind.Income), c => c.Name == "Аренда квартиры" && c.ParentId is null);
        Assert.DoesNotContain(vm.Rows, r => r.Name == "Ремонт");

        // This option must be the expense kind, since Row("Ремонт") needs that row to be listed.
        vm.SelectedKind = vm.KindOptions[0];
        vm.ToggleArchiveCommand.Execute(Row("Ремонт"));
        // An archived category disappears from GetAll and is shown in Rows only when ShowArchived
        // is set.
        Assert.DoesNotContain(s.Categories.GetAll(CategoryKind.Expense), c => c.Name == "Ремонт");
        vm.ShowArchived = true;
        Assert.True(Row("Ремонт").IsArchived);
    }

    [Fact]
    public void RecipientsNestReorderAndDeleteOnlyWhenUnused()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var vm = new CounterpartiesViewModel(s);
        void Add(string name, string? parent = null)
        {
            vm.NewName = name;
            vm.SelectedParent = vm.ParentOptions.First(p => parent is null ? p.Id is null : p.Label == parent);
            vm.SaveCommand.Execute(null);
        }
        CounterpartyRowViewModel Row(string name) => vm.Rows.Single(r => r.Name == name);
        string[] Names() => vm.Rows.Select(r => r.Name).ToArray();

        Add("Магазины");
        Add("Пятёрочка", "Магазины");
        Add("Аптека");
        Add("Кафе");
        // Children follow their parent, and the other rows keep the order they were added in.
        Assert.Equal(["Магазины", "Пятёрочка", "Аптека", "Кафе"], Names());
        // Collapsing hides the children; the second toggle opens them again before the moves
        // below.
        vm.ToggleExpandCommand.Execute(Row("Магазины"));
        Assert.Equal(["Магазины", "Аптека", "Кафе"], Names());
        vm.ToggleExpandCommand.Execute(Row("Магазины"));

        // Перетаскивание: перед строкой — к её соседям; перед вложенной — под её родителя.
        vm.MoveBefore(Row("Кафе").Id, Row("Магазины").Id);
        // After both moves the order is Кафе, Магазины, Аптека, Пятёрочка, and Аптека now has
        // Магазины as its stored parent.
        vm.MoveBefore(Row("Аптека").Id, Row("Пятёрочка").Id);
        Assert.Equal(["Кафе", "Магазины", "Аптека", "Пятёрочка"], Names());
        Assert.Equal(Row("Магазины").Id, s.Counterparties.GetById(Row("Аптека").Id)!.ParentId);
        // Moving a parent before a nested row would put it at a third level, so the move is
        // refused with an error.
        vm.MoveBefore(Row("Магазины").Id, Row("Аптека").Id);
        Assert.NotNull(vm.Error);

        var account = Ledger.Account(s, 100);
        var expense = Ledger.Op(TransactionType.Expense, account, 10);
        expense.CounterpartyId = Row("Кафе").Id;
        s.Transactions.Add(expense);
        // A counterparty used in an operation cannot be deleted.
        vm.DeleteCommand.Execute(Row("Кафе"));
        Assert.Contains("указан в операциях", vm.Error);
        // A counterparty with nested entries cannot be deleted either.
        vm.DeleteCommand.Execute(Row("Магазины"));
        Assert.Contains("вложенные", vm.Error);
        // Only the unused leaf is removed, and the earlier error is cleared, leaving three records
        // in storage.
        vm.DeleteCommand.Execute(Row("Пятёрочка"));
        Assert.Null(vm.Error);
        Assert.Equal(["Кафе", "Магазины", "Аптека"], Names());
        Assert.Equal(3, s.Counterparties.GetAll().Count);

        // Archiving is allowed even while the counterparty is used; the row is hidden but the
        // stored record remains, flagged as archived.
        vm.ToggleArchiveCommand.Execute(Row("Кафе"));
        Assert.DoesNotContain("Кафе", Names());
        Assert.True(s.Counterparties.GetById(expense.CounterpartyId!.Value)!.IsArchived);
    }

    [Fact]
    public void TagsAddRenameDeleteAndRefuseDuplicates()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var vm = new TagsViewModel(s);
        vm.NewName = "отпуск";
        vm.SaveCommand.Execute(null);
        vm.NewName = "дача";
        vm.SaveCommand.Execute(null);

        vm.EditCommand.Execute(vm.Rows.Single(r => r.Name == "отпуск"));
        Assert.True(vm.IsEditing);
        // Renaming a tag to a name that already exists is refused. A second Save with a free name
        // then completes the same edit.
        vm.NewName = "дача";
        vm.SaveCommand.Execute(null);
        Assert.Equal("Тег с таким именем уже есть.", vm.Error);
        vm.NewName = "море";
        vm.SaveCommand.Execute(null);
        Assert.False(vm.IsEditing);
        // Sorting makes the comparison independent of the order in which storage returns tags.
        Assert.Equal(["дача", "море"], s.Tags.GetAll().Select(t => t.Name).Order().ToArray());

        // Deleting takes two steps: a request followed by a confirmation.
        vm.RequestDeleteCommand.Execute(vm.Rows.Single(r => r.Name == "дача"));
        vm.ConfirmDeleteCommand.Execute(null);
        Assert.Equal(["море"], vm.Rows.Select(r => r.Name).ToArray());
        Assert.Single(s.Tags.GetAll());
    }

    [Fact]
    public void DebtPartiesAddRefuseDuplicateArchiveAndDelete()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var vm = new DebtPartiesViewModel(s);
        vm.NewName = "Пётр";
        vm.NewKind = vm.KindOptions[1];
        vm.SaveCommand.Execute(null);
        // The duplicate check ignores case and surrounding spaces, so " пётр " matches "Пётр", and
        // the error quotes the stored name.
        vm.NewName = " пётр ";
        vm.SaveCommand.Execute(null);
        Assert.Equal("Контрагент «Пётр» уже есть.", vm.Error);
        Assert.Equal(DebtPartyKind.Organization, s.Debts.GetParties().Single().Kind);

        vm.EditCommand.Execute(vm.Rows.Single());
        Assert.True(vm.IsEditing);
        vm.NewContact = "+7 900";
        vm.SaveCommand.Execute(null);
        Assert.False(vm.IsEditing);
        Assert.Equal("+7 900", s.Debts.GetParties().Single().Contact);

        // An archived party is listed only when ShowArchived is set, and it can still be deleted
        // from there. GetParties(true) includes archived parties, so an empty result shows it is
        // really gone.
        vm.ToggleArchiveCommand.Execute(vm.Rows.Single());
        Assert.Empty(vm.Rows);
        vm.ShowArchived = true;
        Assert.True(vm.Rows.Single().IsArchived);
        vm.RequestDeleteCommand.Execute(vm.Rows.Single());
        vm.ConfirmDeleteCommand.Execute(null);
        Assert.Empty(s.Debts.GetParties(true));

        // Долг в валюте входит в остаток контрагента в учётной валюте, по курсу.
        var usd = new Account { Name = "Доллары", Type = AccountType.Cash, CurrencyCode = "USD" };
        s.Accounts.Add(usd);
        var party = vm.CreateQuick("Анна");
        // A 10 USD loan carries a base amount of 777.70. After Reload, the party's balance must
        // show that stored base amount, signed, in RUB.
        new DebtService(s).OpenDebt(new Debt { PartyId = party.Id, Direction = DebtDirection.Lent, Amount = 10m, CurrencyCode = "USD",
            BaseAmount = 777.70m, Date = DateOnly.FromDateTime(Ledger.Day) }, Ledger.Op(TransactionType.DebtOut, usd, 10m));
        vm.Reload();
        Assert.Equal(DebtFormat.Signed(777.70m, "RUB"), vm.Rows.Single().BalanceText);
    }

    [Fact]
    public void DebtsFilterEditDueDateCloseByHandAndDelete()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var account = Ledger.Account(s, 1000);
        var borrowed = Ledger.OpenDebt(s, DebtDirection.Borrowed, account, 300);
        Ledger.OpenDebt(s, DebtDirection.Lent, account, 500);
        var vm = new DebtsViewModel(s);
        Assert.Equal(2, vm.Rows.Count);
        // A lent 500 minus a borrowed 300 gives +200 for the page.
        Assert.StartsWith("+200", vm.PageValueText);
        vm.SelectedDirection = vm.DirectionFilters.Single(f => f.Value == DebtDirection.Borrowed);
        var row = Assert.Single(vm.Rows);
        Assert.Equal((borrowed.Id, "я должен"), (row.Id, row.DirectionText));

        vm.EditCommand.Execute(row);
        Assert.True(vm.IsEditing);
        // A due date one day before the debt date is refused, and the edit form stays open for
        // another try.
        vm.EditDueDate = borrowed.Date.AddDays(-1).ToString("dd.MM.yyyy");
        vm.SaveEditCommand.Execute(null);
        Assert.Equal("Срок возврата не может быть раньше даты долга.", vm.Error);
        Assert.True(vm.IsEditing);
        vm.EditDueDate = "01.06.2024";
        vm.SaveEditCommand.Execute(null);
        Assert.False(vm.IsEditing);
        Assert.Equal(new DateOnly(2024, 6, 1), s.Debts.GetDebt(borrowed.Id)!.DueDate);

        // A debt closed by hand is hidden unless ShowSettled is set, and its state text says it
        // was closed by hand.
        vm.ToggleClosedCommand.Execute(vm.Rows.Single());
        Assert.Empty(vm.Rows);
        vm.ShowSettled = true;
        Assert.Equal("закрыт вручную", vm.Rows.Single().StateText);

        // Deleting a debt must also remove every operation that refers to it.
        vm.RequestDeleteCommand.Execute(vm.Rows.Single());
        vm.ConfirmDeleteCommand.Execute(null);
        Assert.Null(s.Debts.GetDebt(borrowed.Id));
        Assert.DoesNotContain(s.Transactions.Query(new TransactionFilter()), t => t.DebtId == borrowed.Id);
    }
}

[Collection("cbr")]
public class CurrenciesViewModelTests
{
    [Fact]
    public async Task RatesFetchedByThemselvesEnteredByHandAndRecalculated()
    {
        using var stub = await CbrStandIn.StartAsync("2024-01-09;USD;1;90,0000;Доллар США\n2024-01-09;EUR;1;99,0000;Евро\n");
        using var book = new TestBook();
        using var s = book.CreateSession();
        var usd = new Account { Name = "USD", Type = AccountType.Cash, CurrencyCode = "USD" };
        s.Accounts.Add(usd);
        s.Accounts.Add(new Account { Name = "EUR", Type = AccountType.Cash, CurrencyCode = "EUR" });
        var expense = Ledger.Op(TransactionType.Expense, usd, 10);
        s.Transactions.Add(expense);
        // Reads the expense back from storage, so every check sees the recalculated base amount.
        decimal BaseAmount() => s.Transactions.GetById(expense.Id)!.BaseAmount;

        // Курса на сегодня нет — раздел сам идёт к ЦБ (здесь к заглушке) сразу при создании.
        var vm = new CurrenciesViewModel(s);
        // Polls every 50 ms, for about 10 seconds at most, while the status is empty or still
        // loading, then returns whatever status it found.
        async Task<string> SettledStatus()
        {
            for (var i = 0; i < 200 && (vm.Status is null || vm.Status.StartsWith("Загружаю")); i++) await Task.Delay(50);
            return vm.Status!;
        }
        Assert.StartsWith("Получено курсов: 2 (на 09.01.2024)", await SettledStatus());
        Assert.Equal((90m, 99m), (s.Rates.GetLatest("USD")!.RateToBase, s.Rates.GetLatest("EUR")!.RateToBase));
        // The 10 USD expense at 90 gives 900.
        Assert.Equal(900m, BaseAmount());

        vm.Period = vm.PeriodOptions.Single(p => p.Value == CurrencyRatePeriod.AllTime);
        vm.SelectedTarget = vm.Targets.Single(t => t.Code == "USD");
        vm.EntryDateText = "01.03.2024";
        // The text uses a comma decimal. Saving this manual rate recalculates the expense to 10 ×
        // 95.5 = 955.
        vm.EntryRateText = "95,5";
        vm.SaveRateCommand.Execute(null);
        Assert.Equal(955m, BaseAmount());
        vm.EditRateCommand.Execute(vm.History.Single(h => h.Source == RateSource.Manual));
        Assert.True(vm.IsEditing);
        // Editing the manual rate to 96 gives 960. Deleting it falls back to the fetched 90, which
        // gives 900 again.
        vm.EntryRateText = "96";
        vm.SaveRateCommand.Execute(null);
        Assert.Equal(960m, BaseAmount());
        vm.DeleteRateCommand.Execute(vm.History.Single(h => h.Source == RateSource.Manual));
        Assert.Equal(900m, BaseAmount());
        // A zero rate is refused.
        vm.EntryRateText = "0";
        vm.SaveRateCommand.Execute(null);
        Assert.Equal("Курс — положительное число.", vm.Error);

        // After Stop the URL still points at the port but nobody answers, so the fetch must fail
        // and report it in the status.
        stub.Stop();
        await vm.FetchCbrCommand.ExecuteAsync(null);
        Assert.StartsWith("Не удалось получить курсы ЦБ РФ", vm.Status);
    }
}
