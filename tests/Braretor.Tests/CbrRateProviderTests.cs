/*
 * Tests the CBR rate provider in two ways. ParseRates is checked against a fixed daily XML
 * document, and FetchAsync against a local Python server that CbrStandIn starts from a semicolon
 * table. Both tests convert the results with Rates into code-to-rate maps, so the requested
 * currency codes and the computed numbers can be compared in one assertion.
 */
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Tests;

/// <summary>
/// Any class that starts CbrStandIn joins the "cbr" collection, so xUnit never runs them in
/// parallel. CbrStandIn sets BRARETOR_CBR_URL, which is shared by the whole process.
/// </summary>
[Collection("cbr")]
public class CbrRateProviderTests
{
    /// <summary>
    /// The values use a comma as the decimal separator and are quoted per Nominal units, so JPY at
    /// 63,0000 for 100 gives 0.63 per yen.
    /// </summary>
    private const string Xml = """
        <?xml version="1.0" encoding="windows-1251"?>
        <ValCurs Date="09.01.2024" name="Foreign Currency Market">
          <Valute ID="R01235"><CharCode>USD</CharCode><Nominal>1</Nominal><Value>90,0000</Value></Valute>
          <Valute ID="R01239"><CharCode>EUR</CharCode><Nominal>1</Nominal><Value>99,0000</Value></Valute>
          <Valute ID="R01820"><CharCode>JPY</CharCode><Nominal>100</Nominal><Value>63,0000</Value></Valute>
        </ValCurs>
        """;

    /// <summary>
    /// ToDictionary throws on a repeated code, so a duplicate currency in the result also fails the
    /// test.
    /// </summary>
    private static Dictionary<string, decimal> Rates(IEnumerable<ExchangeRate> rates) =>
        rates.ToDictionary(r => r.CurrencyCode, r => r.RateToBase);

    [Fact]
    public void ParseGivesRatesPerUnitAndCrossRatesThroughTheRouble()
    {
        // Requested codes are expected to match regardless of case ("usd" finds USD). The base
        // currency RUB is dropped, and GBP, which is not in the XML, is skipped without error.
        var rub = CbrRateProvider.ParseRates(Xml, "RUB", ["usd", "JPY", "RUB", "GBP"]);
        Assert.Equal(new Dictionary<string, decimal> { ["USD"] = 90m, ["JPY"] = 0.63m }, Rates(rub));
        // Every rate takes its date from the ValCurs Date attribute and is marked as coming from
        // the provider.
        Assert.All(rub, r => Assert.Equal((new DateOnly(2024, 1, 9), RateSource.Provider), (r.Date, r.Source)));

        // With USD as the base, cross rates go through the rouble: EUR is 99 / 90 = 1.1, RUB is 1
        // / 90, and USD itself is left out.
        var usd = CbrRateProvider.ParseRates(Xml, "USD", ["EUR", "RUB", "USD"]);
        Assert.Equal(new Dictionary<string, decimal> { ["EUR"] = 1.1m, ["RUB"] = 1m / 90m }, Rates(usd));

        // A base currency missing from the document cannot be cross-rated, so the call must throw.
        Assert.Throws<InvalidOperationException>(() => CbrRateProvider.ParseRates(Xml, "GBP", ["USD"]));
    }

    [Fact]
    public async Task FetchTakesTheLatestRatesOnOrBeforeTheDateFromTheStandIn()
    {
        // Each row is date;code;nominal;value;name. CNY is quoted per 10 units, and a later USD
        // row on 11 January tests the date choice.
        using var stub = await CbrStandIn.StartAsync("2024-01-09;USD;1;90,0000;Доллар США\n" +
            "2024-01-09;CNY;10;125,0000;Юаней\n2024-01-11;USD;1;91,0000;Доллар США\n");
        var provider = new CbrRateProvider(new HttpClient());

        // For 10 January the 9 January rows win over the later row: CNY is 125 / 10 = 12.5
        // roubles, and divided by 90 for USD gives 12.5 / 90.
        var rates = await provider.FetchAsync(new DateOnly(2024, 1, 10), "USD", ["CNY", "RUB"]);
        Assert.Equal(new Dictionary<string, decimal> { ["CNY"] = 12.5m / 90m, ["RUB"] = 1m / 90m }, Rates(rates));
        Assert.All(rates, r => Assert.Equal(new DateOnly(2024, 1, 9), r.Date));
        // On 1 February the latest row on or before that date is the 11 January USD row at 91.
        Assert.Equal(91m, (await provider.FetchAsync(new DateOnly(2024, 2, 1), "RUB", ["USD"])).Single().RateToBase);
        // A date before every row in the table must surface as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.FetchAsync(new DateOnly(2024, 1, 1), "RUB", ["USD"]));
    }
}
