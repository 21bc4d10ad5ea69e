namespace Braretor.Core.Model;

/// <summary>One history entry of an <see cref="Envelope"/>.</summary>
public sealed class EnvelopeEntry
{
    /// <summary>The entry's kind.</summary>
    public EnvelopeEntryKind Kind { get; set; }

    /// <summary>The entry's stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The envelope this entry belongs to. Required.</summary>
    public required Guid EnvelopeId { get; set; }

    /// <summary>When the entry was made.</summary>
    public required DateOnly Date { get; set; }

    /// <summary>The entry's amount.</summary>
    public required decimal Amount { get; set; }

    /// <summary>An optional free-text comment.</summary>
    public string? Comment { get; set; }

    /// <summary>When the row was created.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}
