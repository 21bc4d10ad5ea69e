namespace Braretor.Core.Model;

/// <summary>
/// Сделка по инструменту: покупка/продажа количества инструмента по цене
/// с комиссией, дивиденд, выплата/комиссия (Quantity == 0).
/// Цена и комиссия — в валюте инструмента.
/// </summary>
public sealed class Trade
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid InstrumentId { get; set; }
    /// <summary>Счёт сделки; null — без привязки к счёту.</summary>
    public Guid? AccountId { get; set; }
    public required DateOnly Date { get; set; }
    public required TradeKind Kind { get; set; }
    /// <summary>Количество в штуках инструмента (точность QuantityDecimals).</summary>
    public decimal Quantity { get; set; }
    /// <summary>Цена за штуку в валюте инструмента.</summary>
    public decimal Price { get; set; }
    /// <summary>Сумма выплаты/комиссии для Dividend и Fee. Для купли/продажи — 0.</summary>
    public decimal Amount { get; set; }
    /// <summary>Комиссия брокеру в валюте инструмента.</summary>
    public decimal Fee { get; set; }
    public string? Comment { get; set; }
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Простые проверки сделки.</summary>
public static class TradeRules
{
    /// <summary>Сделка без знака; направление — только Kind. Buy/Sell: количество &gt; 0,
    /// цена не отрицательна. Dividend/Fee: Amount &gt; 0. Комиссия не отрицательна.</summary>
    public static void Validate(Trade trade)
    {
        ArgumentNullException.ThrowIfNull(trade);

        // Fee is checked for every kind, including Dividend and Fee trades.
        if (trade.Fee < 0)
            throw new ArgumentException("Комиссия не может быть отрицательной.", nameof(trade));
        // A kind outside the four values passes this switch with only the fee checked.
        switch (trade.Kind)
        {
            case TradeKind.Buy or TradeKind.Sell:
                // Quantity is unsigned, so a sale also carries a positive quantity; direction
                // comes from Kind alone.
                if (trade.Quantity <= 0)
                    throw new ArgumentException("Количество в сделке должно быть больше нуля.", nameof(trade));
                // A zero price is accepted, for example for a transfer of shares received at no
                // cost.
                if (trade.Price < 0)
                    throw new ArgumentException("Цена не может быть отрицательной.", nameof(trade));
                break;
            case TradeKind.Dividend or TradeKind.Fee:
                // Amount and Quantity of the other kind are not checked against zero in either
                // branch.
                if (trade.Amount <= 0)
                    throw new ArgumentException("Сумма выплаты/комиссии должна быть больше нуля.", nameof(trade));
                break;
        }
    }
}
