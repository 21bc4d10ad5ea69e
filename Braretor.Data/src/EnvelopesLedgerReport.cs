namespace Braretor.Data;

/// <summary>Журнал по всем конвертам: итоги по каждому и общая хронология.</summary>
public sealed record EnvelopesLedgerReport(
    IReadOnlyList<EnvelopeLedgerSummary> Summaries, IReadOnlyList<EnvelopesLedgerRow> Rows);
