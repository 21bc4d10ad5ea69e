namespace Braretor.Data;

/// <summary>
/// Status of a parsed line; ImportResult counts Duplicate and Error lines separately as skipped.
/// </summary>
public enum ImportRowStatus
{
    Valid,
    Duplicate,
    Error
}

/// <summary>
/// One parsed CSV line, prepared for preview and import.
/// DateUtc and SignedAmount are null when the line cannot be parsed (see Error).
/// </summary>
public sealed record ImportRow(
    int LineNumber,
    DateTime? DateUtc,
    decimal? SignedAmount,
    string? CategoryName,
    string? Comment,
    ImportRowStatus Status,
    string? Error);
