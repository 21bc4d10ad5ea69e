/*
 * Stores counterparties in the counterparties table as a flat list whose tree shape comes from
 * parent_id, and maps each row to a Counterparty object. Ids are stored as "D"-format GUID strings
 * and flags as 0/1 integers. Every SELECT lists the columns in the order ReadCounterparty expects.
 * All commands share the one injected connection.
 */
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;
using static Braretor.Converters.ConversionExtensions;

namespace Braretor.Data;

/// <summary>
/// Справочник контрагентов. Один плоский список; дерево строится через
/// ParentId (null = корень). Строит структуру UI без отдельной таблицы.
/// </summary>
public sealed class CounterpartyRepository
{
    private readonly SqliteConnection connection;

    /// <summary>
    /// Column order here fixes the ordinals ReadCounterparty reads: 0 id, 1 parent_id, 2 name, 3
    /// note, 4 is_archived, 5 sort_order.
    /// </summary>
    private const string Columns = "id, parent_id, name, note, is_archived, sort_order";

    public CounterpartyRepository(SqliteConnection connection)
    {
        this.connection = connection;
    }

    public void Add(Counterparty counterparty)
    {
        // A blank name is rejected; a valid name is trimmed before it is stored. ParentId is
        // written as given and is not checked against existing rows.
        ArgumentException.ThrowIfNullOrWhiteSpace(counterparty.Name);
        using SqliteCommand command = connection.CreateTextCommand("""
            INSERT INTO counterparties (id, parent_id, name, note, is_archived, sort_order)
            VALUES (@id, @parent, @name, @note, @archived, @sort);
            """)
            .WithParameter("@id", counterparty.Id.FormatGuid())
            .WithParameter("@parent", counterparty.ParentId?.FormatGuid())
            .WithParameter("@name", counterparty.Name.Trim())
            .WithParameter("@note", counterparty.Note)
            .WithParameter("@archived", counterparty.IsArchived ? 1 : 0)
            .WithParameter("@sort", counterparty.SortOrder);

        command.ExecuteNonQuery();
    }

    public void Update(Counterparty counterparty)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(counterparty.Name);
        using SqliteCommand command = connection.CreateTextCommand("""
            UPDATE counterparties SET parent_id = @parent, name = @name, note = @note,
                   is_archived = @archived, sort_order = @sort
            WHERE id = @id;
            """)
            .WithParameter("@id", counterparty.Id.FormatGuid())
            .WithParameter("@parent", counterparty.ParentId?.FormatGuid())
            .WithParameter("@name", counterparty.Name.Trim())
            .WithParameter("@note", counterparty.Note)
            .WithParameter("@archived", counterparty.IsArchived ? 1 : 0)
            .WithParameter("@sort", counterparty.SortOrder);

        // A zero row count means the id did not exist, so the update is reported as an error
        // instead of being silently lost.
        if (command.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Контрагент {counterparty.Id} не найден.");
    }

    /// <summary>
    /// Deleting an id that does not exist is silently ignored, unlike Update and SetArchived.
    /// </summary>
    public void Delete(Guid id)
    {
        using SqliteCommand command = connection.CreateTextCommand("DELETE FROM counterparties WHERE id = @id;").WithParameter("@id", id.FormatGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>Одной транзакцией расставляет порядок и родителей (перетаскивание в дереве).</summary>
    public void SetOrder(IReadOnlyList<(Guid Id, Guid? ParentId, int SortOrder)> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty list returns before any transaction is opened.
        if (items.Count == 0) return;

        using SqliteTransaction transaction = connection.BeginTransaction();
        foreach ((Guid id, Guid? parentId, int sort) in items)
        {
            using SqliteCommand command = connection.CreateTextCommand("UPDATE counterparties SET parent_id = @parent, sort_order = @sort WHERE id = @id;")
                .WithParameter("@id", id.FormatGuid())
                .WithParameter("@parent", parentId?.FormatGuid())
                .WithParameter("@sort", sort);
            // Microsoft.Data.Sqlite rejects a command run on a connection with a pending
            // transaction unless the command is bound to that transaction.
            command.Transaction = transaction;
            command.ExecuteNonQuery();
        }
        // If any update throws, the transaction is disposed without Commit and rolls back, so a
        // drag never leaves a half-applied order.
        transaction.Commit();
    }

    public void SetArchived(Guid id, bool archived)
    {
        using SqliteCommand command = connection.CreateTextCommand("UPDATE counterparties SET is_archived = @archived WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid())
            .WithParameter("@archived", archived ? 1 : 0);
        if (command.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Контрагент {id} не найден.");
    }

    public List<Counterparty> GetAll(bool includeArchived = false)
    {
        string sql = $"SELECT {Columns} FROM counterparties";
        // Archived rows are hidden unless requested. Rows with equal sort_order fall back to name
        // order.
        if (!includeArchived) sql += " WHERE is_archived = 0";
        sql += " ORDER BY sort_order, name COLLATE NOCASE;";

        using SqliteCommand command = connection.CreateTextCommand(sql);
        using SqliteDataReader reader = command.ExecuteReader();
        var result = new List<Counterparty>();
        while (reader.Read())
            result.Add(ReadCounterparty(reader));
        return result;
    }

    /// <summary>Точное совпадение имени (без учёта регистра) — для FindOrCreate.</summary>
    public Counterparty? GetByName(string name)
    {
        string trimmed = name.Trim();
        using SqliteCommand command = connection.CreateTextCommand($"SELECT {Columns} FROM counterparties;");
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The comparison runs in C# with OrdinalIgnoreCase, which also folds Cyrillic letters;
            // SQLite NOCASE folds only ASCII. Archived rows are scanned too, and the first match
            // in table order wins.
            if (string.Equals(reader.GetString(2), trimmed, StringComparison.OrdinalIgnoreCase))
                return ReadCounterparty(reader);
        }
        return null;
    }

    /// <summary>Находит контрагента по имени или создаёт нового — для импорта файлов.</summary>
    public Counterparty? FindOrCreate(string name)
    {
        // A null or whitespace name yields null instead of an exception, so imports can skip empty
        // cells.
        if (string.IsNullOrWhiteSpace(name)) return null;

        var existing = GetByName(name);
        if (existing is not null) return existing;

        var counterparty = new Counterparty { Name = name.Trim() };
        // Add trims the name again; here it is already trimmed, so the returned object matches the
        // stored row.
        Add(counterparty);
        return counterparty;
    }

    /// <summary>
    /// Все контрагенты, отсортированные по частоте использования в операциях (сверху — чаще);
    /// без использования — по алфавиту. Для дропдауна «История и правила».
    /// </summary>
    public List<Counterparty> GetAllByUsage()
    {
        using SqliteCommand command = connection.CreateTextCommand($"""
            SELECT {ColumnsFor("c")}, COUNT(t.id) AS uses
            FROM counterparties c
            LEFT JOIN transactions t ON t.counterparty_id = c.id
            GROUP BY c.id
            ORDER BY uses DESC, c.name COLLATE NOCASE;
            """);

        using SqliteDataReader reader = command.ExecuteReader();
        var result = new List<Counterparty>();
        while (reader.Read())
            result.Add(ReadCounterparty(reader));
        return result;
    }

    public Counterparty? GetById(Guid id)
    {
        using SqliteCommand command = connection.CreateTextCommand($"SELECT {Columns} FROM counterparties WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid());
        using SqliteDataReader reader = command.ExecuteReader();
        // An unknown id returns null rather than throwing.
        return reader.Read() ? ReadCounterparty(reader) : null;
    }

    /// <summary>
    /// The join with transactions makes a bare "id" ambiguous, so the columns are qualified with
    /// the table alias in the same order as Columns.
    /// </summary>
    private static string ColumnsFor(string alias) =>
        $"{alias}.id, {alias}.parent_id, {alias}.name, {alias}.note, {alias}.is_archived, {alias}.sort_order";

    /// <summary>
    /// The extra uses column at ordinal 6 in GetAllByUsage is simply not read. A NULL parent_id
    /// maps to a null ParentId, which marks a root.
    /// </summary>
    private static Counterparty ReadCounterparty(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0).ParseGuid(),
        ParentId = reader.GetNullableString(1) is { } parent ? parent.ParseGuid() : null,
        Name = reader.GetString(2),
        Note = reader.GetNullableString(3),
        IsArchived = reader.GetInt32(4) != 0,
        SortOrder = reader.GetInt32(5),
    };
}
