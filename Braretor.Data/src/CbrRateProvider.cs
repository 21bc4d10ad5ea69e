using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>
/// Курсы ЦБ РФ через XML_daily.asp: один запрос — все котируемые валюты за
/// дату; курсы к учётной валюте считаются кросс-курсами через рубль.
/// </summary>
public sealed class CbrRateProvider : IRateProvider
{
    private HttpClient _http;

    // Источник: cbr.ru — XML в windows-1251 с запятой как десятичным
    // разделителем ("3427,18").
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public CbrRateProvider(HttpClient http)
    {
        _http = http;
    }

    static CbrRateProvider()
    {
        // windows-1251 в кодировки ядра нет — провайдер регистрируется
        // библиотекой, не вызывающим кодом.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public string Name
    {
        get
        {
            return "ЦБ РФ";
        }
    }

    public async Task<IReadOnlyList<ExchangeRate>> FetchAsync(DateOnly date,
        string baseCurrencyCode, IReadOnlyCollection<string> currencyCodes,
        CancellationToken cancellationToken = default)
    {
        // BRARETOR_CBR_URL подменяет адрес сервиса (заглушка stubs/cbr_stub.py); по умолчанию — ЦБ РФ.
        var address = Environment.GetEnvironmentVariable("BRARETOR_CBR_URL") ?? "https://www.cbr.ru/scripts/XML_daily.asp";
        // The quoted slashes keep the separators literal, whatever the current culture uses for
        // dates.
        var url = $"{address}?date_req={date:dd'/'MM'/'yyyy}";
        var bytes = await _http.GetByteArrayAsync(url, cancellationToken)
                               .ConfigureAwait(false);
        // The body is read as raw bytes and decoded here, because the response is windows-1251.
        var xml = Encoding.GetEncoding("windows-1251").GetString(bytes);
        return ParseRates(xml, baseCurrencyCode, currencyCodes);
    }

    /// <summary>
    /// Чистый разбор: XML банка + учётная валюта + список запрашиваемых
    /// кодов → курсы кросс-курсами.
    /// </summary>
    internal static List<ExchangeRate> ParseRates(string xml, string baseCurrencyCode, IReadOnlyCollection<string> currencyCodes)
    {
        var root = XDocument.Parse(xml).Root;
        if (root is null)
        {
            throw new FormatException("Пустой ответ ЦБ РФ.");
        }
        var dateAttr = root.Attribute("Date")?.Value;
        if (dateAttr is null)
        {
            throw new FormatException("Нет даты в ответе ЦБ РФ.");
        }
        // Rates are stamped with the date in the response, which can differ from the requested
        // date.
        var rateDate = DateOnly.ParseExact(dateAttr, "dd.MM.yyyy", Ru);

        // Рубль за единицу валюты: Value у ЦБ указан за Nominal единиц.
        var rubPerUnit = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in root.Elements("Valute"))
        {
            var code = node.Element("CharCode")?.Value;
            var nominalText = node.Element("Nominal")?.Value;
            var valueText = node.Element("Value")?.Value;
            if (code is null || nominalText is null || valueText is null)
            {
                continue;
            }
            // The ru-RU culture parses the comma decimal separator. Malformed numbers throw
            // FormatException.
            var nominal = decimal.Parse(nominalText, NumberStyles.Number, Ru);
            var value = decimal.Parse(valueText, NumberStyles.Number, Ru);
            // A zero nominal would divide by zero, so that currency is dropped as if it were not
            // quoted.
            if (nominal > 0)
            {
                // For example, Value 3427,18 with Nominal 100 gives 34.2718 roubles per unit.
                rubPerUnit[code] = value / nominal;
            }
        }

        // RUB never appears among the quoted currencies, so a rouble base uses 1 rouble per unit.
        var baseIsRub = string.Equals(baseCurrencyCode, "RUB", StringComparison.OrdinalIgnoreCase);
        decimal baseRubPerUnit = 1m;
        // If the base currency is not quoted, no cross rate is possible and the whole result is
        // rejected.
        if (!baseIsRub && !rubPerUnit.TryGetValue(baseCurrencyCode, out baseRubPerUnit))
        {
            throw new InvalidOperationException($"ЦБ РФ не котирует учётную валюту {baseCurrencyCode} — кросс-курс невозможен.");
        }

        var result = new List<ExchangeRate>();
        // Codes that differ only in case are requested once.
        foreach (var code in currencyCodes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.Equals(code, baseCurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                continue; // учётная валюта — курс 1, хранить незачем
            }
            decimal rubPerCurrency;
            if (string.Equals(code, "RUB", StringComparison.OrdinalIgnoreCase))
            {
                rubPerCurrency = 1m;
            }
            else if (!rubPerUnit.TryGetValue(code, out rubPerCurrency))
            {
                continue; // банк такой валюты не котирует
            }
            // For example, with a USD base at 90 and EUR at 100, EUR gets 100 / 90 ≈ 1.111.
            // Requesting RUB with that base gives 1 / 90.
            result.Add(new ExchangeRate
            {
                CurrencyCode = code.ToUpperInvariant(),
                Date = rateDate,
                // единиц учётной валюты за единицу валюты = (руб за ед. валюты) / (руб за ед. учётной)
                RateToBase = rubPerCurrency / baseRubPerUnit,
                Source = RateSource.Provider,
            });
        }
        return result;
    }
}
