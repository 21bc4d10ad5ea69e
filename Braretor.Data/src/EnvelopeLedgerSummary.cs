namespace Braretor.Data;

/// <summary>Итог конверта за период; изъятия и расходы — отрицательные суммы.</summary>
public sealed record EnvelopeLedgerSummary(
    Guid EnvelopeId, string Name, decimal Opening, decimal Deposited, decimal Withdrawn, decimal Spent, decimal Closing);
