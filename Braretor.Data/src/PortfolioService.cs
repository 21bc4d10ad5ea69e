using Braretor.Core;
using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>
/// The portfolio view: open positions plus their market value, XIRR, and the allocation breakdown. Valuation uses the
/// latest known price and FX rate not after the requested date — a point-in-time view, so past dates give honest numbers.
/// </summary>
public sealed class PortfolioService
{
    private readonly BookSession _session;
    public PortfolioService(BookSession session) => _session = session;

    /// <summary>
    /// Records a new trade for an instrument already in the book. Besides the shape check, the whole resulting position
    /// history is replayed and must come out consistent before the trade is stored.
    /// </summary>
    public void AddTrade(Trade trade)
    {
        TradeRules.Validate(trade);

        List<Trade> history = _session.Trades.GetByInstrument(trade.InstrumentId);
        history.Add(trade);
        // Replays the full history sorted by date, then by creation time, so same-day trades apply
        // in entry order. Compute is relied on to throw if the new trade leaves the position
        // inconsistent, which stops the Add below from running.
        PositionCalculator.Compute(history.OrderBy(t => t.Date).ThenBy(t => t.CreatedAtUtc));

        // Stored only after the replay above succeeded. A rejected trade never reaches the book.
        _session.Trades.Add(trade);
    }

    public PortfolioOverview GetOverview(DateOnly today)
    {
        var positions = new List<PortfolioPosition>();
        decimal totalValue = 0m, totalUnrealized = 0m, totalRealized = 0m;

        foreach (Instrument instrument in _session.Instruments.GetAll(false))
        {
            // Only trades up to the date count, as in TotalValueBaseOn.
            var trades = _session.Trades.GetByInstrument(instrument.Id, today);
            // Asks for at most one rate only to learn whether any price exists. An instrument with
            // prices but no trades still goes through the valuation below.
            if (trades.Count == 0 && _session.Instruments.GetRates(instrument.Id, 1).Count == 0)
            {
                // Created and never used: listed with an empty position and no valuation.
                positions.Add(new PortfolioPosition(instrument,
                    new PositionSummary(0m, 0m, 0m, 0m, 0m, 0m),
                    null, null, null, null, 0m, null));
                continue;
            }

            PositionSummary summary = PositionCalculator.Compute(trades);
            InstrumentRate? rate = _session.Instruments.GetRateOn(instrument.Id, today);

            decimal? marketValue = rate != null
                ? summary.Quantity * rate.Price
                : null;
            decimal? unrealized = marketValue == null ? null : marketValue.Value - summary.CostBasis;

            // With no FX rate on or before today this becomes 0, so the position adds nothing to
            // the base-currency totals. Its own market value in the instrument's currency is still
            // reported.
            decimal rateToBase = RateToBaseOn(instrument.CurrencyCode, today).GetValueOrDefault();
            // A missing price gives a market value of null, which becomes 0 here. For example, 10
            // units at 12.5 with a rate of 117.2 give 14650 in base currency.
            decimal marketValueBase = MoneyMath.Round(marketValue.GetValueOrDefault() * rateToBase, _session.BaseCurrencyCode);

            double? xirr = PortfolioXirr(trades, summary, marketValue, today);

            positions.Add(new PortfolioPosition(instrument, summary,
                rate?.Price, rate?.Date, marketValue, unrealized, marketValueBase, xirr));

            totalValue += marketValueBase;
            // Each position is rounded before it is added, and the totals are rounded once more at
            // the end.
            totalUnrealized += MoneyMath.Round(unrealized.GetValueOrDefault() * rateToBase, _session.BaseCurrencyCode);
            // Realized P&L and dividends together, converted to base currency.
            totalRealized += MoneyMath.Round((summary.RealizedPnL + summary.Dividends) * rateToBase, _session.BaseCurrencyCode);
        }

        return new PortfolioOverview(positions,
            MoneyMath.Round(totalValue, _session.BaseCurrencyCode), MoneyMath.Round(totalUnrealized, _session.BaseCurrencyCode),
            MoneyMath.Round(totalRealized, _session.BaseCurrencyCode));
    }

    /// <summary>
    /// Portfolio market value in base currency on a given date: open positions at the closest price, converted by the closest FX rate on that date.
    /// </summary>
    public decimal TotalValueBaseOn(DateOnly date)
    {
        decimal value = 0m;
        foreach (Instrument instrument in _session.Instruments.GetAll(false))
        {
            // Only trades up to the date count, so the quantity is the one held on that date.
            // Closed or never-opened positions are skipped.
            decimal quantity = PositionCalculator.Compute(_session.Trades.GetByInstrument(instrument.Id, date)).Quantity;
            if (quantity == 0m) continue;
            InstrumentRate? rate = _session.Instruments.GetRateOn(instrument.Id, date);
            if (rate == null) continue;
            // Instruments without an FX rate on that date are left out entirely rather than valued
            // at zero.
            if (RateToBaseOn(instrument.CurrencyCode, date) is decimal rateToBase)
                value += quantity * rate.Price * rateToBase;
        }
        return MoneyMath.Round(value, _session.BaseCurrencyCode);
    }

    /// <summary>
    /// Breakdown of the portfolio's value by asset kind. Instruments quoted in a foreign currency are converted by
    /// the latest known rate, otherwise a foreign stock would stand in for its value in the base currency.
    /// </summary>
    public List<(InstrumentKind Kind, decimal Value, double Share)> AllocationByKind(DateOnly today)
    {
        // Positions with zero value are dropped, so kinds without a priced, converted holding do
        // not appear.
        var parts = (from p in GetOverview(today).Positions where p.MarketValueBase > 0m group p by p.Instrument.Kind into g select (g.Key, Value: g.Sum(p => p.MarketValueBase))).OrderByDescending(x => x.Value).ToList();

        decimal total = parts.Sum(x => x.Value);
        // When total is 0 no division happens and every share is 0.
        return parts.Select(x => (x.Key, x.Value, Share: total > 0m ? (double)(x.Value / total) : 0d)).ToList();
    }

    /// <summary>
    /// XIRR of one position from its cashflows in the instrument's currency. A still-open position gets a synthetic
    /// closing flow at its market value on <paramref name="today"/>; without a market value there is no result.
    /// </summary>
    private double? PortfolioXirr(List<Trade> trades, PositionSummary summary, decimal? marketValue, DateOnly today)
    {
        if (trades.Count == 0) return null;

        var flows = new List<(DateOnly Date, decimal Amount)>();
        foreach (Trade t in trades)
        {
            flows.Add(t.Kind switch
            {
                TradeKind.Buy => (t.Date, -(t.Quantity * t.Price + t.Fee)),
                TradeKind.Sell => (t.Date, t.Quantity * t.Price - t.Fee),
                TradeKind.Dividend => (t.Date, t.Amount),
                _ => (t.Date, -t.Amount), // Fee
            });
        }
        // A fully closed position needs no closing flow because its sells already end the series.
        if (summary.Quantity > 0m)
        {
            // An open position without a price has no closing value, so no XIRR can be given.
            if (marketValue is not decimal value) return null;
            flows.Add((today, value));
        }

        return Xirr.Calculate(flows);
    }

    /// <summary>
    /// Rate to convert <paramref name="currency"/> into base currency as of <paramref name="date"/>.
    /// </summary>
    private decimal? RateToBaseOn(string currency, DateOnly date)
        => currency == _session.BaseCurrencyCode ? 1m : _session.Rates.GetOn(currency, date)?.RateToBase;
}
