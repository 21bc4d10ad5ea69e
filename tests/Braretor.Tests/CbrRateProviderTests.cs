using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Tests;

public class CbrRateProviderTests
{
    private const string Xml = """
        <?xml version="1.0" encoding="windows-1251"?>
        <ValCurs Date="09.01.2024" name="Foreign Currency Market">
          <Valute ID="R01235"><CharCode>USD</CharCode><Nominal>1</Nominal><Value>90,0000</Value></Valute>
          <Valute ID="R01239"><CharCode>EUR</CharCode><Nominal>1</Nominal><Value>99,0000</Value></Valute>
          <Valute ID="R01820"><CharCode>JPY</CharCode><Nominal>100</Nominal><Value>63,0000</Value></Valute>
        </ValCurs>
        """;

    private static Dictionary<string, decimal> Rates(IEnumerable<ExchangeRate> rates) =>
        rates.ToDictionary(r => r.CurrencyCode, r => r.RateToBase);

    [Fact]
    public void ParseGivesRatesPerUnitAndCrossRatesThroughTheRouble()
    {
        var rub = CbrRateProvider.ParseRates(Xml, "RUB", ["usd", "JPY", "RUB", "GBP"]);
        Assert.Equal(new Dictionary<string, decimal> { ["USD"] = 90m, ["JPY"] = 0.63m }, Rates(rub));
        Assert.All(rub, r => Assert.Equal((new DateOnly(2024, 1, 9), RateSource.Provider), (r.Date, r.Source)));

        var usd = CbrRateProvider.ParseRates(Xml, "USD", ["EUR", "RUB", "USD"]);
        Assert.Equal(new Dictionary<string, decimal> { ["EUR"] = 1.1m, ["RUB"] = 1m / 90m }, Rates(usd));

        Assert.Throws<InvalidOperationException>(() => CbrRateProvider.ParseRates(Xml, "GBP", ["USD"]));
    }

    [Fact]
    public async Task FetchTakesTheLatestRatesOnOrBeforeTheDateFromTheStandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Braretor.sln"))) root = Path.GetDirectoryName(root)!;
        var table = Path.GetTempFileName();
        File.WriteAllText(table, "date;code;nominal;value;name\n2024-01-09;USD;1;90,0000;Доллар США\n" +
            "2024-01-09;CNY;10;125,0000;Юаней\n2024-01-11;USD;1;91,0000;Доллар США\n");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var stub = Process.Start(new ProcessStartInfo("python3", [Path.Combine(root, "stubs", "cbr_stub.py"), port.ToString(), table])
            { RedirectStandardOutput = true })!;
        var saved = Environment.GetEnvironmentVariable("BRARETOR_CBR_URL");
        try
        {
            Assert.StartsWith("listening", await stub.StandardOutput.ReadLineAsync());
            Environment.SetEnvironmentVariable("BRARETOR_CBR_URL", $"http://127.0.0.1:{port}/scripts/XML_daily.asp");
            var provider = new CbrRateProvider(new HttpClient());

            var rates = await provider.FetchAsync(new DateOnly(2024, 1, 10), "USD", ["CNY", "RUB"]);
            Assert.Equal(new Dictionary<string, decimal> { ["CNY"] = 12.5m / 90m, ["RUB"] = 1m / 90m }, Rates(rates));
            Assert.All(rates, r => Assert.Equal(new DateOnly(2024, 1, 9), r.Date));
            Assert.Equal(91m, (await provider.FetchAsync(new DateOnly(2024, 2, 1), "RUB", ["USD"])).Single().RateToBase);
            await Assert.ThrowsAsync<HttpRequestException>(() => provider.FetchAsync(new DateOnly(2024, 1, 1), "RUB", ["USD"]));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRARETOR_CBR_URL", saved);
            stub.Kill();
            File.Delete(table);
        }
    }
}
