/*
 * Draws a horizontal bar whose positive parts get widths proportional to their share of the total,
 * separated by fixed gaps. Under each part it writes the part's label and its value without
 * decimals, trimmed to the part's width. Parts with a palette key are filled, and parts without
 * one are drawn as dashed outlines. When there is nothing to show, only a neutral outlined frame
 * is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Controls;

/// <summary>
/// Horizontal bar split into parts proportional to their values, each captioned underneath.
/// </summary>
public sealed class SegmentedBar : Control
{
    private const double BarHeight = 14;
    private const double Gap = 2;

    public static readonly StyledProperty<IReadOnlyList<BarSegment>?> SegmentsProperty =
        AvaloniaProperty.Register<SegmentedBar, IReadOnlyList<BarSegment>?>(nameof(Segments));

    static SegmentedBar()
    {
        AffectsRender<SegmentedBar>(SegmentsProperty);
    }

    /// <summary>Parts of the bar, left to right.</summary>
    public IReadOnlyList<BarSegment>? Segments
    {
        get => GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    /// <summary>
    /// The desired height is the bar plus 18 px for the caption line. The width comes from the
    /// layout.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, BarHeight + 18);

    public override void Render(DrawingContext context)
    {
        // Zero and negative parts are dropped before the total and the gap count are computed.
        var segments = Segments?.Where(s => s.Value > 0).ToList();
        var total = segments?.Sum(s => s.Value) ?? 0;
        // Gaps are taken out first. For example, three parts in 206 px leave 202 px, so values 1,
        // 1 and 2 get 50.5, 50.5 and 101 px.
        var width = Bounds.Width - Gap * Math.Max(0, (segments?.Count ?? 1) - 1);
        if (segments is null || total <= 0 || width <= 0)
        {
            // Пустая полоска — только рамка.
            context.DrawRectangle(null, new Pen(Brush(Palette.Neutral), 1), new Rect(0.5, 0.5, Math.Max(0, Bounds.Width - 1), BarHeight - 1), 4, 4);
            return;
        }

        var x = 0.0;
        foreach (var segment in segments)
        {
            // A part's width depends only on its value's share of the total, never on the length
            // of its caption.
            var w = width * segment.Value / total;
            var rect = new Rect(x, 0, w, BarHeight);
            // Часть без кисти — ожидаемое, ещё не пришедшее: только контур.
            if (segment.BrushKey is { } key)
                context.DrawRectangle(Brush(key), null, rect, 3, 3);
            else
                context.DrawRectangle(null, new Pen(Brush(Palette.Neutral), 1, new DashStyle([3, 2], 0)), rect.Deflate(0.5), 3, 3);

            var caption = segment.Label + " " + segment.Value.ToString("N0", CultureInfo.CurrentCulture);
            var text = new FormattedText(caption, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Brush(Palette.Neutral))
            {
                MaxTextWidth = Math.Max(1, w),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            context.DrawText(text, new Point(x, BarHeight + 2));
            x += w + Gap;
        }
    }

    private static IBrush Brush(string key) =>
        (IBrush)PaletteBrushConverter.Instance.Convert(key, typeof(IBrush), null, CultureInfo.CurrentCulture);
}
