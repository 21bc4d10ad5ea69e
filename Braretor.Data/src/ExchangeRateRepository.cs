namespace Braretor.Data;

using Braretor.Converters;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

/// <summary>
/// Репозиторий курсов валют к базовой. Курсы идут обычными записями (с датой и
/// источником), без модели дельта-событий: курс за ту же дату перезаписывается.
/// </summary>
public sealed class ExchangeRateRepository
{
    /// <summary>Открытое соединение из BookSession (сессия владеет им и жизненным циклом).</summary>
    private readonly SqliteConnection conn;

    /// <summary>Создаёт репозиторий поверх уже открытого соединения сессии книги.</summary>
    public ExchangeRateRepository(SqliteConnection connection) => conn = connection;

    /// <summary>
    /// Создаёт или обновляет запись курса валюты на дату. Составной ключ (валюта, дата):
    /// повторный курс за ту же дату перезаписывает rate_to_base и source.
    /// </summary>
    public void Upsert(ExchangeRate rate)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            """
            INSERT INTO exchange_rates (currency_code, rate_date, rate_to_base, source)
            VALUES (@currency, @date, @rate, @source)
            ON CONFLICT(currency_code, rate_date)
            DO UPDATE SET rate_to_base = @rate, source = @source;
            """)
            .WithParameter("@currency", rate.CurrencyCode.ToUpperInvariant())
            .WithParameter("@date", rate.Date.FormatDateOnly())
            .WithParameter("@rate", rate.RateToBase.FormatDecimal())
            .WithParameter("@source", (int)rate.Source);
        // Rate, date and source go in as text and an integer; the currency code is uppercased so
        // that "usd" and "USD" land on the same (currency, date) key and a second call for that
        // pair overwrites instead of adding a row.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Берёт курс валюты за дату: самая свежая запись с rate_date &lt;= date.
    /// Вернёт null, если курса на эту дату или раньше нет.
    /// </summary>
    public ExchangeRate? GetOn(string currencyCode, DateOnly date)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            """
            SELECT currency_code, rate_date, rate_to_base, source
            FROM exchange_rates
            WHERE currency_code = @currency AND rate_date <= @date
            ORDER BY rate_date DESC LIMIT 1;
            """)
            .WithParameter("@currency", currencyCode.ToUpperInvariant())
            .WithParameter("@date", date.FormatDateOnly());
        using SqliteDataReader r = cmd.ExecuteReader();
        // Dates are stored as text, so "<=" and "ORDER BY DESC" pick the right row only while
        // FormatDateOnly writes a fixed-width, year-first form that sorts as text the same way as
        // by date.
        return r.Read() ? ToRate(r) : null;
    }

    /// <summary>Последний известный курс валюты (любая дата); null, если курса нет вовсе.</summary>
    public ExchangeRate? GetLatest(string currencyCode) => GetOn(currencyCode, DateOnly.MaxValue);

    /// <summary>
    /// Самый ранний курс валюты (любая дата) или null. Используется для
    /// ретроспективного пересчёта: к операциям до первого курса применяется именно этот
    /// курс.
    /// </summary>
    public ExchangeRate? GetEarliest(string currencyCode)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            """
            SELECT currency_code, rate_date, rate_to_base, source
            FROM exchange_rates
            WHERE currency_code = @currency
            ORDER BY rate_date ASC LIMIT 1;
            """)
            .WithParameter("@currency", currencyCode.ToUpperInvariant());
        using SqliteDataReader r = cmd.ExecuteReader();
        // Returns the oldest row for the code; GetForConversion falls back to it when the date is
        // earlier than every stored rate.
        return r.Read() ? ToRate(r) : null;
    }

    /// <summary>
    /// Курс для пересчёта операции на дату: тот что действовал на эту дату, а если он
    /// не задан (операция раньше первого курса) - самый ранний доступный курс.
    /// Null - курса этой валюты нет совсем.
    /// </summary>
    public ExchangeRate? GetForConversion(string currencyCode, DateOnly date)
        => GetOn(currencyCode, date) ?? GetEarliest(currencyCode);

    /// <summary>Последние курсы по всем валютам (для листа «Курсы валют» и ввода).</summary>
    public List<ExchangeRate> GetRecent(int limit = 200)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            """
            SELECT currency_code, rate_date, rate_to_base, source
            FROM exchange_rates
            ORDER BY rate_date DESC, currency_code
            LIMIT @limit;
            """)
            .WithParameter("@limit", limit);
        using SqliteDataReader r = cmd.ExecuteReader();
        // The limit applies to rows across all currencies, not per currency, so a currency with
        // many recent dates can push older currencies out of the list.
        List<ExchangeRate> list = new();
        while (r.Read()) list.Add(ToRate(r));
        return list;
    }

    /// <summary>Вся история курсов одной валюты, свежие сверху (для грида с историей курса).</summary>
    public List<ExchangeRate> GetForCurrency(string currencyCode, int limit = 200)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            """
            SELECT currency_code, rate_date, rate_to_base, source
            FROM exchange_rates
            WHERE currency_code = @currency
            ORDER BY rate_date DESC
            LIMIT @limit;
            """)
            .WithParameter("@currency", currencyCode.ToUpperInvariant())
            .WithParameter("@limit", limit);
        using SqliteDataReader r = cmd.ExecuteReader();
        // Lookup uses the uppercased code, so callers may pass any case; the returned CurrencyCode
        // is the stored uppercase form.
        List<ExchangeRate> list = new();
        while (r.Read()) list.Add(ToRate(r));
        return list;
    }

    /// <summary>
    /// Курсы валюты за диапазон дат [from, toExclusive), свежие сверху.
    /// </summary>
    public List<ExchangeRate> GetForCurrencyInRange(string currencyCode, DateOnly from, DateOnly toExclusive)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            """
            SELECT currency_code, rate_date, rate_to_base, source
            FROM exchange_rates
            WHERE currency_code = @currency AND rate_date >= @from AND rate_date < @to
            ORDER BY rate_date DESC;
            """)
            .WithParameter("@currency", currencyCode.ToUpperInvariant())
            .WithParameter("@from", from.FormatDateOnly())
            .WithParameter("@to", toExclusive.FormatDateOnly());
        using SqliteDataReader r = cmd.ExecuteReader();
        // The end date is exclusive: from 2024-01-01 to 2024-02-01 gives all of January and no
        // rate dated the first of February.
        List<ExchangeRate> list = new();
        while (r.Read()) list.Add(ToRate(r));
        return list;
    }

    /// <summary>Список валют, по которым в книге есть хотя бы один курс.</summary>
    public List<string> GetCurrencyCodes()
    {
        using SqliteCommand cmd = conn.CreateTextCommand("SELECT DISTINCT currency_code FROM exchange_rates ORDER BY currency_code;");
        using SqliteDataReader r = cmd.ExecuteReader();
        // Codes come back as stored, already uppercase because every write path uppercases them.
        List<string> list = new();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Удаляет курс валюты за дату; нет строки - молча ничего не делает.</summary>
    public void Delete(string currencyCode, DateOnly date)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            "DELETE FROM exchange_rates WHERE currency_code = @currency AND rate_date = @date;")
            .WithParameter("@currency", currencyCode.ToUpperInvariant())
            .WithParameter("@date", date.FormatDateOnly());
        // Deleting a middle date makes GetOn for dates in its span fall back to the previous
        // stored rate.
        cmd.ExecuteNonQuery();
    }

    /// <summary>Разбор строки SELECT (currency_code, rate_date, rate_to_base, source) в объект курса.</summary>
    private static ExchangeRate ToRate(SqliteDataReader r) => new()
    {
        CurrencyCode = r.GetString(0),
        Date         = r.GetString(1).ParseDateOnly(),
        RateToBase   = r.GetString(2).ParseDecimal(),
        Source       = (RateSource)r.GetInt32(3),
    };
}
