namespace Braretor.Core.Model;

/// <summary>Вид сделки по инструменту.</summary>
public enum TradeKind
{
    /// <summary>
    /// Stored values are explicit; renumbering would change the meaning of saved trades.
    /// </summary>
    Buy = 0,
    Sell = 1,
    Dividend = 2,
    Fee = 3,
}
