namespace Braretor.Core.Model;

/// <summary>Источник курсов валют к базовой на дату.</summary>
public interface IRateProvider
{
    string Name { get; }

    /// <summary>
    /// Returns rates for the given date relative to baseCurrencyCode, one entry per currency the
    /// provider can supply.
    /// </summary>
    Task<IReadOnlyList<ExchangeRate>> FetchAsync(
        DateOnly date,
        string baseCurrencyCode,
        IReadOnlyCollection<string> currencyCodes,
        CancellationToken cancellationToken = default);
}
