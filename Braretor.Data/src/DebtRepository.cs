/*
 * Stores debt counterparties and debts in SQLite through the connection given to the constructor,
 * turning model objects into parameterised SQL and back. Writes first pass through DebtRules. Text
 * fields are trimmed or nulled, and GUIDs, decimals and dates are written as formatted strings.
 * Reads parse those strings back through ReadParty and ReadDebt, which depend on the column order
 * in PartyColumns and DebtColumns. Updates and SetClosed throw when no row matched, but deletes do
 * not. Repayments joins transactions and accounts to list payments made against debts.
 */
using Braretor.Converters;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>
/// Репозиторий контрагентов (dictionary) и операционных долгов. Отдельный
/// набор таблиц, не затрагивает Account/Transaction/
/// Category/Budget — так деньги счёта не меняются.
///
/// Долг хранится в <c>base_amount</c> = сумма валюты долга × курс на дату
/// (<c>Debt.BaseAmount</c>, целевая валюта — базовая): репорты читают эту
/// колонку, не пересчитывая курс.
/// </summary>
public sealed class DebtRepository
{
    /// <summary>
    /// Column order is positional for ReadParty, from index 0 (id) to 6 (created_at_utc), so adding
    /// or reordering columns here means changing ReadParty's indexes as well.
    /// </summary>
    private const string PartyColumns =
        "id, name, kind, contact, note, is_archived, created_at_utc";

    /// <summary>
    /// Column order is positional for ReadDebt, from index 0 (id) to 12 (created_at_utc), so any
    /// change here has to be mirrored in ReadDebt's indexes.
    /// </summary>
    private const string DebtColumns =
        "id, party_id, direction, subject, amount, currency_code, base_amount, " +
        "date, due_date, comment, origin_transaction_id, is_closed, created_at_utc";

    /// <summary>
    /// Shared connection: this class never opens, closes or disposes it, so its lifetime belongs to
    /// the caller.
    /// </summary>
    private readonly SqliteConnection _connection;

    public DebtRepository(SqliteConnection connection)
    {
        _connection = connection;
    }

    // ----------------------------------------------------------- контрагенты

    public void AddParty(DebtParty party)
    {
        // Validation runs before the command is built, so a rejected party never reaches the
        // INSERT.
        DebtRules.Validate(party);
        using var command = _connection.CreateTextCommand("""
            INSERT INTO debt_parties (id, name, kind, contact, note, is_archived, created_at_utc)
            VALUES (@id, @name, @kind, @contact, @note, @archived, @created);
            """);
        command.WithParameter("@id", party.Id.FormatGuid());
        // The name is trimmed but never nulled, unlike contact and note, which go through
        // Normalize.
        command.WithParameter("@name", party.Name.Trim());
        // Enums are stored as their integer value, and ReadParty casts the integer straight back,
        // so renumbering DebtPartyKind changes the meaning of stored rows.
        command.WithParameter("@kind", (int)party.Kind);
        command.WithParameter("@contact", Normalize(party.Contact));
        command.WithParameter("@note", Normalize(party.Note));
        command.WithParameter("@archived", party.IsArchived ? 1 : 0);
        command.WithParameter("@created", party.CreatedAtUtc.FormatDateTimeUtc());
        command.ExecuteNonQuery();
    }

    public void UpdateParty(DebtParty party)
    {
        DebtRules.Validate(party);
        // created_at_utc is not in the SET list, so the creation time written by AddParty survives
        // every update.
        using var command = _connection.CreateTextCommand("""
            UPDATE debt_parties SET name = @name, kind = @kind, contact = @contact,
                   note = @note, is_archived = @archived
            WHERE id = @id;
            """);
        command.WithParameter("@id", party.Id.FormatGuid());
        command.WithParameter("@name", party.Name.Trim());
        command.WithParameter("@kind", (int)party.Kind);
        command.WithParameter("@contact", Normalize(party.Contact));
        command.WithParameter("@note", Normalize(party.Note));
        command.WithParameter("@archived", party.IsArchived ? 1 : 0);
        // Zero affected rows means no party has this id, and the exception keeps an unknown party
        // from being treated as saved.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Контрагент {party.Id} не найден.");
        }
    }

    /// <summary>
    /// Удаляет контрагента.
    /// </summary>
    public void DeleteParty(Guid id)
    {
        // There is no row-count check here, so deleting an unknown id simply does nothing.
        using var command = _connection.CreateTextCommand("DELETE FROM debt_parties WHERE id = @id;");
        command.WithParameter("@id", id.FormatGuid());
        command.ExecuteNonQuery();
    }

    public List<DebtParty> GetParties(bool includeArchived = false)
    {
        var sql = $"SELECT {PartyColumns} FROM debt_parties";
        // Archived parties are left out by default. GetPartyByName passes true so that archived
        // names are still matched.
        if (!includeArchived)
        {
            sql += " WHERE is_archived = 0";
        }
        // Names are sorted case-insensitively by SQLite's NOCASE collation.
        sql += " ORDER BY name COLLATE NOCASE;";

        using var command = _connection.CreateTextCommand(sql);
        using var reader = command.ExecuteReader();
        var items = new List<DebtParty>();
        while (reader.Read())
        {
            items.Add(ReadParty(reader));
        }
        return items;
    }

    public DebtParty? GetParty(Guid id)
    {
        using var command = _connection.CreateTextCommand($"SELECT {PartyColumns} FROM debt_parties WHERE id = @id;");
        command.WithParameter("@id", id.FormatGuid());
        using var reader = command.ExecuteReader();
        // Only the first row is read. The id is matched as the formatted GUID string.
        return reader.Read() ? ReadParty(reader) : null;
    }

    /// <summary>
    /// Поиск по имени без учёта регистра.
    /// </summary>
    public DebtParty? GetPartyByName(string name)
    {
        // Blank or whitespace-only input returns null without querying the database.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var normalized = name.Trim();
        // Matching happens in memory over every party, archived ones included, using the current
        // culture. This also folds case for non-ASCII letters, which SQLite's NOCASE collation
        // does not. If several names differ only by case, the first one returned wins.
        foreach (var party in GetParties(includeArchived: true))
        {
            if (string.Equals(
                    party.Name,
                    normalized,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                return party;
            }
        }
        return null;
    }

    // ------------------------------------------------------------- долги

    public void AddDebt(Debt debt)
    {
        // Validation runs before the command is built, so a rejected debt never reaches the
        // INSERT.
        DebtRules.Validate(debt);
        using var command = _connection.CreateTextCommand("""
            INSERT INTO debts (id, party_id, direction, subject, amount, currency_code, base_amount,
                               date, due_date, comment, origin_transaction_id, is_closed, created_at_utc)
            VALUES (@id, @party, @direction, @subject, @amount, @currency, @base,
                    @date, @due, @comment, @origin, @closed, @created);
            """);
        command.WithParameter("@id", debt.Id.FormatGuid());
        command.WithParameter("@party", debt.PartyId.FormatGuid());
        command.WithParameter("@direction", (int)debt.Direction);
        command.WithParameter("@subject", (int)debt.Subject);
        // Amounts are written as formatted decimal text and read back with ParseDecimal, so the
        // value round-trips as decimal text.
        command.WithParameter("@amount", debt.Amount.FormatDecimal());
        command.WithParameter("@currency", debt.CurrencyCode);
        // BaseAmount is stored as supplied. Nothing here recomputes it from Amount and a rate.
        command.WithParameter("@base", debt.BaseAmount.FormatDecimal());
        command.WithParameter("@date", debt.Date.FormatDateOnly());
        // A missing due date or origin transaction becomes a null parameter, and ReadDebt maps the
        // NULL column back to null.
        command.WithParameter("@due", debt.DueDate?.FormatDateOnly());
        command.WithParameter("@comment", Normalize(debt.Comment));
        command.WithParameter(
            "@origin",
            debt.OriginTransactionId?.FormatGuid());
        command.WithParameter("@closed", debt.IsClosed ? 1 : 0);
        command.WithParameter("@created", debt.CreatedAtUtc.FormatDateTimeUtc());
        command.ExecuteNonQuery();
    }

    public void UpdateDebt(Debt debt)
    {
        DebtRules.Validate(debt);
        // created_at_utc is not in the SET list, so a debt keeps its original creation time across
        // updates.
        using var command = _connection.CreateTextCommand("""
            UPDATE debts SET party_id = @party, direction = @direction, subject = @subject,
                   amount = @amount, currency_code = @currency, base_amount = @base,
                   date = @date, due_date = @due, comment = @comment,
                   origin_transaction_id = @origin, is_closed = @closed
            WHERE id = @id;
            """);
        command.WithParameter("@id", debt.Id.FormatGuid());
        command.WithParameter("@party", debt.PartyId.FormatGuid());
        command.WithParameter("@direction", (int)debt.Direction);
        command.WithParameter("@subject", (int)debt.Subject);
        command.WithParameter("@amount", debt.Amount.FormatDecimal());
        command.WithParameter("@currency", debt.CurrencyCode);
        command.WithParameter("@base", debt.BaseAmount.FormatDecimal());
        command.WithParameter("@date", debt.Date.FormatDateOnly());
        command.WithParameter("@due", debt.DueDate?.FormatDateOnly());
        command.WithParameter("@comment", Normalize(debt.Comment));
        command.WithParameter(
            "@origin",
            debt.OriginTransactionId?.FormatGuid());
        command.WithParameter("@closed", debt.IsClosed ? 1 : 0);
        // Zero affected rows means no debt has this id.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Долг {debt.Id} не найден.");
        }
    }

    public void DeleteDebt(Guid id)
    {
        using var command = _connection.CreateTextCommand("DELETE FROM debts WHERE id = @id;");
        command.WithParameter("@id", id.FormatGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only is_closed changes and DebtRules is skipped, so closing or reopening a debt needs just
    /// its id.
    /// </summary>
    public void SetClosed(Guid id, bool closed)
    {
        using var command = _connection.CreateTextCommand("UPDATE debts SET is_closed = @closed WHERE id = @id;");
        command.WithParameter("@id", id.FormatGuid());
        command.WithParameter("@closed", closed ? 1 : 0);
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Долг {id} не найден.");
        }
    }

    public List<Debt> GetDebts(Guid? partyId = null)
    {
        var sql = $"SELECT {DebtColumns} FROM debts";
        if (partyId is not null)
        {
            sql += " WHERE party_id = @party";
        }
        // Newest debts come first. Debts on the same date are then ordered by creation time,
        // newest first.
        sql += " ORDER BY date DESC, created_at_utc DESC;";

        using var command = _connection.CreateTextCommand(sql);
        // The parameter is added under the same condition that added the WHERE clause, which keeps
        // the SQL and its parameters in step.
        if (partyId is not null)
        {
            command.WithParameter("@party", partyId.Value.FormatGuid());
        }
        using var reader = command.ExecuteReader();
        var items = new List<Debt>();
        while (reader.Read())
        {
            items.Add(ReadDebt(reader));
        }
        return items;
    }

    public Debt? GetDebt(Guid id)
    {
        using var command = _connection.CreateTextCommand($"SELECT {DebtColumns} FROM debts WHERE id = @id;");
        command.WithParameter("@id", id.FormatGuid());
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadDebt(reader) : null;
    }

    /// <summary>
    /// Транзакции-выплаты по долгам с валютой счёта операции (для репортов).
    /// Транзакция, породившая долг, в выплаты не входит.
    /// </summary>
    public List<(Guid DebtId, DateOnly Date, decimal Amount, decimal BaseAmount, string CurrencyCode)>
        Repayments()
    {
        // The origin condition drops the transaction that created the debt. The IS NULL branch is
        // needed because comparing a NULL origin with <> yields NULL, which would otherwise drop
        // every payment on a debt that has no origin. The currency comes from the transaction's
        // account, not from the debt, so a repayment's currency can differ from the debt's.
        using var command = _connection.CreateTextCommand("""
            SELECT t.debt_id, t.date_utc, t.amount, t.base_amount, a.currency_code
            FROM transactions t
            JOIN debts d ON d.id = t.debt_id
            JOIN accounts a ON a.id = t.account_id
            WHERE t.debt_id IS NOT NULL
              AND (d.origin_transaction_id IS NULL OR d.origin_transaction_id <> t.id);
            """);
        using var reader = command.ExecuteReader();
        var items = new List<(Guid, DateOnly, decimal, decimal, string)>();
        while (reader.Read())
        {
            // Tuple fields follow the SELECT order: debt id, date, amount, base amount, account
            // currency.
            items.Add((
                ConversionExtensions.ParseGuid(reader.GetString(0)),
                DateOnly.FromDateTime(ConversionExtensions.ParseDateTime(reader.GetString(1)).ToLocalTime()),
                ConversionExtensions.ParseDecimal(reader.GetString(2)),
                ConversionExtensions.ParseDecimal(reader.GetString(3)),
                reader.GetString(4)));
        }
        return items;
    }

    /// <summary>
    /// Turns null, empty and whitespace-only text into null and trims everything else. For example,
    /// "  call back " becomes "call back" and "   " becomes null, so blank optional fields are
    /// stored as NULL.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static DebtParty ReadParty(SqliteDataReader reader)
    {
        // Indexes follow PartyColumns. Contact and note may be NULL, so they are read as nullable,
        // while the other columns are read as non-null.
        return new DebtParty
        {
            Id = ConversionExtensions.ParseGuid(reader.GetString(0)),
            Name = reader.GetString(1),
            Kind = (DebtPartyKind)reader.GetInt32(2),
            Contact = reader.GetNullableString(3),
            Note = reader.GetNullableString(4),
            IsArchived = reader.GetInt32(5) != 0,
            CreatedAtUtc = ConversionExtensions.ParseDateTime(reader.GetString(6)),
        };
    }

    private static Debt ReadDebt(SqliteDataReader reader)
    {
        // Indexes follow DebtColumns. The due date (8) and origin transaction (10) are parsed only
        // when non-null, so a missing value comes back as null instead of failing to parse.
        return new Debt
        {
            Id = ConversionExtensions.ParseGuid(reader.GetString(0)),
            PartyId = ConversionExtensions.ParseGuid(reader.GetString(1)),
            Direction = (DebtDirection)reader.GetInt32(2),
            Subject = (DebtSubject)reader.GetInt32(3),
            Amount = ConversionExtensions.ParseDecimal(reader.GetString(4)),
            CurrencyCode = reader.GetString(5),
            BaseAmount = ConversionExtensions.ParseDecimal(reader.GetString(6)),
            Date = ConversionExtensions.ParseDateOnly(reader.GetString(7)),
            DueDate = reader.GetNullableString(8) is string due
                ? ConversionExtensions.ParseDateOnly(due)
                : null,
            Comment = reader.GetNullableString(9),
            OriginTransactionId = reader.GetNullableString(10) is string origin
                ? ConversionExtensions.ParseGuid(origin)
                : null,
            IsClosed = reader.GetInt32(11) != 0,
            CreatedAtUtc = ConversionExtensions.ParseDateTime(reader.GetString(12)),
        };
    }
}
