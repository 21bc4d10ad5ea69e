/*
 * Immutable row for a two-level counterparty list, whose computed properties turn its flags into
 * an archive button label, indent and expander state.
 */
using System;
using Avalonia;

namespace Braretor.Desktop.ViewModels;

public sealed record CounterpartyRowViewModel(
    Guid Id,
    Guid? ParentId,
    string Name,
    bool IsChild,
    bool IsArchived,
    bool HasChildren,
    bool IsExpanded)
{
    public string ArchiveActionLabel => IsArchived ? "Вернуть" : "В архив";

    public Thickness Indent => IsChild ? new Thickness(20, 0, 0, 0) : new Thickness(0);

    /// <summary>
    /// Only top-level rows with children can expand, so a child row never shows an expander even if
    /// HasChildren is true.
    /// </summary>
    public bool CanExpand => !IsChild && HasChildren;

    public string ExpandGlyph => IsExpanded ? "▾" : "▸";
}
