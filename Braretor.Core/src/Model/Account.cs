namespace Braretor.Core.Model;

// Счёт: денежный баланс с начальным остатком и датой открытия;
// может быть привязан к инструменту через InstrumentId.
public sealed partial class Account
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public required AccountType Type { get; set; }
    public required string CurrencyCode { get; set; }

    // Начальный остаток и дата открытия счёта.
    public decimal OpeningBalance { get; set; }
    /// <summary>
    /// null means the opening date is unknown.
    /// </summary>
    public DateOnly? OpeningDate { get; set; }

    public string? Note { get; set; }
    public bool IsArchived { get; set; }

    // false — «вне бюджета»: счёт не участвует в бюджетной надстройке.
    public bool OnBudget { get; set; } = true;

    // Класс ликвидности — производная величина от Type, не хранимое поле.
    public AccountLiquidity Liquidity => AccountClassification.Liquidity(Type);

    // Счёт учитывается в бюджете, если он не номинирован в инструменте и не помечен «вне бюджета».
    public bool ParticipatesInBudget => !IsInstrumentDenominated && OnBudget;

    // Инструмент счёта; null — обычный денежный счёт.
    public Guid? InstrumentId { get; set; }

    // Счёт номинирован в инструменте (металл, паи и т. п.), а не в валюте.
    public bool IsInstrumentDenominated => InstrumentId is not null;

    // Отклонение цены инструмента, в %; null — не задано.
    public decimal? SpreadPercent { get; set; }

    /// <summary>
    /// Set once at construction in UTC; init keeps it from changing after the object is created.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Name and currency are joined with a space, so two accounts with the same name in different
    /// currencies stay distinguishable.
    /// </summary>
    public string DisplayName => $"{Name} {CurrencyCode}";
}
