namespace Braretor.Core.Model;

/// <summary>
/// Тип счёта — взаимоисключающая классификация для отчётов и фильтров.
/// </summary>
public enum AccountType
{
    /// <summary>Наличные.</summary>
    Cash = 0,
    /// <summary>Банковский счёт.</summary>
    Bank = 1,
    /// <summary>Карта.</summary>
    Card = 2,
    /// <summary>Вклад.</summary>
    Deposit = 3,
    /// <summary>Кредит/заём.</summary>
    Loan = 4,

    /// <summary>Электронный кошелёк.</summary>
    EWallet = 101,
    /// <summary>Металлический счёт.</summary>
    MetalAccount = 100,
    /// <summary>Криптокошелёк.</summary>
    CryptoWallet = 102,
    /// <summary>Брокерский счёт.</summary>
    Brokerage = 103,
    /// <summary>Недвижимость.</summary>
    RealEstate = 104,
    /// <summary>Прочее имущество.</summary>
    OtherProperty = 105,
}
