/*
 * Code-behind for the reports screen. It forwards chart day clicks and the ledger row edit buttons
 * to ReportsViewModel, and shows or hides the EntryEditor panel around the view model's edit
 * session. It also writes the CSV text built by the view model to a file the user picks in a save
 * dialog. Every handler resolves the view model from DataContext at the moment it runs.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
        // The lambda reads VM at click time, so it follows later DataContext changes. A click made
        // while no ReportsViewModel is set is ignored.
        Chart.DayClicked += day => VM?.SelectDay(day);
    }

    private ReportsViewModel? VM => DataContext as ReportsViewModel;

    private void OnEditEntryClick(object? sender, RoutedEventArgs e)
    {
        // The row is taken from the DataContext of the control that was clicked. A click from a
        // control bound to anything other than an EnvelopeLedgerDisplayRow does nothing.
        if (VM is not { } vm || (sender as Control)?.DataContext is not EnvelopeLedgerDisplayRow row) return;
        vm.BeginEditEntry(row);
        EntryEditor.IsVisible = true;
    }

    private void OnConfirmEntryClick(object? sender, RoutedEventArgs e)
    {
        // The panel closes only when ConfirmEditEntry returns true; otherwise it stays open with
        // the entry still being edited.
        if (VM is { } vm && vm.ConfirmEditEntry()) EntryEditor.IsVisible = false;
    }

    private void OnDeleteEntryClick(object? sender, RoutedEventArgs e)
    {
        // As with confirm, the panel hides only when DeleteEditingEntry reports true.
        if (VM is { } vm && vm.DeleteEditingEntry()) EntryEditor.IsVisible = false;
    }

    private void OnCancelEntryClick(object? sender, RoutedEventArgs e)
    {
        // Cancel always hides the panel, even when there is no view model to notify.
        VM?.CancelEditEntry();
        EntryEditor.IsVisible = false;
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        var vm = VM;
        var top = TopLevel.GetTopLevel(this);
        if (vm is null || top is null) return;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Экспорт отчёта в CSV",
            SuggestedFileName = vm.SuggestedFileName,
            DefaultExtension = "csv",
            FileTypeChoices = [new FilePickerFileType("CSV") { Patterns = ["*.csv"] }],
        });
        // A null file means the save dialog was dismissed, so nothing is written.
        if (file is null) return;
        // UTF-8 с BOM: так табличные программы узнают кириллицу.
        await using var stream = await file.OpenWriteAsync();
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        // BuildCsv builds the whole text in memory. The writer is disposed before the stream at
        // the end of the method, which flushes the text into the file.
        await writer.WriteAsync(vm.BuildCsv());
    }
}
