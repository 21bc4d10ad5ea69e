namespace Braretor.Desktop.ViewModels;

/// <summary>One back/forward history entry: a target section plus how to restore
/// the section's content.</summary>
public sealed class NavigationEntry
{
    public NavigationEntry(ViewModelBase section, object? key = null, Action? restore = null)
    {
        Section = section;
        Key = key;
        Restore = restore;
    }

    public ViewModelBase Section { get; }
    public object? Key { get; }
    /// <summary>Re-establishes the section's content. May be null.</summary>
    public Action? Restore { get; }

    /// <summary>
    /// Matches on the same section instance and an equal key; Restore is ignored, so entries with
    /// different restore actions still match.
    /// </summary>
    public bool SameTargetAs(NavigationEntry other) =>
        ReferenceEquals(Section, other.Section) && Equals(Key, other.Key);
}
