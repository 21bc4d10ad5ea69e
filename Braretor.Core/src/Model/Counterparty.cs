namespace Braretor.Core.Model;

/// <summary>One node of the counterparty tree: a bank, shop, employer, client —
/// whoever a transaction came from or went to.</summary>
public sealed class Counterparty
{
    /// <summary>The counterparty's stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The parent counterparty, or <see langword="null"/> for a top-level one.</summary>
    public Guid? ParentId { get; set; }

    /// <summary>The counterparty's display name.</summary>
    public required string Name { get; set; }

    /// <summary>An optional free-text note.</summary>
    public string? Note { get; set; }

    /// <summary>Whether the counterparty is archived.</summary>
    public bool IsArchived { get; set; }

    /// <summary>The user's manual display order among siblings.</summary>
    public int SortOrder { get; set; }
}
