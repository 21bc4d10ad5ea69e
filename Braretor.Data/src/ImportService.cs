using System.Globalization;
using System.Text;
using Braretor.Core;
using Braretor.Core.Model;
using Transaction = Braretor.Core.Model.Transaction;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;

namespace Braretor.Data;

/// <summary>
/// Разбор выгрузок (CSV и XLSX) и импорт строк. Знак суммы задаёт тип операции:
/// «+» — приход, «−» — расход. Как различать — задаёт профиль сопоставления.
///
/// Импорт идёт в два шага — <see cref="ReadFile"/> и <see cref="BuildPreview"/> готовят
/// предварительный просмотр, <see cref="Commit"/> записывает только то, что не отмечено
/// как повтор или ошибка.
/// </summary>
public sealed class ImportService
{
    /// <summary>
    /// Every read and write goes through this session, so rows, categories, rates and the base
    /// currency all come from the same book.
    /// </summary>
    private readonly BookSession session;

    /// <summary>Запасной формат дат — русский.</summary>
    private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

    static ImportService()
    {
        // Windows-1251 в .NET не зарегистрирована сама; без этого GetEncoding вернёт ошибку
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public ImportService(BookSession session)
    {
        this.session = session;
    }

    /// <summary>Разобрать файл в таблицу строк. Расширение задаёт формат.</summary>
    public List<string[]> ReadFile(string filePath, ImportProfile profile) =>
        Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".csv" or ".txt" => ReadCsv(filePath, profile),
            ".xlsx" => ReadXlsx(filePath, profile),
            var ext => throw new NotSupportedException(
                $"Формат «{ext}» не поддерживается; нужен CSV или XLSX."),
        };

    // ───────────────────────────────────── CSV ─────────────────────────────────────

    private static List<string[]> ReadCsv(string path, ImportProfile profile)
    {
        // Headers are off because profile.HasHeader skips the first row later. With BadDataFound
        // and MissingFieldFound set to null, malformed or short rows come through as they are
        // instead of throwing.
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = profile.Delimiter,
            HasHeaderRecord = false,
            BadDataFound = null,
            MissingFieldFound = null,
        };

        // EncodingName must name a code page known to the runtime or to the provider registered in
        // the static constructor, or GetEncoding throws before any row is read.
        using var reader = new StreamReader(path, System.Text.Encoding.GetEncoding(profile.EncodingName));
        using var parser = new CsvParser(reader, config);

        var rows = new List<string[]>();
        while (parser.Read())
            rows.Add(parser.Record ?? []);
        return rows;
    }

    // ───────────────────────────────────── XLSX ─────────────────────────────────────

    private static List<string[]> ReadXlsx(string path, ImportProfile profile)
    {
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheets.First();
        // Every row gets the same width, set by the last used column on the sheet. A sheet with no
        // used column gives width 0, so each row is empty and the preview skips it.
        var width = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;

        var rows = new List<string[]>();
        // RowsUsed skips blank rows, so row numbers in the preview count only used rows, not sheet
        // rows.
        foreach (var row in sheet.RowsUsed())
        {
            var values = new string[width];
            for (var col = 1; col <= width; col++)
            {
                var cell = row.Cell(col);
                values[col - 1] = cell.DataType switch
                {
                    // даты храним по формату профиля, иначе выгрузка с иным языком не разберётся
                    XLDataType.DateTime => cell.GetDateTime().ToString(
                        profile.DateFormat, CultureInfo.InvariantCulture),
                    XLDataType.Number => cell.GetDouble().ToString(CultureInfo.InvariantCulture),
                    _ => cell.GetFormattedString(),
                };
            }
            rows.Add(values);
        }
        return rows;
    }

    // ─────────────────────────── Предварительный просмотр ───────────────────────────

    /// <summary>Сопоставить строки с профилем и пометить повторы.</summary>
    public List<ImportRow> BuildPreview(List<string[]> rawRows, ImportProfile profile, Guid accountId)
    {
        var existing = BuildFingerprints(accountId);
        var result = new List<ImportRow>();

        // Numbers are 1-based positions in the parsed table, so a skipped header still counts, and
        // row 2 is the first data row.
        for (var i = profile.HasHeader ? 1 : 0; i < rawRows.Count; i++)
        {
            var number = i + 1;
            var fields = rawRows[i];
            // Blank rows are left out of the preview entirely and are not shown as errors.
            if (fields.Length == 0 || fields.All(string.IsNullOrWhiteSpace))
                continue; // пустые строки не считаем

            var dateText = Cell(fields, profile.DateColumn);
            var amountText = Cell(fields, profile.AmountColumn);
            var category = profile.CategoryColumn is { } c ? NonBlank(Cell(fields, c)) : null;
            var comment = profile.CommentColumn is { } m ? NonBlank(Cell(fields, m)) : null;

            if (!TryParseDate(dateText, profile.DateFormat, out var date))
            {
                result.Add(new ImportRow(number, null, null, category, comment,
                    ImportRowStatus.Error, $"Не разобрана дата «{dateText}»"));
                continue;
            }
            // A zero amount counts as an error because it has no sign and so cannot be classed as
            // income or expense.
            if (!TryParseAmount(amountText, out var signed) || signed == 0)
            {
                result.Add(new ImportRow(number, date, null, category, comment,
                    ImportRowStatus.Error, $"Не разобрана сумма «{amountText}»"));
                continue;
            }

            // The sign is inverted before the fingerprint is taken, so duplicates are matched on
            // the sign as the ledger stores it.
            if (profile.InvertSign)
                signed = -signed;

            // Rows in the same file are not checked against each other. Two equal rows in one
            // statement are both Valid and both get recorded.
            var status = existing.Contains(Fingerprint(date, signed))
                ? ImportRowStatus.Duplicate
                : ImportRowStatus.Valid;

            result.Add(new ImportRow(number, date, signed, category, comment, status, null));
        }

        return result;
    }

    // ───────────────────────────────────── Запись ─────────────────────────────────────

    /// <summary>Записать разрешённые строки. Повторы пропускаются.</summary>
    public ImportResult Commit(IEnumerable<ImportRow> rows, Guid accountId)
    {
        var account = session.Accounts.GetById(accountId)
                      ?? throw new InvalidOperationException($"Счёт {accountId} не найден.");

        var expense = BuildCategoriesByName(CategoryKind.Expense);
        var income = BuildCategoriesByName(CategoryKind.Income);

        var imported = 0;
        var duplicates = 0;
        var skipped = 0;

        foreach (var row in rows)
        {
            if (row.Status == ImportRowStatus.Duplicate) { duplicates++; continue; }
            // Rows missing a date or amount are counted as skipped even if they are not marked as
            // errors.
            if (row.Status == ImportRowStatus.Error || row.DateUtc is null || row.SignedAmount is null)
            { skipped++; continue; }

            var signed = row.SignedAmount.Value;
            var isExpense = signed < 0;
            // сумма округляется по валюте счёта
            var amount = MoneyMath.Round(Math.Abs(signed), account.CurrencyCode);
            var categories = isExpense ? expense : income;

            Guid? categoryId = null;
            // Names match ignoring case in the current culture and surrounding spaces. An unknown
            // name leaves the entry without a category and does not fail.
            if (row.CategoryName is { } name && categories.TryGetValue(name.Trim(), out var category))
                categoryId = category.Id;

            session.Transactions.Add(new Transaction
            {
                Type = isExpense ? TransactionType.Expense : TransactionType.Income,
                DateUtc = row.DateUtc.Value,
                AccountId = accountId,
                Amount = amount,
                BaseAmount = ToBase(amount, account.CurrencyCode, row.DateUtc.Value),
                CategoryId = categoryId,
                Comment = row.Comment,
            });
            imported++;
        }

        return new ImportResult(imported, duplicates, skipped);
    }

    // ───────────────────────────────── Повторы ─────────────────────────────────
    //
    // Повтор — тот же день, тот же тип, та же сумма и тот же счёт. Переводы не учитываются.

    private HashSet<(DateOnly Date, TransactionType Type, decimal Amount)> BuildFingerprints(Guid accountId)
    {
        var result = new HashSet<(DateOnly, TransactionType, decimal)>();
        // int.MaxValue lifts the query's row limit so that every stored entry of the account takes
        // part in the duplicate check.
        var stored = session.Transactions.Query(new TransactionFilter
        {
            AccountId = accountId,
            Limit = int.MaxValue,
        });
        foreach (var t in stored.Where(t => t.Type != TransactionType.Transfer))
            result.Add((LocalDate(t.DateUtc), t.Type, t.Amount));
        return result;
    }

    /// <summary>
    /// The sign gives the type and the absolute value gives the amount, so -500 becomes (day,
    /// Expense, 500), in the same shape as stored entries.
    /// </summary>
    private static (DateOnly, TransactionType, decimal) Fingerprint(DateTime dateUtc, decimal signed) =>
        (LocalDate(dateUtc),
         signed < 0 ? TransactionType.Expense : TransactionType.Income,
         Math.Abs(signed));

    /// <summary>
    /// Days are compared in local time. Together with the noon setting in TryParseDate, a date
    /// keeps its calendar day in any time zone within ±12 hours.
    /// </summary>
    private static DateOnly LocalDate(DateTime dateUtc) =>
        DateOnly.FromDateTime(dateUtc.ToLocalTime());

    // ─────────────────────────── Категории по названию ───────────────────────────

    private Dictionary<string, Category> BuildCategoriesByName(CategoryKind kind)
    {
        var result = new Dictionary<string, Category>(StringComparer.CurrentCultureIgnoreCase);
        // If two categories share a name once trimmed, the first one returned wins and the later
        // ones cannot be chosen by name.
        foreach (var category in session.Categories.GetAll(kind, true))
            result.TryAdd(category.Name.Trim(), category);
        return result;
    }

    private decimal ToBase(decimal amount, string currencyCode, DateTime when)
    {
        if (currencyCode == session.BaseCurrencyCode)
            return amount;

        // The rate is looked up by the UTC date. With noon local time this can differ from the
        // local day by one.
        var rate = session.Rates.GetOn(currencyCode, DateOnly.FromDateTime(when));
        return rate is null
            ? amount // курса нет — сумма остаётся как есть
            : MoneyMath.Round(amount * rate.RateToBase, session.BaseCurrencyCode);
    }

    // ───────────────────────────── Разбор полей ─────────────────────────────

    private static string Cell(string[] fields, int index) =>
        index < 0 || index >= fields.Length ? "" : fields[index].Trim();

    private static string? NonBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    private static bool TryParseDate(string text, string format, out DateTime utc)
    {
        utc = default;
        // The profile format is tried first, with the invariant culture. Russian free-form parsing
        // is only a fallback, so "03.04.2024" is read as 3 April under it.
        if (!DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var local)
            && !DateTime.TryParse(text, RuCulture, DateTimeStyles.None, out local))
            return false;

        // полдень, как у свободных операций, — чтобы место в дне не мешало
        var normalized = DateTime.SpecifyKind(local.Date.AddHours(12), DateTimeKind.Local);
        utc = normalized.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Сумма из выгрузки. Оставляет только цифры, знаки и разделители; если есть и точка,
    /// и запятая, последний из разделителей — десятичный, другой — тысячный.
    /// </summary>
    public static bool TryParseAmount(string text, out decimal value)
    {
        value = 0;
        // Currency signs, spaces and letters are dropped, and the Unicode minus is read as '-', so
        // "−1 234,50 ₽" keeps "-1234,50".
        var cleaned = new string(text.Replace('\u2212', '-').Where(c => char.IsAsciiDigit(c) || c is '.' or ',' or '-' or '+').ToArray());
        if (cleaned.Length == 0)
            return false;

        var lastDot = cleaned.LastIndexOf('.');
        var lastComma = cleaned.LastIndexOf(',');
        if (lastDot >= 0 && lastComma >= 0)
        {
            cleaned = lastComma > lastDot
                ? cleaned.Replace(".", "").Replace(',', '.')   // 1.234,56
                : cleaned.Replace(",", "");                    // 1,234.56
        }
        else if (lastComma >= 0)
        {
            // A lone comma is always taken as the decimal point, so "1,234" becomes 1.234, not
            // 1234.
            cleaned = cleaned.Replace(',', '.');              // 1234,56
        }

        // NumberStyles.Number allows a leading or trailing sign and commas as group separators.
        // With no separator at all, "1234" reads as a whole number.
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
