namespace Braretor.Data;

/// <summary>Строка общей хронологии движений всех конвертов.</summary>
public sealed record EnvelopesLedgerRow(
    DateOnly Date, string EnvelopeName, EnvelopeLedgerKind Kind, string Title, string Comment, decimal Amount);
