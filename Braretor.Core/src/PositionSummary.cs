namespace Braretor.Core;

// Итог позиции по инструменту (PositionCalculator.Compute): количество, средняя цена,
// стоимость покупки оставшихся единиц, реализованный результат, дивиденды и комиссии.
public sealed record PositionSummary(
    decimal Quantity,
    decimal AverageCost,
    decimal CostBasis,
    decimal RealizedPnL,
    decimal Dividends,
    decimal Fees);
