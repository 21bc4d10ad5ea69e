/*
 * Draws a day-by-day cash-flow chart. Income bars rise above a horizontal midline and expense bars
 * hang below it, both on one scale set by the largest single income or expense. A balance line
 * uses its own scale, running from the lowest to the highest end-of-day balance. The first and
 * last dates are written in a strip along the bottom. A press anywhere is mapped from its X
 * position to a day slot, and the event is raised with that day's date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Braretor.Data;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Controls;

/// <summary>
/// Движение денежных средств по дням: доход — столбик вверх, расход — вниз, линия — остаток на конец дня.
/// Клик по дню поднимает <see cref="DayClicked"/>.
/// </summary>
public sealed class DailyCashFlowChart : Control
{
    public static readonly StyledProperty<IReadOnlyList<CashFlowDay>?> PointsProperty =
        AvaloniaProperty.Register<DailyCashFlowChart, IReadOnlyList<CashFlowDay>?>(nameof(Points));

    /// <summary>
    /// This strip below the plot holds the date labels, so the plot ends at Bounds.Height minus
    /// this value.
    /// </summary>
    private const double PaddingBottom = 16;

    static DailyCashFlowChart()
    {
        // Assigning Points triggers a redraw.
        AffectsRender<DailyCashFlowChart>(PointsProperty);
    }

    public DailyCashFlowChart()
    {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>Дни периода по порядку.</summary>
    public IReadOnlyList<CashFlowDay>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    /// <summary>Клик по дню графика.</summary>
    public event Action<DateOnly>? DayClicked;

    public override void Render(DrawingContext context)
    {
        // A transparent fill makes the whole area take clicks, not only the drawn bars.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var points = Points;
        var bottom = Bounds.Height - PaddingBottom;
        // With no days or no room, only the transparent click area is painted.
        if (points is null || points.Count == 0 || Bounds.Width <= 0 || bottom <= 0) return;

        // Each day gets an equal slot. For example, 300 px over 30 days gives 10 px slots, with
        // bars 7 px wide starting 1.5 px in.
        var slot = Bounds.Width / points.Count;
        var middle = bottom / 2;
        // Income and expense share one scale so their heights compare. When maxBar is 0, all bars
        // are skipped, which also avoids a decimal division by zero.
        var maxBar = points.Max(p => Math.Max(p.Income, p.Expense));
        var minBalance = points.Min(p => p.EndBalance);
        var maxBalance = points.Max(p => p.EndBalance);
        var positive = Brush(Palette.Positive);
        var negative = Brush(Palette.Negative);
        var neutral = Brush(Palette.Neutral);

        context.DrawLine(new Pen(neutral, 1), new Point(0, middle), new Point(Bounds.Width, middle));
        for (var i = 0; i < points.Count; i++)
        {
            var x = i * slot + slot * 0.15;
            var width = Math.Max(1, slot * 0.7);
            if (maxBar > 0)
            {
                // The tallest bar reaches middle − 2, leaving a 2 px margin at the top and above
                // the label strip.
                var up = (double)(points[i].Income / maxBar) * (middle - 2);
                var down = (double)(points[i].Expense / maxBar) * (middle - 2);
                if (up > 0) context.FillRectangle(positive, new Rect(x, middle - up, width, up));
                if (down > 0) context.FillRectangle(negative, new Rect(x, middle, width, down));
            }
        }

        // The balance line has its own scale over the whole height; a flat balance sits in the middle.
        var range = maxBalance - minBalance;
        // The highest balance maps to y = 2 and the lowest to bottom − 2. For example, with
        // balances 0…100 and bottom = 104, a balance of 50 lands at 2 + 0.5·100 = 52.
        double Y(decimal balance) => range == 0 ? middle : 2 + (double)((maxBalance - balance) / range) * (bottom - 4);
        var line = new Pen(Brush(Palette.Accent), 2);
        // Segments join the centres of neighbouring slots, so a single day draws no line.
        for (var i = 1; i < points.Count; i++)
            context.DrawLine(line, new Point((i - 0.5) * slot, Y(points[i - 1].EndBalance)), new Point((i + 0.5) * slot, Y(points[i].EndBalance)));

        var culture = CultureInfo.CurrentCulture;
        var first = Label(points[0].Day.ToString("dd.MM", culture), neutral);
        context.DrawText(first, new Point(0, bottom + 1));
        var last = Label(points[^1].Day.ToString("dd.MM", culture), neutral);
        // The last label is right-aligned to the edge. With one day, both labels show the same
        // date.
        context.DrawText(last, new Point(Bounds.Width - last.Width, bottom + 1));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var points = Points;
        if (points is null || points.Count == 0 || Bounds.Width <= 0) return;
        // A press at X = Width gives index Count, so the index is clamped into range.
        var index = (int)(e.GetPosition(this).X / (Bounds.Width / points.Count));
        DayClicked?.Invoke(points[Math.Clamp(index, 0, points.Count - 1)].Day);
        e.Handled = true;
    }

    private static IBrush Brush(string key)
        => (IBrush)PaletteBrushConverter.Instance.Convert(key, typeof(IBrush), null, CultureInfo.CurrentCulture);

    private static FormattedText Label(string text, IBrush brush)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 10, brush);
}
