/*
 * The code binds back/forward shortcuts to the first ShellViewModel that arrives as DataContext.
 * It also watches the main ScrollViewer inside SectionHost to toggle IsHeaderCompact. Whenever
 * SectionHost's content changes, it rewires at Loaded priority: it drops the old scroll
 * subscription, resets the flag, then subscribes to the new section's scroller.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Views;

public partial class ShellView : UserControl
{
    /// <summary>
    /// Once set, later DataContext changes never rebind, so shortcuts keep the first shell's
    /// commands.
    /// </summary>
    private bool _shortcutsBound;
    private ScrollViewer? _pageScroll;

    public ShellView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        SectionHost.PropertyChanged += OnSectionHostPropertyChanged;
    }

    private void EnsureShortcuts()
    {
        if (_shortcutsBound || DataContext is not ShellViewModel shell)
            return;
        _shortcutsBound = true;
        Controls.Shortcuts.Bind(this, Avalonia.Input.Key.Left, Controls.Shortcuts.HistoryModifier, shell.GoBackCommand);
        Controls.Shortcuts.Bind(this, Avalonia.Input.Key.Right, Controls.Shortcuts.HistoryModifier, shell.GoForwardCommand);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        EnsureShortcuts();
    }

    private void WireCompactHeader()
    {
        if (_pageScroll is not null)
        {
            // Detach the previous section's scroller so its events stop driving the header.
            _pageScroll.ScrollChanged -= OnPageScrollChanged;
            _pageScroll = null;
        }

        // Each new section starts with the full header.
        if (DataContext is ShellViewModel shell)
            shell.IsHeaderCompact = false;

        // Null when no descendant passes GetIsMain, leaving the header expanded.
        _pageScroll = SectionHost.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault(Controls.PageScroll.GetIsMain);
        if (_pageScroll is not null)
            _pageScroll.ScrollChanged += OnPageScrollChanged;
    }

    // Hysteresis so the header doesn't flicker while scrolling.
    private void OnPageScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not ShellViewModel shell || _pageScroll is null)
            return;
        double offset = _pageScroll.Offset.Y;
        // Compacts past 36 (offset 40), then stays compact until the offset reaches 12 or less.
        shell.IsHeaderCompact = shell.IsHeaderCompact ? offset > 12 : offset > 36;
    }

    private void OnSectionHostPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ContentControl.ContentProperty)
            // Defer until the new section has rendered its ScrollViewer.
            Dispatcher.UIThread.Post(WireCompactHeader, DispatcherPriority.Loaded);
    }
}
