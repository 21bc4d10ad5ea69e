namespace Braretor.Core.Model;

/// <summary>One node of the category tree: a named group with an optional parent and a
/// <see cref="CategoryKind"/>.</summary>
public sealed class Category
{
    /// <summary>The category's stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The parent category, or <see langword="null"/> for a top-level one.</summary>
    public Guid? ParentId { get; set; }

    /// <summary>The category's display name. Required.</summary>
    public required string Name { get; set; }

    /// <summary>The category's kind.</summary>
    public required CategoryKind Kind { get; set; }

    /// <summary>Whether the category is archived.</summary>
    public bool IsArchived { get; set; }

    /// <summary>The user's manual display order among siblings.</summary>
    public int SortOrder { get; set; }
}
