/*
 * Checks shell navigation rules: NavigationHistory skips a visit to the same target as the current
 * entry and discards forward steps when a new visit follows going back. A ShellMenuItem counts as
 * selected when the current section is any of its sections.
 */
using Braretor.Desktop.ViewModels;

namespace Braretor.Tests;

public class ShellRulesTests
{
    private sealed class Page : ViewModelBase;

    [Fact]
    public void HistoryCutsForwardStepsAndSkipsRepeatsOfTheSameTarget()
    {
        var (a, b, c, reports) = (new Page(), new Page(), new Page(), new Page());
        // Entries compare by SameTargetAs, so the repeated b is stored once, while the reports
        // page with two different keys counts as two entries.
        var history = new NavigationHistory<NavigationEntry>((x, y) => x.SameTargetAs(y));
        history.Visit(new NavigationEntry(a));
        history.Visit(new NavigationEntry(b));
        history.Visit(new NavigationEntry(b));
        history.Visit(new NavigationEntry(reports, "Expenses"));
        history.Visit(new NavigationEntry(reports, "CashFlow"));
        Assert.Equal("Expenses", history.Back()!.Key);
        Assert.Same(b, history.Back()!.Section);
        Assert.True(history.CanGoForward);

        // Made while positioned at b, this visit drops the forward Expenses and CashFlow entries.
        history.Visit(new NavigationEntry(c));
        Assert.False(history.CanGoForward);
        Assert.Same(b, history.Back()!.Section);
        Assert.Same(a, history.Back()!.Section);
        // Going back past the first entry returns null.
        Assert.Null(history.Back());
    }

    [Fact]
    public void MenuItemIsSelectedForAnyOfItsSections()
    {
        var (hub, tab, other) = (new Page(), new Page(), new Page());
        var item = new ShellMenuItem("Инструменты", ShellIcons.Wrench, new CommunityToolkit.Mvvm.Input.RelayCommand(() => { }), [hub, tab]);
        item.Sync(tab);
        Assert.True(item.IsSelected);
        item.Sync(other);
        Assert.False(item.IsSelected);
    }
}
