namespace Braretor.Core.Model;

/// <summary>A person or organisation the user owes or is owed by — the party a
/// <see cref="Debt"/> is held with.</summary>
public sealed class DebtParty
{
    /// <summary>The party's stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The party's display name. Required.</summary>
    public required string Name { get; set; }

    /// <summary>The party's kind.</summary>
    public DebtPartyKind Kind { get; set; }

    /// <summary>An optional contact detail.</summary>
    public string? Contact { get; set; }

    /// <summary>An optional free-text note.</summary>
    public string? Note { get; set; }

    /// <summary>Whether the party is archived.</summary>
    public bool IsArchived { get; set; }

    /// <summary>When the party was created.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}
