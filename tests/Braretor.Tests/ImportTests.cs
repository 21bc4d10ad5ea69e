/*
 * Imports a semicolon-separated CSV statement and a generated XLSX sheet through one saved
 * profile. ReadFile parses the file, BuildPreview classifies each row against the target account,
 * and Commit stores the valid previewed rows. The test then checks the stored transactions and the
 * balance.
 */
using Braretor.Core.Model;
using Braretor.Data;
using ClosedXML.Excel;

namespace Braretor.Tests;

public class ImportTests
{
    [Fact]
    public void CsvAndXlsxStatementsArePreviewedAndCommitted()
    {
        using var book = new TestBook();
        using var session = book.CreateSession();
        var account = new Account { Name = "Карта", Type = AccountType.Card, CurrencyCode = "RUB" };
        session.Accounts.Add(account);
        // This 100 expense on 5 March already exists, so the matching first CSV row is previewed
        // as a duplicate.
        session.Transactions.Add(new Transaction { Type = TransactionType.Expense, AccountId = account.Id, Amount = 100m, BaseAmount = 100m,
            DateUtc = new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Local).ToUniversalTime() });
        var store = new ImportProfileStore(session.Settings);
        // Category and comment are the third and fourth CSV columns, so these column indexes count
        // from zero.
        store.Save(new ImportProfile { Name = "Банк", CategoryColumn = 2, CommentColumn = 3 });
        var profile = store.GetAll().Single();
        var import = new ImportService(session);

        var csv = book.PathOf("statement.csv");
        // The rows cover a duplicate, a space-grouped amount with a decimal comma, a positive
        // amount read as income, and an unparseable date that becomes an error. The last row has a
        // Unicode minus sign (U+2212) and a ruble sign and still parses.
        File.WriteAllLines(csv, ["Дата;Сумма;Статья;Комментарий", "05.03.2024;-100,00;Продукты;повтор",
            "06.03.2024;-1 234,50;Продукты;магазин", "07.03.2024;50 000,00;Зарплата;", "вчера;10;;",
            "09.03.2024;\u221275,00 ₽;Продукты;аптека"]);
        var preview = import.BuildPreview(import.ReadFile(csv, profile), profile, account.Id);
        Assert.Equal([ImportRowStatus.Duplicate, ImportRowStatus.Valid, ImportRowStatus.Valid, ImportRowStatus.Error, ImportRowStatus.Valid],
            preview.Select(r => r.Status));
        // The three valid rows are imported, and the duplicate and the error row account for the
        // two counts of 1.
        Assert.Equal(new ImportResult(3, 1, 1), import.Commit(preview, account.Id));

        var xlsx = book.PathOf("statement.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Выписка");
            sheet.Cell(1, 1).Value = "Дата";
            sheet.Cell(2, 1).Value = new DateTime(2024, 3, 8);
            sheet.Cell(2, 2).Value = -300.25;
            sheet.Cell(2, 3).Value = "Транспорт";
            workbook.SaveAs(xlsx);
        }
        var fromXlsx = import.BuildPreview(import.ReadFile(xlsx, profile), profile, account.Id);
        Assert.Equal(ImportRowStatus.Valid, Assert.Single(fromXlsx).Status);
        Assert.Equal(1, import.Commit(fromXlsx, account.Id).Imported);

        var categories = session.Categories.GetAll().ToDictionary(c => c.Id, c => c.Name);
        var stored = session.Transactions.Query(new TransactionFilter { AccountId = account.Id })
            .Select(t => (t.Type, t.Amount, Category: t.CategoryId is { } id ? categories[id] : null)).ToList();
        Assert.Contains((TransactionType.Expense, 1234.50m, "Продукты"), stored);
        Assert.Contains((TransactionType.Income, 50000m, "Зарплата"), stored);
        Assert.Contains((TransactionType.Expense, 300.25m, "Транспорт"), stored);
        Assert.Contains((TransactionType.Expense, 75m, "Продукты"), stored);
        // The pre-existing 100 is counted once because the duplicate row was not committed.
        Assert.Equal(50000m - 100m - 1234.50m - 300.25m - 75m, session.Accounts.GetBalance(account.Id));
    }
}
