/*
 * Persists trades in the SQLite trades table and loads them per instrument in date order. Add
 * checks each trade with TradeRules before writing. GUIDs, dates, decimals and timestamps pass
 * through the Braretor.Converters format helpers on write and the matching parse helpers in
 * ReadTrade on read, so both sides must stay in step. Decimals are kept as text and read back with
 * GetString.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Braretor.Converters;
using Braretor.Core.Model;

namespace Braretor.Data;

public sealed class TradeRepository
{
    private readonly SqliteConnection _connection;
    public TradeRepository(SqliteConnection connection) => _connection = connection;

    public void Add(Trade trade)
    {
        // If Validate throws, no command is built and nothing is written.
        TradeRules.Validate(trade);
        // A trade without an account is stored with a null account_id, which ReadTrade turns back
        // into null; Kind is written as its integer value.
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
        // An unknown id deletes nothing and raises nothing.
        command.ExecuteNonQuery();
    }

    /// <summary>Все сделки по инструменту; если <paramref name="toInclusive"/> задано,
    /// берутся только сделки до этой даты включительно.</summary>
    public List<Trade> GetByInstrument(Guid instrumentId, DateOnly? toInclusive = null)
    {
        var sql = "SELECT id, instrument_id, account_id, trade_date, kind, quantity, price, amount, fee, comment, created_at_utc\n"
                + "FROM trades WHERE instrument_id = @instrument";
        // The date condition is appended only when a bound is given, and the @to parameter is
        // added under the same condition, so the SQL text and its parameters stay paired.
        if (toInclusive is not null) sql += " AND trade_date <= @to";
        // Trades on the same date come out in created_at_utc order; both this ordering and the <=
        // filter compare the stored text, so they follow calendar order only as far as
        // FormatDateOnly writes sortable text.
        sql += " ORDER BY trade_date, created_at_utc;";

        using var command = _connection.CreateTextCommand(sql)
            .WithParameter("@instrument", instrumentId.FormatGuid());
        // WithParameter is called for its effect on the command, and its return value is not used.
        if (toInclusive is { } to) command.WithParameter("@to", to.FormatDateOnly());

        using var reader = command.ExecuteReader();
        var list = new List<Trade>();
        while (reader.Read()) list.Add(ReadTrade(reader));
        return list;
    }

    /// <summary>
    /// Column indexes follow the SELECT list in GetByInstrument, so adding or reordering a column
    /// there means shifting every index here.
    /// </summary>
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
