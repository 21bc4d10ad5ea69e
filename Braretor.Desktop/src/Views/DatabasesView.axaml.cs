/*
 * Code-behind that opens the window's file and folder pickers and hands the chosen local paths to
 * DatabasesViewModel. Everything else on this screen runs through the view model's commands. Each
 * handler first resolves the view model from DataContext and the TopLevel. It returns silently
 * when either is missing, when the picker is cancelled, or when the picked item has no local path.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Braretor.Desktop.ViewModels;

namespace Braretor.Desktop.Views;

/// <summary>«Базы данных»: выбор файла книги и папок — диалогами окна, остальное — командами модели.</summary>
public partial class DatabasesView : UserControl
{
    public DatabasesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is null whenever DataContext is not a DatabasesViewModel, and then every handler does
    /// nothing.
    /// </summary>
    private DatabasesViewModel? VM => DataContext as DatabasesViewModel;

    private async void OnConnectExistingClick(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (VM is not { } vm || top is null) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Файл книги",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Книга «Конвертики»") { Patterns = ["*.kanvert"] }]
        });
        // A cancelled picker yields an empty list, and TryGetLocalPath gives null for an item
        // without a local file system path. Either way ConnectExisting is not called.
        var local = files.FirstOrDefault()?.TryGetLocalPath();
        if (local is not null) vm.ConnectExisting(local);
    }

    private async void OnBrowseNewDbFolderClick(object? sender, RoutedEventArgs e)
    {
        if (VM is { } vm && await PickFolder("Папка для новой книги") is { } folder)
            vm.SetNewDbFolder(folder);
    }

    private async void OnBrowseBackupFolderClick(object? sender, RoutedEventArgs e)
    {
        if (VM is { } vm && await PickFolder("Папка для бэкапов") is { } folder)
            vm.SetBackupFolder(folder);
    }

    /// <summary>
    /// Both folder buttons share this helper. It returns null when there is no TopLevel, when the
    /// dialog is cancelled, or when the folder has no local path.
    /// </summary>
    private async Task<string?> PickFolder(string title)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return null;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }
}
