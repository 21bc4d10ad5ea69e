using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>
/// Init-only record, so a changed copy comes from a with-expression and leaves the original filter
/// unchanged.
/// </summary>
public sealed record TransactionFilter
{
    public DateTime? FromUtc     { get; init; }
    public DateTime? ToUtc       { get; init; }
    public Guid?     AccountId   { get; init; }
    public Guid?     CategoryId  { get; init; }

    /// <summary>Single-type convenience. Use <see cref="Types"/> for OR-match across multiple types.</summary>
    public TransactionType? Type { get; init; }

    /// <summary>
    /// When non-empty, only rows whose Type is in this collection are returned. Empty / null
    /// means no type filtering.
    /// </summary>
    public IReadOnlyList<TransactionType>? Types { get; init; }

    public string?   SearchText  { get; init; }
    public bool?     IsPosted    { get; init; }
    /// <summary>
    /// Page size defaults to 500 rows when not set.
    /// </summary>
    public int       Limit       { get; init; } = 500;
    public int       Offset      { get; init; }
}
