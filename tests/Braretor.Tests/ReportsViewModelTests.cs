/*
 * Drives ReportsViewModel over a book filled by Fill, whose dates are relative to the current
 * month. The first test covers every report kind and checks rows, CSV text, file name, day
 * drill-down, debts and envelope ledger editing. The second test shows that the period,
 * planned-operation and account filters change results, and that account exclusions survive
 * closing and reopening the book. The culture is set to ru-RU so that the view model's number
 * formatting matches the Rub helper.
 */
using System.Globalization;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.ViewModels;
using static Braretor.Tests.EnvelopeServiceTests;

namespace Braretor.Tests;

public class ReportsViewModelTests
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// The first day of the month containing today, fixed when the class loads; LastMonth is the
    /// first day of the month before it.
    /// </summary>
    private static readonly DateTime ThisMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private static readonly DateTime LastMonth = ThisMonth.AddMonths(-1);

    /// <summary>
    /// N2 with ru-RU separators, so two decimals after a comma, followed by the currency code;
    /// expected texts are built with this.
    /// </summary>
    private static string Rub(decimal amount) => amount.ToString("N2", Ru) + " RUB";

    private static DateTime On(DateTime month, int day) => At(month.Year, month.Month, day);

    /// <summary>Книга: операции за два месяца, два тега на одном расходе, запланированный расход, долг и конверт.</summary>
    private static (Account Card, Account Cash, Envelope Food) Fill(BookSession session)
    {
        var card = AddAccount(session);
        var cash = AddAccount(session, "Наличные", type: AccountType.Cash);
        var food = Category(session, "Продукты");
        var transport = Category(session, "Транспорт");
        var envelope = AddEnvelope(session, new Envelope { CategoryId = food, StartDate = DateOnly.FromDateTime(LastMonth) },
            (DateOnly.FromDateTime(LastMonth), 3000m));
        Post(session, card, TransactionType.Income, 50000m, On(LastMonth, 10), Category(session, "Зарплата"));
        Post(session, cash, TransactionType.Income, 1000m, On(LastMonth, 10), Category(session, "Зарплата"));
        Post(session, card, TransactionType.Expense, 2000m, On(LastMonth, 15), food);
        // Built directly so that it can carry the envelope id and, below, two tag ids; its 1000 is
        // the only food expense of the current month.
        var tagged = new Transaction { Type = TransactionType.Expense, AccountId = card.Id, Amount = 1000m, BaseAmount = 1000m,
            DateUtc = On(ThisMonth, 1), CategoryId = food, EnvelopeId = envelope.Id };
        foreach (var name in new[] { "Отпуск", "Семья" })
        {
            var tag = new Tag { Name = name };
            session.Tags.Add(tag);
            tagged.TagIds.Add(tag.Id);
        }
        session.Transactions.Add(tagged);
        Post(session, cash, TransactionType.Expense, 300m, On(ThisMonth, 1), transport);
        // Unposted, so it counts only when IncludePlanned is on.
        session.Transactions.Add(new Transaction { Type = TransactionType.Expense, AccountId = card.Id, Amount = 900m, BaseAmount = 900m,
            DateUtc = On(ThisMonth, 1), CategoryId = transport, IsPosted = false });
        Ledger.OpenDebt(session, DebtDirection.Borrowed, card, 5000m);
        return (card, cash, envelope);
    }

    [Fact]
    public void EveryReportFamilyIsShownExportedAndTheLedgerEntryEdited()
    {
        // Set before the view model is built so that its texts use the same formatting as Rub.
        CultureInfo.CurrentCulture = Ru;
        using var book = new TestBook();
        using var session = book.CreateSession();
        var (_, _, envelope) = Fill(session);
        var vm = new ReportsViewModel(session);

        // Расходы по категориям за текущий месяц — отчёт по умолчанию — и его CSV.
        Assert.Equal([("Продукты", Rub(1000m)), ("Транспорт", Rub(300m))], vm.CategoryRows.Select(r => (r.Name, r.AmountText)));
        // 1000 and 300 make 1300, giving 76.9 % and 23.1 % with a comma as the decimal mark.
        Assert.Equal($"Категория;Сумма;Доля %{Environment.NewLine}Продукты;{Rub(1000m)};76,9 %{Environment.NewLine}" +
            $"Транспорт;{Rub(300m)};23,1 %{Environment.NewLine}", vm.BuildCsv());
        Assert.Equal("расходы_по_категориям.csv", vm.SuggestedFileName);

        // Один расход с двумя тегами стоит в строке каждого тега.
        vm.SetKind(ReportKind.ByTag);
        // The untagged 300 transport expense falls under "Без тега", while the single 1000 expense
        // appears under both of its tags.
        Assert.Equal(["Без тега", "Отпуск", "Семья"], vm.CategoryRows.Select(r => r.Name).Order());
        Assert.All(vm.CategoryRows.Where(r => r.Name != "Без тега"), r => Assert.Equal(Rub(1000m), r.AmountText));

        // Движение по дням: клик по дню показывает его операции.
        vm.SetKind(ReportKind.CashFlowDaily);
        // One chart point for each day of the current month.
        Assert.Equal(DateTime.DaysInMonth(ThisMonth.Year, ThisMonth.Month), vm.CashFlowChart!.Count);
        vm.SelectDay(DateOnly.FromDateTime(ThisMonth));
        // Only the two posted expenses of the first day appear; the unposted 900 does not.
        Assert.Equal([("Продукты", "−" + Rub(1000m)), ("Транспорт", "−" + Rub(300m))],
            vm.DayOperations.Select(r => (r.KindText, r.AmountText)).Order());
        vm.SelectDay(DateOnly.FromDateTime(Ledger.Day));
        Assert.Equal(("Долги: приход", "+" + Rub(5000m)), vm.DayOperations.Select(r => (r.KindText, r.AmountText)).Single());

        vm.SetKind(ReportKind.NetWorth);
        Assert.Equal(12, vm.NetWorthRows.Count);
        // 52700 equals the card's 50000 − 2000 − 1000 + 5000 borrowed plus the cash account's 1000
        // − 300; the unposted 900 is not counted.
        Assert.Equal(Rub(52700m), vm.NetWorthRows[^1].TotalText);

        vm.SetKind(ReportKind.Debts);
        // Widened to all time before the debt rows are read.
        vm.SelectedPeriod = vm.Periods.Single(p => p.Value == PeriodPreset.AllTime);
        var debt = Assert.Single(vm.DebtRows);
        Assert.Equal(("Иван", "я должен", Rub(5000m)), (debt.PartyName, debt.DirectionText, debt.RemainingText));
        Assert.Contains("я должен " + Rub(5000m) + " · мне должны " + Rub(0m), vm.Header);

        // Журнал конверта за прошлый месяц, как его открывают из «Конвертов»: пополнение правится и удаляется.
        vm.ShowEnvelopeLedger(envelope.Id, LastMonth.Year, LastMonth.Month);
        Assert.Equal(ReportKind.EnvelopeLedger, vm.CurrentKind);
        // Перезагрузка не подменяет элементы списка конвертов: выбранный остаётся в выпадающем списке.
        var chosen = vm.SelectedEnvelope;
        vm.Reload();
        Assert.Same(chosen, vm.EnvelopeOptions.Single());
        Assert.Equal([("Положили", "+" + Rub(3000m)), ("Расход", "−" + Rub(2000m))], vm.EnvelopeLedgerRows.Select(r => (r.KindText, r.AmountText)));
        vm.BeginEditEntry(vm.EnvelopeLedgerRows[0]);
        // The existing amount is shown with the ru-RU comma.
        Assert.Equal("3000,00", vm.EntryAmountText);
        vm.EntryAmountText = "0";
        // Zero is rejected, an error is set and the entry keeps 3000.
        Assert.False(vm.ConfirmEditEntry());
        Assert.NotNull(vm.EntryError);
        vm.EntryAmountText = "2500";
        Assert.True(vm.ConfirmEditEntry());
        Assert.Equal(["+" + Rub(2500m), "−" + Rub(2000m)], vm.EnvelopeLedgerRows.Select(r => r.AmountText));
        vm.BeginEditEntry(vm.EnvelopeLedgerRows[0]);
        Assert.True(vm.DeleteEditingEntry());
        Assert.Equal(["Расход"], vm.EnvelopeLedgerRows.Select(r => r.KindText));
        // Deleting removes the stored entry, not only the row on screen.
        Assert.Empty(session.Envelopes.GetEntries(envelope.Id));
    }

    [Fact]
    public void PeriodPlannedAndAccountExclusionsChangeTheReportsAndExclusionsAreKept()
    {
        CultureInfo.CurrentCulture = Ru;
        using var book = new TestBook();
        // Declared outside the using block so that the cash account's id can still be checked
        // after the first session is disposed and the book is reopened.
        Account cash;
        using (var session = book.CreateSession())
        {
            (_, cash, _) = Fill(session);
            var vm = new ReportsViewModel(session);
            string Rows() => string.Join(", ", vm.CategoryRows.Select(r => r.Name + " " + r.AmountText));

            // The only expense of last month is the 2000 food one; incomes produce no expense
            // rows.
            vm.SelectedPeriod = vm.Periods.Single(p => p.Value == PeriodPreset.LastMonth);
            Assert.Equal("Продукты " + Rub(2000m), Rows());
            vm.SelectedPeriod = vm.Periods.Single(p => p.Value == PeriodPreset.ThisMonth);
            vm.IncludePlanned = true;
            // The planned 900 joins the 300 to give transport 1200, which now leads the list.
            Assert.Equal($"Транспорт {Rub(1200m)}, Продукты {Rub(1000m)}", Rows());

            // Снятая галочка исключает счёт из отчёта по категориям; у чистого капитала свой список.
            vm.AccountFilter.Single(a => a.Id == cash.Id).IsChecked = false;
            // Without the cash account, transport keeps only the card's planned 900, so food with
            // 1000 comes first.
            Assert.Equal($"Продукты {Rub(1000m)}, Транспорт {Rub(900m)}", Rows());
            vm.IncludePlanned = false;
            vm.SetKind(ReportKind.NetWorth);
            // Net worth starts with all accounts checked, even though cash was unchecked for the
            // category report.
            Assert.All(vm.AccountFilter, a => Assert.True(a.IsChecked));
            Assert.Equal(Rub(52700m), vm.NetWorthRows[^1].TotalText);
            vm.AccountFilter.Single(a => a.Id == cash.Id).IsChecked = false;
            // Dropping cash removes its 700, leaving the card's 52000.
            Assert.Equal(Rub(52000m), vm.NetWorthRows[^1].TotalText);
        }

        // Исключения — настройка книги: после повторного открытия они те же.
        using var reopened = new BookSession(BookDatabase.Open(new BookOptions(book.PathOf("book.kanvert"), "secret")));
        var again = new ReportsViewModel(reopened);
        Assert.False(again.AccountFilter.Single(a => a.Id == cash.Id).IsChecked);
        // Planned operations are off again and cash is still excluded, so the 300 transport row is
        // gone and only food remains.
        Assert.Equal(["Продукты"], again.CategoryRows.Select(r => r.Name));
        again.SetKind(ReportKind.NetWorth);
        Assert.Equal(Rub(52000m), again.NetWorthRows[^1].TotalText);
    }
}
