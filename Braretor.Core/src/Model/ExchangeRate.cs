namespace Braretor.Core.Model;

/// <summary>Курс валюты к базовой на дату. Источник фиксируется явно.</summary>
public sealed class ExchangeRate
{
    /// <summary>Код валюты — её одной, без базовой.</summary>
    public required string CurrencyCode { get; set; }
    /// <summary>
    /// One rate per currency and date; the value is read from RateToBase, not recomputed.
    /// </summary>
    public required DateOnly Date { get; set; }
    /// <summary>Сколько базовой валюты стоит 1 единица валюты.</summary>
    public required decimal RateToBase { get; set; }
    public RateSource Source { get; set; } = RateSource.Manual;
}
