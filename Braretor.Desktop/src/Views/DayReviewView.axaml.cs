/*
 * Maps keyboard shortcuts on the day review screen to DayReviewViewModel commands and mode
 * switches, catching keys on the tunnelling pass.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Braretor.Desktop.Controls;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Views;

public partial class DayReviewView : UserControl
{
    public DayReviewView()
    {
        InitializeComponent();
        // Туннелем: клавиши разбора срабатывают и из полей ввода.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Клавиши из <see cref="Shortcuts.DayReviewHint"/>.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Without the expected view model, every key passes through unhandled.
        if (DataContext is not DayReviewViewModel vm)
            return;
        // The checks run in this order, so a key accepted by several Shortcuts predicates triggers
        // only the first match. For example, if IsCommit and IsMode(e, 1) both accepted a key,
        // only PostCommand would run.
        if (Shortcuts.IsCommit(e))
            vm.PostCommand.Execute(null);
        else if (Shortcuts.IsMode(e, 1))
            vm.SetMode(1);
        else if (Shortcuts.IsMode(e, 2))
            vm.SetMode(2);
        else if (Shortcuts.IsMode(e, 3))
            vm.SetMode(3);
        else if (Shortcuts.IsCycle(e))
            vm.CycleModeCommand.Execute(null);
        else if (Shortcuts.IsPrevPage(e))
            vm.PrevDayCommand.Execute(null);
        else if (Shortcuts.IsNextPage(e))
            vm.NextDayCommand.Execute(null);
        else if (Shortcuts.IsPrevInList(e))
            vm.PrevAccountCommand.Execute(null);
        else if (Shortcuts.IsNextInList(e))
            vm.NextAccountCommand.Execute(null);
        else if (e.Key == Key.Escape)
            vm.CancelCommand.Execute(null);
        else
            return;
        // Handled is set only after a branch fired, which stops the tunnelled key from reaching
        // the focused input. Unrecognised keys return earlier and reach the input normally.
        e.Handled = true;
    }
}
