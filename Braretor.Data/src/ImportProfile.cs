namespace Braretor.Data;

/// <summary>
/// Describes how to interpret a bank statement CSV.
/// Column indices are zero-based.
/// </summary>
public sealed record ImportProfile
{
    public required string Name { get; init; }
    public string Delimiter { get; init; } = ";";
    public string EncodingName { get; init; } = "utf-8";
    /// <summary>
    /// True means the first line is a header, not data.
    /// </summary>
    public bool HasHeader { get; init; } = true;

    /// <summary>
    /// System-culture-independent .NET format, e.g. "dd.MM.yyyy",
    /// "yyyy-MM-dd" or "MM/dd/yyyy".
    /// </summary>
    public string DateFormat { get; init; } = "dd.MM.yyyy";

    /// <summary>
    /// Zero-based, so the defaults read the date from column 0 and the amount from column 1.
    /// </summary>
    public int DateColumn { get; init; }
    public int AmountColumn { get; init; } = 1;

    /// <summary>Column with a free-form category/place name; null if the bank has none.</summary>
    public int? CategoryColumn { get; init; }

    /// <summary>
    /// Optional like CategoryColumn; null means lines have no comment.
    /// </summary>
    public int? CommentColumn { get; init; }

    /// <summary>
    /// Some banks report withdrawals as positive and deposits as negative.
    /// We store the opposite convention (negative = outcome), so flip the sign.
    /// </summary>
    public bool InvertSign { get; init; }
}
