/*
 * Immutable records hold a portfolio snapshot: each position pairs an instrument and its summary
 * with nullable price-derived figures, and the overview adds base-currency totals.
 */
using Braretor.Core;
using Braretor.Core.Model;

namespace Braretor.Data;

public sealed record PortfolioPosition(
    Instrument Instrument,
    PositionSummary Summary,
    decimal? LastPrice,
    DateOnly? LastPriceDate,
    decimal? MarketValue,
    decimal? UnrealizedPnL,
    decimal MarketValueBase,
    double? Xirr);

public sealed record PortfolioOverview(
    IReadOnlyList<PortfolioPosition> Positions,
    decimal TotalValueBase,
    decimal TotalUnrealizedBase,
    decimal TotalRealizedBase);
