/*
 * Stores and loads financial operations in SQLite. Each operation's row goes in transactions, and
 * its splits and tag links go in transaction_splits and transaction_tags. Writes run inside a
 * database transaction opened on the shared connection: Add inserts, Update deletes the row by id
 * and reinserts it, and Delete and DeleteInRange remove rows. Reads map rows with ReadTransaction,
 * then attach splits and tags through LoadChildren, which runs one query per child table. Ids,
 * amounts and dates are written as strings from the Braretor.Converters format helpers and read
 * back with the matching parse helpers.
 */
using Braretor.Converters;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>CRUD + запросы к журналу операций. Сплиты и теги живут в отдельных таблицах
/// и при записи/чтении привязываются к операции.</summary>
public sealed class TransactionRepository
{
    /// <summary>
    /// Every method runs its commands and transactions on this one connection. This class never
    /// opens, closes or disposes it.
    /// </summary>
    private readonly SqliteConnection _connection;

    public TransactionRepository(SqliteConnection connection)
    {
        _connection = connection;
    }

    public void Add(Transaction t)
    {
        TransactionRules.Validate(t);

        // If Insert throws, the using disposes tx without Commit, so the operation row and any
        // splits or tags already written are rolled back together.
        using var tx = _connection.BeginTransaction();
        Insert(t, tx);
        tx.Commit();
    }

    /// <summary>Сохраняет изменения операции (по Id): переписывает строку и
    /// полностью заменяет сплиты/теги. ModifiedAtUtc выставляется на текущий UTC.</summary>
    public void Update(Transaction t)
    {
        TransactionRules.Validate(t);
        // The timestamp is set on the caller's object before the write, so the object keeps the
        // new value even if the write then fails.
        t.ModifiedAtUtc = DateTime.UtcNow;

        using var tx = _connection.BeginTransaction();
        // requireExists makes Update throw InvalidOperationException for an unknown id instead of
        // quietly inserting a new operation. The reinsert reuses t.Id, so CreatedAtUtc is whatever
        // the caller's object carries.
        DeleteInternal(t.Id, tx, requireExists: true);
        Insert(t, tx);
        tx.Commit();
    }

    public void Delete(Guid id)
    {
        using var tx = _connection.BeginTransaction();
        // Throws when no row has this id, and then nothing is committed.
        DeleteInternal(id, tx, requireExists: true);
        tx.Commit();
    }

    /// <summary>Удаляет все операции с датой в полуинтервале [fromUtc, toUtcExclusive).
    /// Возвращает количество удалённых строк.</summary>
    public int DeleteInRange(DateTime? fromUtc, DateTime? toUtcExclusive)
    {
        // The "1=1" base lets each optional bound append " AND ..." without tracking which
        // condition comes first. With both bounds null, the statement deletes every row.
        var sql = "DELETE FROM transactions WHERE 1=1";

        using var tx = _connection.BeginTransaction();
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;

        // SQLite compares the stored date strings, so the range follows the string order of
        // FormatDateTimeUtc output. The lower bound is inclusive and the upper bound is exclusive.
        if (fromUtc is { } f)
        {
            sql += " AND date_utc >= @from";
            cmd.WithParameter("@from", f.FormatDateTimeUtc());
        }
        if (toUtcExclusive is { } t)
        {
            sql += " AND date_utc < @to";
            cmd.WithParameter("@to", t.FormatDateTimeUtc());
        }

        cmd.CommandText = sql;
        var affected = cmd.ExecuteNonQuery();
        tx.Commit();
        return affected;
    }

    /// <summary>Массовое обновление суточного порядка для переданного списка операций.</summary>
    public void SetIntradayOrder(IReadOnlyList<(Guid Id, int Order)> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty list returns before any transaction is opened.
        if (items.Count == 0) return;
        using var tx = _connection.BeginTransaction();
        foreach (var (id, order) in items)
        {
            // A new command is built for each item. An id with no matching row updates nothing and
            // raises no error, because the affected count is not checked. All updates commit
            // together after the loop.
            using var cmd = _connection.CreateTextCommand("UPDATE transactions SET intraday_order = @order WHERE id = @id;")
                .WithParameter("@order", order)
                .WithParameter("@id", id.FormatGuid());
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public int Count()
    {
        using var cmd = _connection.CreateTextCommand("SELECT COUNT(*) FROM transactions;");
        // SQLite returns COUNT(*) as a 64-bit integer, so it is unboxed as long before being
        // narrowed to int.
        return (int)(long)(cmd.ExecuteScalar() ?? 0L);
    }

    public Transaction? GetById(Guid id)
    {
        using var cmd = _connection.CreateTextCommand("SELECT * FROM transactions WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid());
        using var reader = cmd.ExecuteReader();
        // An unknown id yields null, unlike Update and Delete, which throw.
        if (!reader.Read()) return null;
        var t = ReadTransaction(reader);
        // The reader is closed before LoadChildren runs its own commands on the same connection.
        reader.Close();
        LoadChildren([t]);
        return t;
    }

    public List<Transaction> Query(TransactionFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);

        // Each non-null filter appends another AND condition, so all supplied filters must hold at
        // once.
        var sql = "SELECT * FROM transactions WHERE 1=1";

        using var cmd = _connection.CreateCommand();

        if (filter.FromUtc is { } from)
        {
            sql += " AND date_utc >= @from";
            cmd.WithParameter("@from", from.FormatDateTimeUtc());
        }
        if (filter.ToUtc is { } to)
        {
            sql += " AND date_utc < @to";
            cmd.WithParameter("@to", to.FormatDateTimeUtc());
        }
        if (filter.AccountId is { } accountId)
        {
            // An account matches either side of a transfer, whether as source or as destination.
            sql += " AND (account_id = @account OR to_account_id = @account)";
            cmd.WithParameter("@account", accountId.FormatGuid());
        }
        if (filter.CategoryId is { } categoryId)
        {
            // A category matches the operation's own category or any of its splits. The same
            // @category parameter serves both places.
            sql += " AND (category_id = @category OR id IN (SELECT transaction_id FROM transaction_splits WHERE category_id = @category))";
            cmd.WithParameter("@category", categoryId.FormatGuid());
        }
        if (filter.Type is { } type)
        {
            sql += " AND type = @type";
            cmd.WithParameter("@type", (int)type);
        }
        if (filter.Types is { Count: > 0 } types)
        {
            // Types is inlined as integer enum values rather than parameters, e.g. values 1 and 3
            // give "type IN (1, 3)". If Type is also set, both conditions apply, so rows come back
            // only when Type is among Types.
            sql += " AND type IN (" + string.Join(", ", types.Select(static x => (int)x)) + ")";
        }
        if (filter.IsPosted is { } posted)
        {
            sql += " AND is_posted = @posted";
            cmd.WithParameter("@posted", posted ? 1 : 0);
        }
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            // Поиск по comment через функцию SQLite lower_u. Спецсимволы LIKE экранируются,
            // значение передаётся параметром, поэтому ESCAPE '\' действует на него.
            sql += " AND lower_u(comment) LIKE @search ESCAPE '\\'";
            // Backslash is escaped first; otherwise the backslashes added for % and _ would be
            // doubled. Example: "50%_x" becomes "50\%\_x", bound as "%50\%\_x%", which matches
            // that literal text anywhere in the comment.
            var escaped = filter.SearchText.ToLowerInvariant()
                             .Replace("\\", "\\\\")
                             .Replace("%", "\\%")
                             .Replace("_", "\\_");
            cmd.WithParameter("@search", "%" + escaped + "%");
        }

        // Results run newest first, with created_at_utc breaking ties between equal dates. Limit
        // and Offset page through this order.
        sql += " ORDER BY date_utc DESC, created_at_utc DESC LIMIT @limit OFFSET @offset;";
        cmd.WithParameter("@limit", filter.Limit).WithParameter("@offset", filter.Offset);
        cmd.CommandText = sql;

        var result = new List<Transaction>();
        // The reader is disposed by the end of this block, before LoadChildren issues its queries.
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read()) result.Add(ReadTransaction(reader));
        }
        LoadChildren(result);
        return result;
    }

    /// <summary>
    /// Runs inside the caller's dbtx and never commits. The caller decides whether the row, splits
    /// and tags persist.
    /// </summary>
    private void Insert(Transaction t, SqliteTransaction dbtx)
    {
        const string insertTx = @"INSERT INTO transactions (id, type, date_utc, account_id, amount, base_amount,
                          to_account_id, to_amount, category_id, envelope_id, counterparty_id,
                          debt_id, comment, is_posted, created_at_utc, modified_at_utc, intraday_order)
VALUES (@id, @type, @date, @account, @amount, @base,
        @toAccount, @toAmount, @category, @envelope, @counterparty,
        @debt, @comment, @posted, @created, @modified, @intraday);";

        using (var cmd = _connection.CreateTextCommand(insertTx)
                   .WithParameter("@id", t.Id.FormatGuid())
                   .WithParameter("@type", (int)t.Type)
                   .WithParameter("@date", t.DateUtc.FormatDateTimeUtc())
                   .WithParameter("@account", t.AccountId.FormatGuid())
                   .WithParameter("@amount", t.Amount.FormatDecimal())
                   .WithParameter("@base", t.BaseAmount.FormatDecimal())
                   .WithParameter("@toAccount", t.ToAccountId.HasValue ? t.ToAccountId.Value.FormatGuid() : null)
                   .WithParameter("@toAmount", t.ToAmount.HasValue ? t.ToAmount.Value.FormatDecimal() : null)
                   .WithParameter("@category", t.CategoryId.HasValue ? t.CategoryId.Value.FormatGuid() : null)
                   .WithParameter("@envelope", t.EnvelopeId.HasValue ? t.EnvelopeId.Value.FormatGuid() : null)
                   .WithParameter("@counterparty", t.CounterpartyId.HasValue ? t.CounterpartyId.Value.FormatGuid() : null)
                   .WithParameter("@debt", t.DebtId.HasValue ? t.DebtId.Value.FormatGuid() : null)
                   .WithParameter("@comment", t.Comment)
                   .WithParameter("@posted", t.IsPosted ? 1 : 0)
                   .WithParameter("@created", t.CreatedAtUtc.FormatDateTimeUtc())
                   .WithParameter("@modified", t.ModifiedAtUtc.FormatDateTimeUtc())
                   .WithParameter("@intraday", t.IntradayOrder))
        {
            cmd.Transaction = dbtx;
            cmd.ExecuteNonQuery();
        }

        const string insertSplit = @"INSERT INTO transaction_splits (id, transaction_id, category_id, amount, note)
VALUES (@id, @tx, @category, @amount, @note);";
        // Splits are written exactly as given, one row each under its own Id, with no
        // deduplication.
        foreach (var s in t.Splits)
        {
            using var cmd = _connection.CreateTextCommand(insertSplit)
                .WithParameter("@id", s.Id.FormatGuid())
                .WithParameter("@tx", t.Id.FormatGuid())
                .WithParameter("@category", s.CategoryId.FormatGuid())
                .WithParameter("@amount", s.Amount.FormatDecimal())
                .WithParameter("@note", s.Note);
            cmd.Transaction = dbtx;
            cmd.ExecuteNonQuery();
        }

        const string insertTag = "INSERT INTO transaction_tags (transaction_id, tag_id) VALUES (@tx, @tag);";
        // Distinct ensures that a tag repeated in TagIds produces a single link row.
        foreach (var tag in t.TagIds.Distinct())
        {
            using var cmd = _connection.CreateTextCommand(insertTag)
                .WithParameter("@tx", t.Id.FormatGuid())
                .WithParameter("@tag", tag.FormatGuid());
            cmd.Transaction = dbtx;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes only the transactions row. Update and Delete both pass requireExists as true, so a
    /// missing id throws.
    /// </summary>
    private void DeleteInternal(Guid id, SqliteTransaction dbtx, bool requireExists)
    {
        const string sql = "DELETE FROM transactions WHERE id = @id;";
        using var cmd = _connection.CreateTextCommand(sql).WithParameter("@id", id.FormatGuid());
        cmd.Transaction = dbtx;
        var affected = cmd.ExecuteNonQuery();
        if (requireExists && affected == 0)
            throw new InvalidOperationException($"Операция {id} не найдена.");
    }

    /// <summary>Подгружает сплиты и теги одним запросом на каждый — без IN(SELECT),
    /// одноуровневый перебор результата.</summary>
    private void LoadChildren(IReadOnlyList<Transaction> list)
    {
        // An empty list returns early, which also avoids building an empty "IN ()" clause.
        if (list.Count == 0) return;

        // The dictionary is keyed by the formatted id string so it matches the transaction_id text
        // read back. ToDictionary throws if list holds the same id twice.
        var byId = list.ToDictionary(x => x.Id.FormatGuid());
        // The formatted ids are inlined as quoted literals joined by commas. Both child queries
        // reuse this list.
        var idList = string.Join(",", byId.Keys.Select(static v => "'" + v + "'"));

        using (var cmd = _connection.CreateTextCommand("SELECT transaction_id, id, category_id, amount, note FROM transaction_splits WHERE transaction_id IN (" + idList + ");"))
        {
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var txId = reader.GetString(0);
                // The IN filter ensures each child row belongs to a requested id, so the lookup
                // finds it. Splits are appended to whatever the object's collection already holds.
                byId[txId].Splits.Add(new TransactionSplit
                {
                    Id = reader.GetString(1).ParseGuid(),
                    CategoryId = reader.GetString(2).ParseGuid(),
                    Amount = reader.GetString(3).ParseDecimal(),
                    Note = reader.GetNullableString(4),
                });
            }
        }

        using (var cmd = _connection.CreateTextCommand("SELECT transaction_id, tag_id FROM transaction_tags WHERE transaction_id IN (" + idList + ");"))
        {
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var txId = reader.GetString(0);
                byId[txId].TagIds.Add(reader.GetString(1).ParseGuid());
            }
        }
    }

    /// <summary>
    /// Columns are found by name through GetOrdinal, so the mapping works with SELECT * whatever
    /// the column order. Nullable text columns become null, and is_posted is true for any nonzero
    /// value.
    /// </summary>
    private static Transaction ReadTransaction(SqliteDataReader r)
    {
        return new Transaction
        {
            Id = r.GetString(r.GetOrdinal("id")).ParseGuid(),
            Type = (TransactionType)r.GetInt32(r.GetOrdinal("type")),
            DateUtc = r.GetString(r.GetOrdinal("date_utc")).ParseDateTime(),
            AccountId = r.GetString(r.GetOrdinal("account_id")).ParseGuid(),
            Amount = r.GetString(r.GetOrdinal("amount")).ParseDecimal(),
            BaseAmount = r.GetString(r.GetOrdinal("base_amount")).ParseDecimal(),
            ToAccountId = r.GetNullableString(r.GetOrdinal("to_account_id")) is { } toAccountStr ? toAccountStr.ParseGuid() : null,
            ToAmount = r.GetNullableString(r.GetOrdinal("to_amount")) is { } toAmtStr ? toAmtStr.ParseDecimal() : null,
            CategoryId = r.GetNullableString(r.GetOrdinal("category_id")) is { } catStr ? catStr.ParseGuid() : null,
            EnvelopeId = r.GetNullableString(r.GetOrdinal("envelope_id")) is { } envStr ? envStr.ParseGuid() : null,
            CounterpartyId = r.GetNullableString(r.GetOrdinal("counterparty_id")) is { } cpStr ? cpStr.ParseGuid() : null,
            DebtId = r.GetNullableString(r.GetOrdinal("debt_id")) is { } debtStr ? debtStr.ParseGuid() : null,
            Comment = r.GetNullableString(r.GetOrdinal("comment")),
            IsPosted = r.GetInt32(r.GetOrdinal("is_posted")) != 0,
            CreatedAtUtc = r.GetString(r.GetOrdinal("created_at_utc")).ParseDateTime(),
            ModifiedAtUtc = r.GetString(r.GetOrdinal("modified_at_utc")).ParseDateTime(),
            IntradayOrder = r.GetInt32(r.GetOrdinal("intraday_order")),
        };
    }
}
