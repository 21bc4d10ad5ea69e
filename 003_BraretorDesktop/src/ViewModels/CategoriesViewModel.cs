using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>
///     Option for the kind selector.
/// </summary>
public sealed record KindOption(CategoryKind Value, string Label)
{
    /// <summary>
    /// Returning the label lets any control that displays the object show readable text.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }
}

/// <summary>
///     Option for the parent selector.
/// </summary>
public sealed record ParentOption(Guid? Id, string Label)
{
    public override string ToString()
    {
        return Label;
    }
}

/// <summary>
///     A row of the categories list. Child categories are indented.
/// </summary>
public sealed record CategoryRowViewModel(Guid Id, string Name, bool IsChild, bool IsArchived, bool HasChildren)
{
    public string ArchiveActionLabel => IsArchived ? "Вернуть" : "В архив";

    /// <summary>
    /// Only child rows shift right, by 20 on the left. Top-level rows get zero margin.
    /// </summary>
    public Avalonia.Thickness Indent => IsChild ? new Avalonia.Thickness(20, 0, 0, 0) : default;
}
