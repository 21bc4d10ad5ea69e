/*
 * Describes a currency by ISO code, number of minor units and display name, and resolves codes
 * against a fixed built-in table.
 */
namespace Braretor.Core;

// Валюта: код ISO 4217, число минорных единиц и название для списков выбора.
public sealed record CurrencyInfo(string Code, int MinorUnits, string Name)
{
    /// <summary>
    /// Built-in table searched by Get and exposed by All in this order; JPY and KRW are the only
    /// entries with zero minor units.
    /// </summary>
    private static readonly CurrencyInfo[] Known =
    [
        new("RUB", 2, "Российский рубль"),
        new("USD", 2, "Доллар США"),
        new("EUR", 2, "Евро"),
        new("GBP", 2, "Фунт стерлингов"),
        new("CHF", 2, "Швейцарский франк"),
        new("CNY", 2, "Китайский юань"),
        new("JPY", 0, "Японская иена"),
        new("KZT", 2, "Казахстанский тенге"),
        new("BYN", 2, "Белорусский рубль"),
        new("UAH", 2, "Украинская гривна"),
        new("TRY", 2, "Турецкая лира"),
        new("AED", 2, "Дирхам ОАЭ"),
        new("AMD", 2, "Армянский драм"),
        new("GEL", 2, "Грузинский лари"),
        new("KRW", 0, "Вона Республики Корея"),
    ];

    public static IReadOnlyCollection<CurrencyInfo> All => Known;

    // Неизвестный код получает две минорные единицы — самый частый случай.
    public static CurrencyInfo Get(string code)
    {
        // Trimming and upper-casing make " usd" match USD; a null code throws here.
        var normalized = code.Trim().ToUpperInvariant();
        // An unlisted code such as "abc" yields a new record ABC with 2 minor units and ABC as its
        // name; it is never added to Known, so each call builds a fresh record.
        return Array.Find(Known, c => c.Code == normalized) ?? new CurrencyInfo(normalized, 2, normalized);
    }

    public override string ToString() => $"{Code} — {Name}";
}
