/*
 * Stores accounts in the accounts table over a shared SQLite connection and computes account
 * balances from the opening balance plus the transactions that touch the account. Guids, decimals
 * and dates are written as text through converter helpers, and Map parses them back. Update and
 * SetArchived throw when no row has the given id. The balance methods all delegate to Compute and
 * differ only in the cutoff instant and in whether unposted transactions count.
 */
namespace Braretor.Data;

using Braretor.Converters;
using Braretor.Core;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

/// <summary>Счета. Тип счёта в расчёт остатка не входит.</summary>
public sealed class AccountRepository
{
    private readonly SqliteConnection connection;

    public AccountRepository(SqliteConnection connection) { this.connection = connection; }

    public void Add(Account account)
    {
        using var cmd = connection.CreateTextCommand(@"
INSERT INTO accounts (id, name, type, currency_code, opening_balance, opening_date,
                      note, is_archived, on_budget, instrument_id, spread_percent, created_at_utc)
VALUES (@id, @name, @type, @currency, @opening, @openingDate,
        @note, @archived, @onBudget, @instrument, @spread, @created);");
        // Add writes instrument_id and created_at_utc, which Update does not set, so both keep
        // their inserted values afterwards.
        cmd.WithParameter("@id", account.Id.FormatGuid());
        cmd.WithParameter("@name", account.Name);
        cmd.WithParameter("@type", (int)account.Type);
        cmd.WithParameter("@currency", account.CurrencyCode);
        cmd.WithParameter("@opening", account.OpeningBalance.FormatDecimal());
        cmd.WithParameter("@openingDate", account.OpeningDate?.FormatDateOnly());
        cmd.WithParameter("@note", account.Note);
        cmd.WithParameter("@archived", account.IsArchived ? 1 : 0);
        cmd.WithParameter("@onBudget", account.OnBudget ? 1 : 0);
        cmd.WithParameter("@instrument", account.InstrumentId?.FormatGuid());
        cmd.WithParameter("@spread", account.SpreadPercent?.FormatDecimal());
        cmd.WithParameter("@created", account.CreatedAtUtc.FormatDateTimeUtc());
        cmd.ExecuteNonQuery();
    }

    public void Update(Account account)
    {
        using var cmd = connection.CreateTextCommand(@"
UPDATE accounts SET name = @name, type = @type, currency_code = @currency,
       opening_balance = @opening, opening_date = @openingDate, note = @note,
       is_archived = @archived, on_budget = @onBudget, spread_percent = @spread
WHERE id = @id;");
        cmd.WithParameter("@id", account.Id.FormatGuid());
        cmd.WithParameter("@name", account.Name);
        cmd.WithParameter("@type", (int)account.Type);
        cmd.WithParameter("@currency", account.CurrencyCode);
        cmd.WithParameter("@opening", account.OpeningBalance.FormatDecimal());
        cmd.WithParameter("@openingDate", account.OpeningDate?.FormatDateOnly());
        cmd.WithParameter("@note", account.Note);
        cmd.WithParameter("@archived", account.IsArchived ? 1 : 0);
        cmd.WithParameter("@onBudget", account.OnBudget ? 1 : 0);
        cmd.WithParameter("@spread", account.SpreadPercent?.FormatDecimal());
        // Zero affected rows means no account has this id, and that is reported as an error rather
        // than ignored.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Счёт {account.Id} не найден.");
    }

    public Account? GetById(Guid id)
    {
        using var cmd = connection.CreateTextCommand("SELECT * FROM accounts WHERE id = @id;");
        cmd.WithParameter("@id", id.FormatGuid());
        using var reader = cmd.ExecuteReader();
        // Returns null when no row matches; only the first row read is mapped.
        return reader.Read() ? Map(reader) : null;
    }

    public List<Account> GetAll(bool includeArchived = false)
    {
        // Both queries sort by name; by default archived accounts are left out.
        var sql = includeArchived
            ? "SELECT * FROM accounts ORDER BY name;"
            : "SELECT * FROM accounts WHERE is_archived = 0 ORDER BY name;";
        using var cmd = connection.CreateTextCommand(sql);
        using var reader = cmd.ExecuteReader();
        List<Account> result = [];
        while (reader.Read()) result.Add(Map(reader));
        return result;
    }

    public void SetArchived(Guid id, bool archived)
    {
        using var cmd = connection.CreateTextCommand(
            "UPDATE accounts SET is_archived = @archived WHERE id = @id;");
        cmd.WithParameter("@id", id.FormatGuid());
        cmd.WithParameter("@archived", archived ? 1 : 0);
        // Same not-found rule as Update: archiving an unknown id throws.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Счёт {id} не найден.");
    }

    /// <summary>Остаток счёта на дату: начальный остаток + проведённые операции до этой даты включительно.</summary>
    /// <param name="accountId">Счёт.</param>
    /// <param name="date">Дата, по которую считать (включительно).</param>
    /// <param name="includePlanned">Включать ли непроведённые (плановые) операции.</param>
    public decimal GetBalanceOn(Guid accountId, DateOnly date, bool includePlanned = false) =>
        Compute(accountId, date.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), includePlanned);

    /// <summary>
    /// Остаток счёта по всей истории — начальный остаток плюс все проведённые операции.
    /// </summary>
    public decimal GetBalance(Guid accountId, bool includePlanned = false) =>
        Compute(accountId, before: null, includePlanned);

    /// <summary>
    /// Остаток счёта на момент строго до указанного.
    /// </summary>
    /// <remarks>
    /// Граница строгая: операция, совершённая ровно в этот момент, в него не входит.
    /// </remarks>
    public decimal GetBalanceBefore(Guid accountId, DateTime? beforeUtc) =>
        Compute(accountId, beforeUtc, includePlanned: false);

    /// <summary>
    /// Starts from the stored opening balance and adds a signed amount for every matching
    /// transaction; a null before means no time cutoff, and GetBalanceOn turns a day D into the
    /// bound of midnight UTC at the start of D+1, so all of D is included.
    /// </summary>
    private decimal Compute(Guid accountId, DateTime? before, bool includePlanned = false)
    {
        decimal balance;
        using (var opening = connection.CreateTextCommand("SELECT opening_balance FROM accounts WHERE id = @id;"))
        {
            opening.WithParameter("@id", accountId.FormatGuid());
            // opening_balance is stored as text, so anything other than a string, including null
            // when no row exists, means the account is missing.
            if (opening.ExecuteScalar() is not string raw)
                throw new InvalidOperationException($"Счёт {accountId} не найден.");
            balance = raw.ParseDecimal();
        }

        // Matching on either side is what brings incoming transfers, where this account is only
        // to_account_id, into the sum.
        string sql = "SELECT type, account_id, amount, to_account_id, to_amount\n" +
                     "FROM transactions\n" +
                     "WHERE (account_id = @id OR to_account_id = @id)";
        // Planned (unposted) transactions are excluded unless the caller asks for them.
        if (!includePlanned)
            sql += " AND is_posted = 1";
        // The bound is strict, so a transaction dated exactly at before is left out.
        if (before is not null)
            sql += " AND date_utc < @before";

        using var cmd = connection.CreateTextCommand(sql + ";");
        cmd.WithParameter("@id", accountId.FormatGuid());
        if (before is not null)
            cmd.WithParameter("@before", before.Value.FormatDateTimeUtc());

        using var reader = cmd.ExecuteReader();
        // The id is compared as formatted text, in the same form used when binding @id, to tell
        // which side of a transfer this account is on.
        var id = accountId.FormatGuid();
        while (reader.Read())
        {
            var type = (TransactionType)reader.GetInt32(0);
            var accountSide = reader.GetString(1);
            var amount = reader.GetString(2).ParseDecimal();
            // True when this account is the source side; the transfer arm below then subtracts
            // amount.
            var isSourceSide = accountSide == id;

            // Example: a transfer of 100 from A to B with to_amount 90 gives A −100 and B +90;
            // with to_amount null B gets +100. Expense and DebtOut subtract, Income and DebtIn
            // add, and any unlisted type adds nothing.
            balance += type switch
            {
                TransactionType.Expense => -amount,
                TransactionType.Income => amount,
                // Перевод: со стороны account_id списывается amount, на сторону to_account_id
                // зачисляется to_amount (или amount, если to_amount не задан).
                TransactionType.Transfer => isSourceSide ? -amount :
                    (reader.GetNullableString(4) ?? reader.GetString(2)).ParseDecimal(),
                TransactionType.DebtIn => amount,
                TransactionType.DebtOut => -amount,
                // Корректировка уже несёт ЗНАК в amount: положительный — заполнение, отрицательный — списание.
                TransactionType.BalanceAdjustment => amount,
                _ => 0m
            };
        }

        return balance;
    }

    /// <summary>
    /// Columns are read by name, so the column order of SELECT * does not matter; nullable text
    /// columns map to null properties, and present ones are parsed.
    /// </summary>
    private static Account Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(reader.GetOrdinal("id")).ParseGuid(),
        Name = reader.GetString(reader.GetOrdinal("name")),
        Type = (AccountType)reader.GetInt32(reader.GetOrdinal("type")),
        CurrencyCode = reader.GetString(reader.GetOrdinal("currency_code")),
        OpeningBalance = reader.GetString(reader.GetOrdinal("opening_balance")).ParseDecimal(),
        OpeningDate = reader.GetNullableString(reader.GetOrdinal("opening_date")) is { } od
            ? od.ParseDateOnly() : null,
        Note = reader.GetNullableString(reader.GetOrdinal("note")),
        IsArchived = reader.GetInt32(reader.GetOrdinal("is_archived")) != 0,
        OnBudget = reader.GetInt32(reader.GetOrdinal("on_budget")) != 0,
        InstrumentId = reader.GetNullableString(reader.GetOrdinal("instrument_id")) is { } instr
            ? instr.ParseGuid() : null,
        SpreadPercent = reader.GetNullableString(reader.GetOrdinal("spread_percent")) is { } spr
            ? spr.ParseDecimal() : null,
        CreatedAtUtc = reader.GetString(reader.GetOrdinal("created_at_utc")).ParseDateTime()
    };
}
