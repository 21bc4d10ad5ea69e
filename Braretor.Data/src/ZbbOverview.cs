/*
 * Pairs a to-be-budgeted amount with a read-only list of envelope statuses.
 */
namespace Braretor.Data;

public sealed record ZbbOverview(decimal ToBeBudgeted, IReadOnlyList<EnvelopeStatus> Envelopes);
