/*
 * Replays trades in the order given, keeping a running quantity and total cost, and returns a
 * PositionSummary with remaining quantity, average cost, cost basis, realized profit, dividends
 * and fees. Order matters: each sale is priced at the average cost of what was held before it, and
 * selling more than is held throws.
 */
using System;
using System.Collections.Generic;
using Braretor.Core.Model;

namespace Braretor.Core;

// Расчёт текущей позиции по журналу операций методом средневзвешенной.
// Комиссия на покупке входит в стоимость позиции; комиссия на продаже вычитается
// из выручки. Денежные события (dividend, fee) ведут свой денежный итог, но не
// меняют количество и цену актива.
public static class PositionCalculator
{
    public static PositionSummary Compute(IEnumerable<Trade> trades)
    {
        ArgumentNullException.ThrowIfNull(trades);

        decimal quantity = 0;
        decimal costBasis = 0;
        decimal realizedPnl = 0;
        decimal dividends = 0;
        decimal fees = 0;

        foreach (var trade in trades)
        {
            switch (trade.Kind)
            {
                case TradeKind.Buy:
                    costBasis += trade.Quantity * trade.Price + trade.Fee;
                    quantity += trade.Quantity;
                    fees += trade.Fee;
                    break;

                case TradeKind.Sell:
                    if (trade.Quantity > quantity)
                        throw new InvalidOperationException(
                            $"Продажа {trade.Quantity} превышает позицию {quantity} на {trade.Date:dd.MM.yyyy} — шорты не поддерживаются.");
                    // Example: buying 10 at 5 with fee 1 gives cost 51; then selling 4 at 6 with
                    // fee 1 uses average 5.1, realizing 24 - 1 - 20.4 = 2.6 and leaving cost 30.6.
                    var average = quantity == 0 ? 0 : costBasis / quantity;
                    realizedPnl += trade.Quantity * trade.Price - trade.Fee - average * trade.Quantity;
                    costBasis -= average * trade.Quantity;
                    quantity -= trade.Quantity;
                    fees += trade.Fee;
                    break;

                case TradeKind.Dividend:
                    dividends += trade.Amount;
                    break;

                case TradeKind.Fee:
                    fees += trade.Amount;
                    // A standalone fee both lowers realized profit and adds to the fee total.
                    realizedPnl -= trade.Amount;
                    break;
            }
        }

        return new PositionSummary(quantity, quantity > 0 ? costBasis / quantity : 0,
            costBasis, realizedPnl, dividends, fees);
    }
}
