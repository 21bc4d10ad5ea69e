/*
 * Switches the window between the unlock screen and the shell of an open book. The DatabaseManager
 * requests to switch, lock or replace the active book all close the current session and show a new
 * unlock screen. When UnlockViewModel raises Opened, the session is kept, a due backup runs and
 * the shell is shown. At most one session is held at a time.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Braretor.Data;
using Braretor.Desktop.Services;

namespace Braretor.Desktop.ViewModels;

/// <summary>Окно программы: экран входа, после открытия книги — оболочка с разделами.</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Книга по умолчанию — рядом с настройками программы.</summary>
    public static string DefaultBookPath =>
        Path.Combine(Path.GetDirectoryName(AppConfigStore.DefaultPath)!, "Основная.kanvert");

    private readonly DatabaseManager _databases;
    private readonly TelemetryService _telemetry;
    /// <summary>
    /// This is null while the unlock screen is shown.
    /// </summary>
    private BookSession? _session;

    [ObservableProperty] private ViewModelBase _current = null!;

    public MainWindowViewModel(string? configPath = null, string? defaultBookPath = null)
    {
        configPath ??= AppConfigStore.DefaultPath;
        _databases = new DatabaseManager(configPath, defaultBookPath ?? DefaultBookPath);
        // The telemetry file lives in the same folder as the configuration file.
        _telemetry = new TelemetryService(Path.Combine(Path.GetDirectoryName(configPath)!, "telemetry.json"));
        _databases.SwitchRequested += path =>
        {
            // The old book is closed before another becomes active.
            CloseSession();
            _databases.SetActive(path);
            ShowUnlock();
        };
        _databases.LockRequested += () =>
        {
            CloseSession();
            ShowUnlock();
        };
        _databases.ReplaceActiveRequested += staging =>
        {
            CloseSession();
            // Pooled SQLite connections are released, so none still holds the book file when it is
            // overwritten below.
            SqliteConnection.ClearAllPools();
            var active = _databases.ActivePath;
            File.Move(staging, active, overwrite: true);
            // The book's metadata file is moved with it, so the book and its metadata stay paired.
            File.Move(BookKeys.MetaPath(staging), BookKeys.MetaPath(active), overwrite: true);
            ShowUnlock();
        };
        ShowUnlock();
    }

    public DatabaseManager Databases => _databases;

    private void ShowUnlock()
    {
        // Every return to unlock builds a fresh UnlockViewModel and subscribes to that instance.
        var unlock = new UnlockViewModel(_databases, _telemetry);
        unlock.Opened += OnOpened;
        Current = unlock;
    }

    private void OnOpened(BookSession session)
    {
        _session = session;
        // Автобэкап при старте, если подошёл срок.
        new BackupService(session, _databases.ActiveName, _databases.BackupFolderOverride).RunIfDue();
        Current = new ShellViewModel(session, _databases, _telemetry);
    }

    private void CloseSession()
    {
        // Disposing before clearing releases the book before the next one is opened.
        _session?.Dispose();
        _session = null;
    }
}
