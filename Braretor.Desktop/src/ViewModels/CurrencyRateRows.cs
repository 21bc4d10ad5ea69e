/*
 * Immutable display rows for currency-rate views: labelled period choices, rate targets that are
 * instruments or group headers, and history entries formatted for display.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Braretor.Desktop.ViewModels;

public sealed record CurrencyRatePeriodOption(CurrencyRatePeriod Value, string Label)
{
    /// <summary>
    /// Returns only Label, so a list showing items through ToString shows the caption.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record RateTargetRow(
    Guid? InstrumentId,
    string? Code,
    string Title,
    string Subtitle,
    string? GroupHeader)
{
    public bool HasGroupHeader => GroupHeader is not null;

    /// <summary>
    /// Rows without an InstrumentId are not instruments.
    /// </summary>
    public bool IsInstrument => InstrumentId is not null;
}

public sealed record RateHistoryRow(DateOnly Date, decimal Rate, Braretor.Core.Model.RateSource Source, string RateText)
{
    public string DateText => Date.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
    /// <summary>
    /// Any source except Manual is shown with the provider caption.
    /// </summary>
    public string SourceText => Source == Braretor.Core.Model.RateSource.Manual ? "вручную" : "провайдер";
}
