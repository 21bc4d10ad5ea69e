/*
 * Holds the shell menu's colors as six-digit hex strings and its two widths, 56 when collapsed and
 * 210 when expanded.
 */
namespace Braretor.Desktop.ViewModels;

public static class ShellMenuColors
{
    public const string Background = "#0E4C7A";
    public const string ActiveBackground = "#12608F";
    public const string Accent = "#F2B01E";
    public const string Label = "#CFE0EC";
    public const string ActiveLabel = "#FFFFFF";
}

public static class ShellMenuWidths
{
    public const double Collapsed = 56;
    public const double Expanded = 210;
}
