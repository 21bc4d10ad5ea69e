/*
 * Code-behind for the sync tab that opens the platform's file and folder pickers and passes the
 * chosen local paths to the view model. Each click handler first gets the view model from
 * DataContext and the hosting TopLevel, and returns without doing anything if either is missing.
 * It then awaits a picker and forwards a path only when the picked item maps to a local filesystem
 * path. The export and import pickers share one filter built from the exchange file extension.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Braretor.Data;
using Braretor.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braretor.Desktop.Views;

/// <summary>Вкладка «Синхронизация»: экспорт/импорт базы в файле (.kanvertpack) и папка для новой базы.</summary>
public partial class SyncView : UserControl
{
    public SyncView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is null whenever DataContext is not a SyncViewModel, and every handler then does
    /// nothing.
    /// </summary>
    private SyncViewModel? VM => DataContext as SyncViewModel;

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        var vm = VM;
        if (vm is null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Экспорт базы данных",
            SuggestedFileName = vm.SuggestedExportFileName,
            DefaultExtension = DatabaseExchange.FileExtension.TrimStart('.'),
            FileTypeChoices = new[] { PackageFileFilter() }
        });
        // A cancelled dialog gives a null file, and a non-local storage item gives a null path; in
        // both cases nothing is exported.
        var local = file?.TryGetLocalPath();
        if (local is not null) vm.ExportTo(local);
    }

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var vm = VM;
        if (vm is null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Файл для импорта",
            AllowMultiple = false,
            FileTypeFilter = new[] { PackageFileFilter() }
        });
        // A cancelled picker returns an empty list, so FirstOrDefault yields null and no source
        // file is set.
        var local = files.FirstOrDefault()?.TryGetLocalPath();
        if (local is not null) vm.SetSourceFile(local);
    }

    private async void OnBrowseFolderClick(object? sender, RoutedEventArgs e)
    {
        var vm = VM;
        if (vm is null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Папка для новой базы",
            AllowMultiple = false
        });
        var local = folders.FirstOrDefault()?.TryGetLocalPath();
        if (local is not null) vm.SetNewDbFolder(local);
    }

    private static FilePickerFileType PackageFileFilter() => new("Зашифрованный файл «Конвертики»")
    {
        Patterns = new List<string> { "*" + DatabaseExchange.FileExtension }
    };
}
