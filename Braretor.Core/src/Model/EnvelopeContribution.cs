namespace Braretor.Core.Model;

/// <summary>One contribution to an <see cref="Envelope"/> on a date.</summary>
public sealed class EnvelopeContribution
{
    /// <summary>The contribution's stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The envelope this contribution belongs to. Required.</summary>
    public required Guid EnvelopeId { get; set; }

    /// <summary>When the contribution was made.</summary>
    public required DateOnly Date { get; set; }

    /// <summary>The contribution's amount.</summary>
    public required decimal Amount { get; set; }

    /// <summary>When the row was created.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}
