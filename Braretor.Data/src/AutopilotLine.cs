/*
 * Immutable record holding one envelope's forecast amount, category name and source.
 */
namespace Braretor.Data;

public sealed record AutopilotLine(Guid EnvelopeId, string CategoryName, decimal Forecast, AutopilotSource Source);
