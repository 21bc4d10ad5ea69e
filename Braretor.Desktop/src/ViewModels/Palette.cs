/*
 * Holds string keys for brushes grouped by role, where each role has a base key plus Soft and most
 * also have a Text variant. Every value is the constant's own name with a "Brush." prefix.
 */
namespace Braretor.Desktop.ViewModels;

public static class Palette
{
    /// <summary>
    /// Accent has a Mid variant instead of a Text variant, unlike the status roles below.
    /// </summary>
    public const string Accent = "Brush.Accent";
    public const string AccentMid = "Brush.AccentMid";
    public const string AccentSoft = "Brush.AccentSoft";

    public const string Highlight = "Brush.Highlight";
    public const string HighlightSoft = "Brush.HighlightSoft";
    public const string HighlightText = "Brush.HighlightText";

    public const string Positive = "Brush.Positive";
    public const string PositiveSoft = "Brush.PositiveSoft";
    public const string PositiveText = "Brush.PositiveText";

    public const string Negative = "Brush.Negative";
    public const string NegativeSoft = "Brush.NegativeSoft";
    public const string NegativeText = "Brush.NegativeText";

    public const string Warning = "Brush.Warning";
    public const string WarningSoft = "Brush.WarningSoft";
    public const string WarningText = "Brush.WarningText";

    /// <summary>
    /// Neutral has no Text variant.
    /// </summary>
    public const string Neutral = "Brush.Neutral";
    public const string NeutralSoft = "Brush.NeutralSoft";
}
