/*
 * Draws a line chart of planned and actual values per month against a horizontal goal line, scaled
 * so the largest of the target, the planned values and the actual values reaches the top of the
 * plot area. Render computes the plot rectangle and that maximum, then maps point indexes to X and
 * values to Y through two local functions. DrawSeries uses these functions to draw each series,
 * and DrawLabel writes the goal and month captions. A dashed vertical line marks the last point
 * whose month is not after the current month.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Braretor.Desktop.Controls;

/// <summary>
/// Chart showing planned and actual progress toward a goal line.
/// </summary>
public sealed class GoalProgressChart : Control
{
    private static readonly Color ActualColor = Color.FromRgb(0x1E, 0x6F, 0xD6);
    private static readonly Color PlannedColor = Color.FromRgb(0x88, 0x88, 0x88);
    private static readonly IBrush AxisBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x88, 0x88, 0x88));
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.FromArgb(0xAA, 0x88, 0x88, 0x88));
    private static readonly IBrush SplitLineBrush = new SolidColorBrush(Color.FromArgb(0x88, 0x88, 0x88, 0x88));

    public static readonly StyledProperty<IReadOnlyList<GoalChartPoint>?> PointsProperty =
        AvaloniaProperty.Register<GoalProgressChart, IReadOnlyList<GoalChartPoint>?>(nameof(Points));

    public static readonly StyledProperty<decimal> TargetProperty =
        AvaloniaProperty.Register<GoalProgressChart, decimal>(nameof(Target), 0m);

    private const double PaddingLeft = 4;
    private const double PaddingRight = 8;
    private const double PaddingTop = 14;
    private const double PaddingBottom = 16;

    static GoalProgressChart()
    {
        // Assigning a new Points or Target value triggers a redraw; changing items inside the same
        // list instance does not raise a property change.
        AffectsRender<GoalProgressChart>(PointsProperty, TargetProperty);
    }

    /// <summary>Monthly chart data to display.</summary>
    public IReadOnlyList<GoalChartPoint>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    /// <summary>Target value shown as a horizontal goal line.</summary>
    public decimal Target
    {
        get => GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <summary>Initializes the chart.</summary>
    public GoalProgressChart()
    {
        // Labels can be placed outside the plot area, for example the goal caption 13 pixels above
        // the goal line, so drawing is clipped to the control's bounds.
        ClipToBounds = true;
    }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        IReadOnlyList<GoalChartPoint>? points = Points;
        // At least two points are required because X divides by Count - 1.
        if (points is null || points.Count < 2 || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        double left = PaddingLeft;
        double right = Bounds.Width - PaddingRight;
        double top = PaddingTop;
        double bottom = Bounds.Height - PaddingBottom;
        if (right <= left || bottom <= top)
        {
            return;
        }

        // Missing planned or actual values count as 0 here; a maxValue of 0 or less would make Y
        // divide by zero, so nothing is drawn in that case.
        decimal maxValue = new[] { Target, points.Max(p => p.Planned ?? 0m), points.Max(p => p.Actual ?? 0m) }.Max();
        if (maxValue <= 0m)
        {
            return;
        }

        Pen axisPen = new(AxisBrush, 1);
        context.DrawLine(axisPen, new Point(left, bottom), new Point(right, bottom));

        double goalY = Y(Target);
        Pen goalPen = new(AxisBrush, 1, new DashStyle(new double[] { 2, 3 }, 0));
        context.DrawLine(goalPen, new Point(left, goalY), new Point(right, goalY));
        DrawLabel(context, Format(Target), left + 2, goalY - 13);

        // Months are compared with the first day of the current month, so a point for the current
        // month counts as past.
        DateOnly currentMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        // When no month qualifies, LastOrDefault returns a default tuple whose index is 0, which
        // the check below treats as no split.
        int lastPastIndex = points
            .Select((point, index) => (point.Month, index))
            .LastOrDefault(item => item.Month <= currentMonth)
            .index;
        if (lastPastIndex > 0 && points[lastPastIndex].Month <= currentMonth)
        {
            double splitX = X(lastPastIndex);
            Pen splitPen = new(SplitLineBrush, 1, new DashStyle(new double[] { 2, 3 }, 0));
            context.DrawLine(splitPen, new Point(splitX, PaddingTop), new Point(splitX, bottom));
        }

        DrawSeries(context, points.Select(p => p.Planned).ToList(), X, Y,
            new Pen(new SolidColorBrush(PlannedColor), 1.5, new DashStyle(new double[] { 4, 3 }, 0)));
        DrawSeries(context, points.Select(p => p.Actual).ToList(), X, Y, new Pen(new SolidColorBrush(ActualColor), 2));

        // The start label is left-aligned, and the end label is shifted left by about 6 pixels per
        // character so that it ends near the right edge.
        DrawLabel(context, Month(points[0].Month), left, bottom + 2);

        string endLabel = Month(points[^1].Month);
        DrawLabel(context, endLabel, right - endLabel.Length * 6, bottom + 2);

        // Spreads the indexes evenly across the plot width; with 13 points and a width from 4 to
        // 292, index 6 maps to 4 + 288 * 6 / 12 = 148.
        double X(int index) => left + (right - left) * index / (points.Count - 1);

        // Maps 0 to the bottom edge and maxValue to the top edge; with top 14, bottom 116 and
        // maxValue 200, the value 100 maps to 116 - 102 * 0.5 = 65.
        double Y(decimal value) => bottom - (bottom - top) * (double)(value / maxValue);
    }

    private static void DrawSeries(DrawingContext context, IReadOnlyList<decimal?> values, Func<int, double> x, Func<decimal, double> y, IPen pen)
    {
        // A null value resets the previous point, so gaps break the line, and a single value
        // between two gaps draws nothing.
        Point? previous = null;
        for (int i = 0; i < values.Count; i++)
        {
            if (values[i] is not decimal value)
            {
                previous = null;
                continue;
            }

            Point current = new(x(i), y(value));
            if (previous is Point start)
            {
                context.DrawLine(pen, start, current);
            }

            previous = current;
        }
    }

    private static void DrawLabel(DrawingContext context, string text, double x, double y)
    {
        FormattedText formatted = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 10, LabelBrush);
        context.DrawText(formatted, new Point(x, y));
    }

    private static string Format(decimal value)
    {
        // Values of one million and above are divided by a million, and values of one thousand and
        // above by a thousand, with at most one decimal digit and a short suffix: 1,500,000 gives
        // "1.5" plus the million suffix. Smaller values are rounded to whole numbers.
        return value >= 1_000_000m
            ? (value / 1_000_000m).ToString("0.#", CultureInfo.CurrentCulture) + " млн"
            : value >= 1_000m ? (value / 1_000m).ToString("0.#", CultureInfo.CurrentCulture) + " т" : value.ToString("0", CultureInfo.CurrentCulture);
    }

    private static string Month(DateOnly value)
    {
        // Uses the abbreviated month name and a two-digit year in the current culture.
        return value.ToDateTime(TimeOnly.MinValue).ToString("MMM yy", CultureInfo.CurrentCulture);
    }
}
