namespace Braretor.Core.Model;

/// <summary>
/// Тип финансового инструмента: акция, облигация, фонд,
/// криптовалюта, металл, валюта.
/// </summary>
public enum InstrumentKind
{
    /// <summary>
    /// Values are explicit and stored; Other is the default used by Instrument.
    /// </summary>
    Stock = 0,
    Bond = 1,
    /// <summary>Биржевой инвестиционный фонд.</summary>
    Etf = 2,
    /// <summary>Паевой фонд.</summary>
    Fund = 3,
    Crypto = 4,
    Metal = 5,
    /// <summary>Валюта.</summary>
    Currency = 6,
    /// <summary>
    /// Adding a kind needs a new number, not a shift of the existing ones.
    /// </summary>
    Other = 7,
}
