/*
 * Reads and writes string key–value pairs in the SQLite settings table and puts typed properties
 * on top of them. Each property getter goes through Get and each setter through Set, so every
 * access is its own query and nothing is cached. Enums and flags are stored as short text codes,
 * and getters map missing or unknown text to a default.
 */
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

    /// <summary>
    /// The caller supplies the connection and it must be open before any Get or Set; the repository
    /// never opens or disposes it.
    /// </summary>
    public SettingsRepository(SqliteConnection connection) { _connection = connection; }

    public string? Get(string key)
    {
        using var command = _connection.CreateTextCommand("SELECT value FROM settings WHERE key = @key;")
            .WithParameter("@key", key);
        // A missing key makes ExecuteScalar return null, and the as cast also turns a stored NULL
        // (DBNull) into null.
        return command.ExecuteScalar() as string;
    }

    public void Set(string key, string value)
    {
        // Upsert: a new key is inserted, an existing one has its value overwritten; SQLite
        // requires key to be unique or primary for ON CONFLICT(key) to apply.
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
        // Only the exact text "1" means enabled, so a missing key reads as false.
        get => Get(PremiumEnabledKey) == "1";
        set => Set(PremiumEnabledKey, value ? "1" : "0");
    }

    public CategorySortMode CategorySort
    {
        // Missing or unrecognised text, including "frequency", maps to Frequency.
        get => Get(CategorySortKey) switch
        {
            "turnover" => CategorySortMode.Turnover,
            "alpha" => CategorySortMode.Alphabetical,
            _ => CategorySortMode.Frequency,
        };
        // The default arm writes "frequency", which the getter reads back through its fallback
        // arm.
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
        // The stored "count" has no arm of its own in the getter and comes back through its
        // fallback.
        set => Set(AccountSortKey, value switch
        {
            AccountSortMode.Balance => "balance",
            AccountSortMode.Alphabetical => "alpha",
            _ => "count",
        });
    }

    public bool FilterAccountFirst
    {
        // Unlike PremiumEnabled this defaults to on: only the exact text "0" turns it off, so a
        // missing key reads as true.
        get => Get(FilterAccountFirstKey) != "0";
        set => Set(FilterAccountFirstKey, value ? "1" : "0");
    }

    public bool CapitalIncludeForeignInstruments
    {
        // Same rule as FilterAccountFirst: true unless "0" is stored.
        get => Get(CapitalIncludeForeignInstrumentsKey) != "0";
        set => Set(CapitalIncludeForeignInstrumentsKey, value ? "1" : "0");
    }
}
