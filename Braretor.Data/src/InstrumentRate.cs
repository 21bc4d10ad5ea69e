namespace Braretor.Data;

using Braretor.Core.Model;

/// <summary>
/// Latest quoted rate for a cataloged instrument, used to show a row's
/// current worth at a glance.
/// </summary>
public sealed record InstrumentRate(
    DateOnly Date,
    decimal Price,
    RateSource Source = RateSource.Manual);
