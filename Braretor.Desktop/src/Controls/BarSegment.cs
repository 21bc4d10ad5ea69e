namespace Braretor.Desktop.Controls;

/// <summary>
/// One part of a <see cref="SegmentedBar"/>: its size, the palette key of its fill (null — an empty
/// outlined part) and the caption under it.
/// </summary>
public sealed record BarSegment(double Value, string? BrushKey, string Label);
