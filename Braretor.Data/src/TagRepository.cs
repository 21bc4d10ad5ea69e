/*
 * Stores tags in the SQLite tags table and reads their usage from transaction_tags, which links
 * tags to transactions. Names are trimmed on write. Lookup by name compares ignoring case in C#,
 * so FindOrCreate reuses an existing tag whatever its case. GetAll sorts by name, while
 * GetAllByUsage and GetUsageCounts count rows in transaction_tags per tag.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Braretor.Converters;
using Braretor.Core.Model;

namespace Braretor.Data;

public sealed class TagRepository
{
    private readonly SqliteConnection _connection;
    public TagRepository(SqliteConnection connection) => _connection = connection;

    public void Add(Tag tag)
    {
        // Blank names throw before any SQL runs; "  Food " is saved as "Food", while the passed
        // object keeps its spaces.
        ArgumentException.ThrowIfNullOrWhiteSpace(tag.Name);
        using var command = _connection.CreateTextCommand(
            "INSERT INTO tags (id, name) VALUES (@id, @name);")
            .WithParameter("@id", tag.Id.FormatGuid()).WithParameter("@name", tag.Name.Trim());
        // Add does not look for a tag with the same name; FindOrCreate does that check before
        // calling it.
        command.ExecuteNonQuery();
    }

    public void Update(Tag tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag.Name);
        using var command = _connection.CreateTextCommand(
            "UPDATE tags SET name = @name WHERE id = @id;")
            .WithParameter("@id", tag.Id.FormatGuid()).WithParameter("@name", tag.Name.Trim());
        // Zero affected rows means the id is not in the table, and this is reported as an
        // exception.
        if (command.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Тег {tag.Id} не найден.");
    }

    public void Delete(Guid id)
    {
        using var command = _connection.CreateTextCommand("DELETE FROM tags WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid());
        // Unlike Update, deleting an unknown id affects no rows and raises nothing.
        command.ExecuteNonQuery();
    }

    /// <summary>Сколько раз каждый тег записан на транзакциях — для сортировки по частоте.</summary>
    public Dictionary<Guid, int> GetUsageCounts()
    {
        using var command = _connection.CreateTextCommand(
            "SELECT tag_id, COUNT(*) FROM transaction_tags GROUP BY tag_id;");
        using var reader = command.ExecuteReader();
        // Tags never used on a transaction get no entry here, whereas GetAllByUsage keeps them
        // with a count of 0.
        var result = new Dictionary<Guid, int>();
        while (reader.Read()) result[reader.GetString(0).ParseGuid()] = reader.GetInt32(1);
        return result;
    }

    public List<Tag> GetAll()
    {
        using var command = _connection.CreateTextCommand(
            "SELECT id, name FROM tags ORDER BY name COLLATE NOCASE;");
        using var reader = command.ExecuteReader();
        var list = new List<Tag>();
        while (reader.Read()) list.Add(Read(reader));
        return list;
    }

    public Tag? GetById(Guid id)
    {
        using var command = _connection.CreateTextCommand("SELECT id, name FROM tags WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid());
        using var reader = command.ExecuteReader();
        // Only the first row is read; the result is null when the id is absent.
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>Без учёта регистра — «Продукты» и «продукты» один тег.</summary>
    public Tag? GetByName(string name)
    {
        var trimmed = name.Trim();
        // Every tag row is read and compared in C# with OrdinalIgnoreCase, which also matches
        // Cyrillic case pairs like the example above; the cost grows with the number of tags.
        using var command = _connection.CreateTextCommand("SELECT id, name FROM tags;");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // If several stored names differ only by case, the first one the query returns wins.
            if (string.Equals(reader.GetString(1), trimmed, StringComparison.OrdinalIgnoreCase))
                return Read(reader);
        }
        return null;
    }

    /// <summary>Тег берётся по имени или создаётся на месте. <see langword="null"/> — пустое имя,
    /// тега не получается.</summary>
    public Tag? FindOrCreate(string name)
    {
        // Whitespace-only names return null before any query, so Add's guard is never reached from
        // here.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var existing = GetByName(name);
        if (existing is not null) return existing;
        // The trimmed name goes on the returned object too, so it matches what Add writes.
        var tag = new Tag { Name = name.Trim() };
        Add(tag);
        return tag;
    }

    /// <summary>Чаще всего используемые теги — вперёд.</summary>
    public List<Tag> GetAllByUsage()
    {
        // The LEFT JOIN keeps unused tags with uses = 0 at the end, and equal counts are sorted by
        // name; Read takes only columns 0 and 1, so the count is not returned.
        using var command = _connection.CreateTextCommand(
            """
            SELECT t.id, t.name, COUNT(tt.transaction_id) AS uses
            FROM tags t
            LEFT JOIN transaction_tags tt ON tt.tag_id = t.id
            GROUP BY t.id
            ORDER BY uses DESC, t.name COLLATE NOCASE;
            """);
        using var reader = command.ExecuteReader();
        var list = new List<Tag>();
        while (reader.Read()) list.Add(Read(reader));
        return list;
    }

    /// <summary>
    /// Expects id in column 0 and name in column 1, which every SELECT in this class puts first.
    /// </summary>
    private static Tag Read(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0).ParseGuid(),
        Name = reader.GetString(1),
    };
}
