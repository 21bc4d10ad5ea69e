namespace Braretor.Data;

using Braretor.Core;
using Braretor.Core.Model;

/// <summary>
/// Превращает сырой остаток в стоимость в валюте книги.
///
/// Отделён от <see cref="AccountRepository"/>: репозиторий отдаёт модель счёта как есть,
/// а стоимость — производная величина, она меняется по дате и от справочника
/// валют/инструментов.
/// </summary>
public sealed class AccountValuationService
{
    private string baseCurrencyCode => session.BaseCurrencyCode;
    private readonly BookSession session;

    public AccountValuationService(BookSession session) { this.session = session; }

    /// <summary>
    /// Сколько стоит ОДНА единица счёта на дату, в валюте книги.
    /// </summary>
    /// <remarks>
    /// Для валютного — курс валюты к базе. Для инструментного — цена инструмента, умноженная
    /// на курс его валюты, с поправкой на спред. <c>null</c> — учесть нечем: валюта или
    /// инструмент на дату не заведены (или у валюты инструмента нет курса).
    /// </remarks>
    public decimal? UnitValueBase(Account account, DateOnly date)
    {
        // Instrument accounts are valued by instrument price even if CurrencyCode equals the base
        // currency; the currency branch below is reached only without an instrument.
        ArgumentNullException.ThrowIfNull(account);

        if (account.InstrumentId is { } instrumentId)
        {
            var instrument = session.Instruments.GetById(instrumentId);
            var rate = instrument is null ? null : session.Instruments.GetRateOn(instrumentId, date);
            if (instrument is null || rate is null) return null;

            var currencyRate = RateBaseOrNull(instrument.CurrencyCode, date);
            if (currencyRate is null) return null;

            // Example: price 50, currency rate 2, spread 1.5% gives 50 × 2 × 0.985 = 98.5 per
            // unit.
            var spread = SpreadFraction(account);
            // Спред только уменьшает оценку.
            return rate.Price * currencyRate.Value * (1m - spread);
        }

        // The base currency needs no rate lookup, so it is valued even when no rates exist.
        if (account.CurrencyCode == baseCurrencyCode) return 1m;

        var pair = session.Rates.GetForConversion(account.CurrencyCode, date);
        return pair?.RateToBase;
    }

    /// <summary>
    /// Стоимость остатка счёта на дату: остаток × цена единицы.
    /// </summary>
    public decimal ValueBaseOn(Account account, decimal balance, DateOnly date)
    {
        ArgumentNullException.ThrowIfNull(account);
        // A zero balance returns zero before any lookup, so accounts without rates still value
        // cleanly when empty.
        if (balance == 0m) return 0m;

        var unit = UnitValueBase(account, date);
        if (unit is null)
            // Цены единицы нет: инструментный счёт даёт ноль, валютный — сырой остаток.
            return account.IsInstrumentDenominated ? 0m : balance;

        // Rounded to the base currency's precision only here; UnitValueBase stays unrounded so
        // multiplication keeps full precision.
        return MoneyMath.Round(balance * unit.Value, baseCurrencyCode);
    }

    /// <summary>
    /// Same base-currency shortcut as in UnitValueBase, applied to the instrument's own currency.
    /// </summary>
    private decimal? RateBaseOrNull(string currencyCode, DateOnly date) =>
        currencyCode == baseCurrencyCode
            ? decimal.One
            : session.Rates.GetForConversion(currencyCode, date)?.RateToBase;

    /// <summary>
    /// Спред в долях единицы; если он не задан или не больше нуля — ноль.
    /// </summary>
    private static decimal SpreadFraction(Account account) =>
        account.SpreadPercent is { } percent and > 0m ? percent / 100m : 0m;
}
