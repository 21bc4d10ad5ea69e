using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Braretor.Converters;
using Braretor.Core.Model;

namespace Braretor.Data;

public sealed class SettingsRepository
{
    private readonly SqliteConnection _connection;

    /// <summary>Ключ учётной валюты базы.</summary>
    public const string BaseCurrencyKey = "base_currency";

    public const string PremiumEnabledKey = "premium_enabled";
    public const string CategorySortKey = "category_sort";
    public const string AccountSortKey = "account_sort";
    public const string FilterAccountFirstKey = "account_filter_first";

    /// <summary>Добавлять ли к портфелю инструменты в валюте, отличной от учётной.</summary>
    public const string CapitalIncludeForeignInstrumentsKey = "capital.include_foreign_instruments";

    public SettingsRepository(SqliteConnection connection) { _connection = connection; }

    public string? Get(string key)
    {
        using var command = _connection.CreateTextCommand("SELECT value FROM settings WHERE key = @key;")
            .WithParameter("@key", key);
        // Returns null when the key is absent, and also when the stored value is not text.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// This is an upsert: a new key is inserted and an existing one is overwritten.
    /// </summary>
    public void Set(string key, string value)
    {
        using var command = _connection.CreateTextCommand(
            "INSERT INTO settings(key, value) VALUES (@key, @value) ON CONFLICT(key) DO UPDATE SET value = @value;")
            .WithParameter("@key", key).WithParameter("@value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>Код учётной (опорной) валюты базы. Если он не задан — исключение.</summary>
    public string BaseCurrencyCode =>
        Get(BaseCurrencyKey) ?? throw new InvalidOperationException(
            "База не инициализирована: не задана учётная валюта.");

    public bool PremiumEnabled
    {
        get => Get(PremiumEnabledKey) == "1";
        set => Set(PremiumEnabledKey, value ? "1" : "0");
    }

    public CategorySortMode CategorySort
    {
        // Any unknown or missing value falls back to Frequency instead of throwing.
        get => Get(CategorySortKey) switch
        {
            "turnover" => CategorySortMode.Turnover,
            "alpha" => CategorySortMode.Alphabetical,
            _ => CategorySortMode.Frequency,
        };
        // Frequency, and any enum value not listed, is stored as "frequency", which the getter
        // maps back to Frequency.
        set => Set(CategorySortKey, value switch
        {
            CategorySortMode.Turnover => "turnover",
            CategorySortMode.Alphabetical => "alpha",
            _ => "frequency",
        });
    }

    public AccountSortMode AccountSort
    {
        // Any unknown or missing value falls back to OperationCount.
        get => Get(AccountSortKey) switch
        {
            "balance" => AccountSortMode.Balance,
            "alpha" => AccountSortMode.Alphabetical,
            _ => AccountSortMode.OperationCount,
        };
        set => Set(AccountSortKey, value switch
        {
            AccountSortMode.Balance => "balance",
            AccountSortMode.Alphabetical => "alpha",
            _ => "count",
        });
    }

    public bool FilterAccountFirst
    {
        // A missing key reads as true, because only a stored "0" turns this off. PremiumEnabled is
        // the opposite: it is on only when "1" is stored.
        get => Get(FilterAccountFirstKey) != "0";
        set => Set(FilterAccountFirstKey, value ? "1" : "0");
    }

    public bool CapitalIncludeForeignInstruments
    {
        // A missing key reads as true here too, so foreign instruments are included until the user
        // turns them off.
        get => Get(CapitalIncludeForeignInstrumentsKey) != "0";
        set => Set(CapitalIncludeForeignInstrumentsKey, value ? "1" : "0");
    }
}

public sealed class TagRepository
{
    private readonly SqliteConnection _connection;
    public TagRepository(SqliteConnection connection) => _connection = connection;

    public void Add(Tag tag)
    {
        // A null or whitespace-only name is rejected. Otherwise the name is trimmed before it is
        // stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(tag.Name);
        using var command = _connection.CreateTextCommand(
            "INSERT INTO tags (id, name) VALUES (@id, @name);")
            .WithParameter("@id", tag.Id.FormatGuid()).WithParameter("@name", tag.Name.Trim());
        command.ExecuteNonQuery();
    }

    public void Update(Tag tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag.Name);
        using var command = _connection.CreateTextCommand(
            "UPDATE tags SET name = @name WHERE id = @id;")
            .WithParameter("@id", tag.Id.FormatGuid()).WithParameter("@name", tag.Name.Trim());
        // Zero affected rows means no tag has this id. Update throws, whereas Delete silently does
        // nothing.
        if (command.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Тег {tag.Id} не найден.");
    }

    public void Delete(Guid id)
    {
        using var command = _connection.CreateTextCommand("DELETE FROM tags WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>Сколько раз каждый тег записан на транзакциях — для сортировки по частоте.</summary>
    public Dictionary<Guid, int> GetUsageCounts()
    {
        using var command = _connection.CreateTextCommand(
            "SELECT tag_id, COUNT(*) FROM transaction_tags GROUP BY tag_id;");
        using var reader = command.ExecuteReader();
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
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>Без учёта регистра — «Продукты» и «продукты» один тег.</summary>
    public Tag? GetByName(string name)
    {
        // Matching is done in .NET with OrdinalIgnoreCase, not in SQL. SQLite's NOCASE folds only
        // ASCII letters, so it would treat Cyrillic names differing only in case as different
        // tags.
        var trimmed = name.Trim();
        using var command = _connection.CreateTextCommand("SELECT id, name FROM tags;");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The first row that matches wins. If the table already holds two names differing only
            // in case, which one comes back depends on row order.
            if (string.Equals(reader.GetString(1), trimmed, StringComparison.OrdinalIgnoreCase))
                return Read(reader);
        }
        return null;
    }

    /// <summary>Тег берётся по имени или создаётся на месте. <see langword="null"/> — пустое имя,
    /// тега не получается.</summary>
    public Tag? FindOrCreate(string name)
    {
        // Blank input returns null here instead of reaching Add, which would throw.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var existing = GetByName(name);
        // Reuses the tag whose name differs only in case or surrounding spaces, so no duplicate is
        // created.
        if (existing is not null) return existing;
        // The name is trimmed so it matches what Add writes. For example, " Food " is stored as
        // "Food".
        var tag = new Tag { Name = name.Trim() };
        Add(tag);
        return tag;
    }

    /// <summary>Чаще всего используемые теги — вперёд.</summary>
    public List<Tag> GetAllByUsage()
    {
        // LEFT JOIN keeps tags that have never been used, with uses = 0. COUNT(tt.transaction_id)
        // counts only joined rows, not the NULL row produced for an unused tag.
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

    private static Tag Read(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0).ParseGuid(),
        Name = reader.GetString(1),
    };
}

public sealed class TradeRepository
{
    private readonly SqliteConnection _connection;
    public TradeRepository(SqliteConnection connection) => _connection = connection;

    public void Add(Trade trade)
    {
        // Validation runs before anything is written, so an invalid trade never reaches the table.
        TradeRules.Validate(trade);
        using var command = _connection.CreateTextCommand(
            """
            INSERT INTO trades (id, instrument_id, account_id, trade_date, kind,
                                quantity, price, amount, fee, comment, created_at_utc)
            VALUES (@id, @instrument, @account, @date, @kind,
                    @quantity, @price, @amount, @fee, @comment, @created);
            """)
               .WithParameter("@id", trade.Id.FormatGuid())
               .WithParameter("@instrument", trade.InstrumentId.FormatGuid())
               .WithParameter("@account", trade.AccountId.HasValue ? trade.AccountId.Value.FormatGuid() : null)
               .WithParameter("@date", trade.Date.FormatDateOnly())
               .WithParameter("@kind", (int)trade.Kind)
               .WithParameter("@quantity", trade.Quantity.FormatDecimal())
               .WithParameter("@price", trade.Price.FormatDecimal())
               .WithParameter("@amount", trade.Amount.FormatDecimal())
               .WithParameter("@fee", trade.Fee.FormatDecimal())
               .WithParameter("@comment", trade.Comment)
               .WithParameter("@created", trade.CreatedAtUtc.FormatDateTimeUtc());
        command.ExecuteNonQuery();
    }

    public void Delete(Guid id)
    {
        using var command = _connection.CreateTextCommand("DELETE FROM trades WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>Все сделки по инструменту; если <paramref name="toInclusive"/> задано,
    /// берутся только сделки до этой даты включительно.</summary>
    public List<Trade> GetByInstrument(Guid instrumentId, DateOnly? toInclusive = null)
    {
        var sql = "SELECT id, instrument_id, account_id, trade_date, kind, quantity, price, amount, fee, comment, created_at_utc\n"
                + "FROM trades WHERE instrument_id = @instrument";
        // The filter and its parameter go together: @to is bound only when this clause is
        // appended.
        if (toInclusive is not null) sql += " AND trade_date <= @to";
        // Trades on the same date are kept in the order they were created.
        sql += " ORDER BY trade_date, created_at_utc;";

        using var command = _connection.CreateTextCommand(sql)
            .WithParameter("@instrument", instrumentId.FormatGuid());
        if (toInclusive is { } to) command.WithParameter("@to", to.FormatDateOnly());

        using var reader = command.ExecuteReader();
        var list = new List<Trade>();
        while (reader.Read()) list.Add(ReadTrade(reader));
        return list;
    }

    private static Trade ReadTrade(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0).ParseGuid(),
        InstrumentId = reader.GetString(1).ParseGuid(),
        AccountId = reader.GetNullableString(2) is { } accountId ? accountId.ParseGuid() : null,
        Date = reader.GetString(3).ParseDateOnly(),
        Kind = (TradeKind)reader.GetInt32(4),
        Quantity = reader.GetString(5).ParseDecimal(),
        Price = reader.GetString(6).ParseDecimal(),
        Amount = reader.GetString(7).ParseDecimal(),
        Fee = reader.GetString(8).ParseDecimal(),
        Comment = reader.GetNullableString(9),
        CreatedAtUtc = reader.GetString(10).ParseDateTime(),
    };
}
