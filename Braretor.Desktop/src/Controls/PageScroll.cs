using Avalonia;
using Avalonia.Controls;

namespace Braretor.Desktop.Controls;

/// <summary>
/// Marks a page scroll viewer as the main content scroll.
/// </summary>
public static class PageScroll
{
    /// <summary>Sets whether the scroll viewer owns page-level wheel scrolling.</summary>
    public static void SetIsMain(ScrollViewer element, bool value)
    {
        // The flag stays on the scroll viewer itself; this class only defines and reads it.
        element.SetValue(IsMainProperty, value);
    }

    /// <summary>Gets whether a scroll viewer owns page-level wheel scrolling.</summary>
    public static bool GetIsMain(ScrollViewer element)
    {
        return element.GetValue(IsMainProperty);
    }

    /// <summary>Identifies the IsMain attached property.</summary>
    public static readonly AttachedProperty<bool> IsMainProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("IsMain", typeof(PageScroll));
}
