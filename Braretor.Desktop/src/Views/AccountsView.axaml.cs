/*
 * Forwards two events of the accounts page to AccountsViewModel: opening the journal for a clicked
 * row, and Up or Down keys that shift the fixation date.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Views;

public partial class AccountsView : UserControl
{
    public AccountsView()
    {
        InitializeComponent();
    }

    private void OpenJournal_Click(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked control's DataContext and the view model from the view's
        // own DataContext.
        if (sender is Control { DataContext: AccountRowViewModel row } && DataContext is AccountsViewModel vm)
        {
            vm.RequestOpenJournal(row);
        }
    }

    /// <summary>Стрелки в поле даты фиксации сдвигают дату на день.</summary>
    private void FixDate_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not AccountsViewModel vm || e.Key is not (Key.Up or Key.Down))
        {
            return;
        }
        // Up adds one day and Down subtracts one. Handled keeps the field from processing the
        // arrow key itself.
        vm.NudgeFixDate(e.Key == Key.Up ? 1 : -1);
        e.Handled = true;
    }
}
