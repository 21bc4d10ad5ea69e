namespace Braretor.Data;

/// <summary>Журнал одного конверта за период: остаток на начало, движения, остаток на конец.</summary>
public sealed record EnvelopeLedgerReport(decimal Opening, IReadOnlyList<EnvelopeLedgerRow> Rows, decimal Closing);
