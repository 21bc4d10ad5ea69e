namespace Braretor.Core.Model;

/// <summary>
/// Финансовый инструмент для инвестиционного учёта: своя валюта номинала,
/// количество ведётся в «штуках» с настраиваемой точностью.
/// Архив вместо удаления.
/// </summary>
public sealed class Instrument
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Symbol { get; set; }
    /// <summary>Валюта номинала (цена указана в ней).</summary>
    public required string CurrencyCode { get; set; }
    /// <summary>Знаков в количестве (акция — 0, крипта — до 8).</summary>
    public int QuantityDecimals { get; set; } = 6;
    public InstrumentKind Kind { get; set; } = InstrumentKind.Other;
    /// <summary>Сектор/класс (свободный текст: «Облигации федерального займа», «IT» и т. п.).</summary>
    public string? Sector { get; set; }
    /// <summary>Источник рыночной цены: провайдер или ручной ввод.</summary>
    public RateSource RateSource { get; set; } = RateSource.Manual;
    public string? Note { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Простые проверки инструмента.</summary>
public static class InstrumentRules
{
    /// <summary>
    /// Only the name and precision are checked; CurrencyCode and Symbol pass through unvalidated
    /// here.
    /// </summary>
    public static void Validate(Instrument instrument)
    {
        ArgumentNullException.ThrowIfNull(instrument);

        if (string.IsNullOrWhiteSpace(instrument.Name))
            throw new ArgumentException("У инструмента должно быть название.", nameof(instrument));
        // The bound 8 matches the finest precision described for the instrument; for example,
        // 0.00000001 needs 8 digits.
        if (instrument.QuantityDecimals is < 0 or > 8)
            throw new ArgumentException("Точность количества — от 0 до 8 знаков.", nameof(instrument));
    }
}
