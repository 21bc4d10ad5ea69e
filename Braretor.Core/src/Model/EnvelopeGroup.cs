namespace Braretor.Core.Model;

/// <summary>A named group of envelopes.</summary>
public sealed class EnvelopeGroup
{
    /// <summary>The group's stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The group's display name. Required.</summary>
    public required string Name { get; set; }

    /// <summary>The user's manual display order between the groups.</summary>
    public int SortOrder { get; set; }

    /// <summary>When the group was created.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}
