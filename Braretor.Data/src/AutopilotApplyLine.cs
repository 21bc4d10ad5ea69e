namespace Braretor.Data;

/// <summary>
/// One row worth applying: an envelope Id, the chunk amount, and its forecast
/// value.
/// </summary>
public sealed record AutopilotApplyLine(Guid EnvelopeId, decimal Amount, decimal Forecast);
