using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Desktop.ViewModels;

/// <summary>Общее форматирование долговых сумм для экранов и виджетов.</summary>
public static class DebtFormat
{
    public const string PositiveColor = Palette.Positive;
    public const string NegativeColor = Palette.Negative;

    public static string Money(decimal value, string currencyCode)
        => value.ToString("N" + Core.CurrencyInfo.Get(currencyCode).MinorUnits,
                CultureInfo.CurrentCulture)
           + " " + currencyCode;

    /// <summary>
    /// Zero gets "+". The value is made absolute so Money doesn't add a second sign. The minus is
    /// U+2212, not a hyphen. For example, -5 with 2 minor units gives "−5.00" plus the code.
    /// </summary>
    public static string Signed(decimal value, string currencyCode)
        => (value >= 0 ? "+" : "−") + Money(Math.Abs(value), currencyCode);
}

/// <summary>Вариант фильтра долгов по стороне; null — все.</summary>
public sealed record DebtDirectionOption(DebtDirection? Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Вариант вида стороны долга. Домен не несет подписи для интерфейса.</summary>
public sealed record DebtPartyKindOption(DebtPartyKind Value, string Label)
{
    public override string ToString() => Label;
}
