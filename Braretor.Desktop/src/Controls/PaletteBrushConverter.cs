/*
 * Converts a string to a brush for bindings. A string starting with '#' is parsed as a color
 * literal, and any other string is looked up as an application resource for the active theme
 * variant. Any input that cannot be resolved gives a transparent brush instead of an error.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Braretor.Desktop.Controls;

/// <summary>
/// Converts a category palette resource key to the current theme's brush.
/// </summary>
public sealed class PaletteBrushConverter : IValueConverter
{
    /// <summary>Gets the shared converter instance.</summary>
    public static PaletteBrushConverter Instance { get; } = new();

    /// <inheritdoc />
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-string and empty values give a transparent brush, so the binding still
        // receives a brush.
        if (value is not string key || key.Length == 0)
        {
            return Brushes.Transparent;
        }

        if (key[0] == '#')
        {
            // An invalid color literal also falls back to transparent.
            return Color.TryParse(key, out Color color)
                ? new SolidColorBrush(color)
                : Brushes.Transparent;
        }

        Application? app = Application.Current;
        // The lookup uses ActualThemeVariant, so the same key can resolve to a different brush
        // after a theme switch. The result is transparent when there is no application, the key is
        // missing, or the resource is not a brush.
        return app is not null
            && app.TryGetResource(key, app.ActualThemeVariant, out object? resource)
            && resource is IBrush brush
                ? brush
                : Brushes.Transparent;
    }

    /// <inheritdoc />
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The converter works in one direction only.
        throw new NotSupportedException();
    }
}
