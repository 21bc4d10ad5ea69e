/*
 * Keeps portfolio instruments and their dated prices in SQLite over one connection passed in by
 * the caller. Each method builds a parameterized command, runs it and, for reads, maps rows back
 * to model objects. Instrument rows are written by Add, Update and SetArchived and read back
 * through Read. Prices live in instrument_rates, one row per instrument and date. The rate queries
 * compare and sort rate_date inside SQL, so they rely on the stored date text sorting in date
 * order.
 */
using Braretor.Converters;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>Инструменты портфеля и их курс по датам.</summary>
public sealed class InstrumentRepository
{
    private readonly SqliteConnection connection;

    /// <summary>
    /// The connection is never disposed here; the caller owns it and must keep it open for as long
    /// as the repository is used.
    /// </summary>
    public InstrumentRepository(SqliteConnection connection) => this.connection = connection;

    public void Add(Instrument instrument)
    {
        // Rules are checked before the insert command is built, so validation runs ahead of any
        // database work.
        InstrumentRules.Validate(instrument);
        using var cmd = connection.CreateTextCommand(@"INSERT INTO instruments (id, name, symbol, currency_code, quantity_decimals, kind,
                         sector, rate_source, note, is_archived, created_at_utc)
VALUES (@id, @name, @symbol, @currency, @decimals, @kind,
        @sector, @source, @note, @archived, @created);");
        // Kind and RateSource are stored as their integer values, so renumbering enum members
        // changes the meaning of rows already saved; the archived flag is stored as 1 or 0 and
        // Read turns it back with != 0.
        cmd.WithParameter("@id", ConversionExtensions.FormatGuid(instrument.Id))
            .WithParameter("@name", instrument.Name)
            .WithParameter("@symbol", instrument.Symbol)
            .WithParameter("@currency", instrument.CurrencyCode)
            .WithParameter("@decimals", instrument.QuantityDecimals)
            .WithParameter("@kind", (int)instrument.Kind)
            .WithParameter("@sector", instrument.Sector)
            .WithParameter("@source", (int)instrument.RateSource)
            .WithParameter("@note", instrument.Note)
            .WithParameter("@archived", instrument.IsArchived ? 1 : 0)
            .WithParameter("@created", ConversionExtensions.FormatDateTimeUtc(instrument.CreatedAtUtc))
            .ExecuteNonQuery();
    }

    public void Update(Instrument instrument)
    {
        InstrumentRules.Validate(instrument);
        // created_at_utc is not in the SET list, so the creation time stays as Add wrote it
        // whatever CreatedAtUtc the object carries.
        using var cmd = connection.CreateTextCommand(@"UPDATE instruments SET name = @name, symbol = @symbol, currency_code = @currency,
       quantity_decimals = @decimals, kind = @kind, sector = @sector,
       rate_source = @source, note = @note, is_archived = @archived
WHERE id = @id;");
        cmd.WithParameter("@id", ConversionExtensions.FormatGuid(instrument.Id))
            .WithParameter("@name", instrument.Name)
            .WithParameter("@symbol", instrument.Symbol)
            .WithParameter("@currency", instrument.CurrencyCode)
            .WithParameter("@decimals", instrument.QuantityDecimals)
            .WithParameter("@kind", (int)instrument.Kind)
            .WithParameter("@sector", instrument.Sector)
            .WithParameter("@source", (int)instrument.RateSource)
            .WithParameter("@note", instrument.Note)
            .WithParameter("@archived", instrument.IsArchived ? 1 : 0);
        // Zero affected rows means no row has this id; Update never inserts, so a new instrument
        // has to go through Add first.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Инструмент {instrument.Id} не найден.");
    }

    /// <summary>Убрать инструмент в архив или вернуть из него, не трогая историю операций.</summary>
    public void SetArchived(Guid id, bool archived)
    {
        // Only the flag changes; other columns and the instrument's rows in instrument_rates are
        // left as they are.
        using var cmd = connection.CreateTextCommand("UPDATE instruments SET is_archived = @archived WHERE id = @id;");
        cmd.WithParameter("@id", ConversionExtensions.FormatGuid(id)).WithParameter("@archived", archived ? 1 : 0);
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Инструмент {id} не найден.");
    }

    public Instrument? GetById(Guid id)
    {
        // Read looks columns up by name, so SELECT * works whatever the column order in the table,
        // but every column it asks for must exist.
        using var cmd = connection.CreateTextCommand("SELECT * FROM instruments WHERE id = @id;")
            .WithParameter("@id", ConversionExtensions.FormatGuid(id));
        using var reader = cmd.ExecuteReader();
        // Returns null when no row has this id; otherwise only the first row is read.
        return reader.Read() ? Read(reader) : null;
    }

    public List<Instrument> GetAll(bool includeArchived = false)
    {
        // The interpolated text is one of two fixed strings chosen by the flag; ordering by name
        // follows the column's collation in SQLite.
        var filter = includeArchived ? "" : "WHERE is_archived = 0";
        using var cmd = connection.CreateTextCommand($"SELECT * FROM instruments {filter} ORDER BY name;");
        using var reader = cmd.ExecuteReader();
        var result = new List<Instrument>();
        while (reader.Read())
            result.Add(Read(reader));
        return result;
    }

    /// <summary>
    /// symbol, sector and note may be NULL and go through GetNullableString; the other columns are
    /// read as non-null values.
    /// </summary>
    private static Instrument Read(SqliteDataReader reader) => new()
    {
        Id = ConversionExtensions.ParseGuid(reader.GetString(reader.GetOrdinal("id"))),
        Name = reader.GetString(reader.GetOrdinal("name")),
        Symbol = reader.GetNullableString(reader.GetOrdinal("symbol")),
        CurrencyCode = reader.GetString(reader.GetOrdinal("currency_code")),
        QuantityDecimals = reader.GetInt32(reader.GetOrdinal("quantity_decimals")),
        Kind = (InstrumentKind)reader.GetInt32(reader.GetOrdinal("kind")),
        Sector = reader.GetNullableString(reader.GetOrdinal("sector")),
        RateSource = (RateSource)reader.GetInt32(reader.GetOrdinal("rate_source")),
        Note = reader.GetNullableString(reader.GetOrdinal("note")),
        IsArchived = reader.GetInt32(reader.GetOrdinal("is_archived")) != 0,
        CreatedAtUtc = ConversionExtensions.ParseDateTime(reader.GetString(reader.GetOrdinal("created_at_utc"))),
    };

    // ───────────────────────────────────── Курс по датам ─────────────────────────────────────

    /// <summary>
    /// Записать курс на дату. Курс на ту же дату заменяется.
    /// </summary>
    public void UpsertRate(Guid instrumentId, InstrumentRate rate)
    {
        ArgumentNullException.ThrowIfNull(rate);
        // Only negative prices are refused, so a price of 0 is accepted and stored.
        if (rate.Price < 0)
            throw new ArgumentException("Курс не может быть отрицательным.", nameof(rate));

        // SQLite's ON CONFLICT target needs a unique index or key on (instrument_id, rate_date); a
        // second write for the same date replaces price and source, leaving one row for that date.
        using var cmd = connection.CreateTextCommand(@"INSERT INTO instrument_rates (instrument_id, rate_date, price, source)
VALUES (@instrument, @date, @price, @source)
ON CONFLICT(instrument_id, rate_date) DO UPDATE SET price = @price, source = @source;");
        cmd.WithParameter("@instrument", ConversionExtensions.FormatGuid(instrumentId))
            .WithParameter("@date", ConversionExtensions.FormatDateOnly(rate.Date))
            .WithParameter("@price", ConversionExtensions.FormatDecimal(rate.Price))
            .WithParameter("@source", (int)rate.Source)
            .ExecuteNonQuery();
    }

    public void DeleteRate(Guid instrumentId, DateOnly date)
    {
        using var cmd = connection.CreateTextCommand(@"DELETE FROM instrument_rates WHERE instrument_id = @instrument AND rate_date = @date;")
            .WithParameter("@instrument", ConversionExtensions.FormatGuid(instrumentId))
            .WithParameter("@date", ConversionExtensions.FormatDateOnly(date));
        // Deleting a date that has no rate changes nothing and raises no error, because the
        // affected row count is ignored.
        cmd.ExecuteNonQuery();
    }

    /// <summary>Действующий курс на дату — самый свежий не позднее неё. Нет данных — <c>null</c>.</summary>
    public InstrumentRate? GetRateOn(Guid instrumentId, DateOnly date)
    {
        // Picks the newest rate on or before the date: with rates on the 1st and the 10th, a
        // request for the 7th returns the 1st's rate, and a date before every stored rate gives
        // null. The returned Date is the rate's own date, so callers can see how old it is.
        using var cmd = connection.CreateTextCommand(@"SELECT rate_date, price, source FROM instrument_rates
WHERE instrument_id = @instrument AND rate_date <= @date
ORDER BY rate_date DESC LIMIT 1;")
            .WithParameter("@instrument", ConversionExtensions.FormatGuid(instrumentId))
            .WithParameter("@date", ConversionExtensions.FormatDateOnly(date));
        using var reader = cmd.ExecuteReader();
        return reader.Read()
            ? new InstrumentRate(ConversionExtensions.ParseDateOnly(reader.GetString(0)),
                ConversionExtensions.ParseDecimal(reader.GetString(1)), (RateSource)reader.GetInt32(2))
            : null;
    }

    /// <summary>Последние курсы инструмента, новее — раньше.</summary>
    public List<InstrumentRate> GetRates(Guid instrumentId, int limit = 50)
    {
        // The limit is bound as a parameter; in SQLite a negative LIMIT removes the cap, so -1
        // returns every rate.
        using var cmd = connection.CreateTextCommand(@"SELECT rate_date, price, source FROM instrument_rates
WHERE instrument_id = @instrument ORDER BY rate_date DESC LIMIT @limit;")
            .WithParameter("@instrument", ConversionExtensions.FormatGuid(instrumentId))
            .WithParameter("@limit", limit);
        using var reader = cmd.ExecuteReader();
        var result = new List<InstrumentRate>();
        while (reader.Read())
            result.Add(new InstrumentRate(ConversionExtensions.ParseDateOnly(reader.GetString(0)),
                ConversionExtensions.ParseDecimal(reader.GetString(1)), (RateSource)reader.GetInt32(2)));
        return result;
    }

    /// <summary>Курсы инструмента за период [from; to), новее — раньше.</summary>
    public List<InstrumentRate> GetRatesInRange(Guid instrumentId, DateOnly from, DateOnly toExclusive)
    {
        // The range is half-open: a rate on from is included and one on toExclusive is not, so
        // equal bounds return an empty list.
        using var cmd = connection.CreateTextCommand(@"SELECT rate_date, price, source FROM instrument_rates
WHERE instrument_id = @instrument AND rate_date >= @from AND rate_date < @to
ORDER BY rate_date DESC;")
            .WithParameter("@instrument", ConversionExtensions.FormatGuid(instrumentId))
            .WithParameter("@from", ConversionExtensions.FormatDateOnly(from))
            .WithParameter("@to", ConversionExtensions.FormatDateOnly(toExclusive));
        using var reader = cmd.ExecuteReader();
        var result = new List<InstrumentRate>();
        while (reader.Read())
            result.Add(new InstrumentRate(ConversionExtensions.ParseDateOnly(reader.GetString(0)),
                ConversionExtensions.ParseDecimal(reader.GetString(1)), (RateSource)reader.GetInt32(2)));
        return result;
    }
}
