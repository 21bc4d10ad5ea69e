/*
 * Backs the backup screen: it shows the backup folder, the time of the last backup and one row per
 * backup file, and lets the user create a backup on demand. Every read of Service builds a new
 * BackupService from the session and from the active database name and backup folder override,
 * which are both null when no DatabaseManager is given. The constructor calls Reload to fill the
 * screen. CreateNow calls Reload again only after a successful backup, so the new file appears in
 * the list. A failed backup is reported through Status instead of being thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Data;
using Braretor.Desktop.Services;

namespace Braretor.Desktop.ViewModels;

/// <summary>
///     A single row of the backup list.
/// </summary>
public sealed record BackupDisplayRow(string FileName, string DateText, string StatusText);

/// <summary>
///     Экран бэкапов: список резервных копий и создание нового бэкапа.
/// </summary>
public partial class BackupViewModel : ViewModelBase
{
    private readonly BookSession _session;
    private readonly DatabaseManager? _databases;

    /// <summary>
    /// Built per call, so a backup folder chosen later in «Базы данных» is used here too.
    /// </summary>
    private BackupService Service => new(_session, _databases?.ActiveName, _databases?.BackupFolderOverride);

    public override string PageTitle => "Бэкап";
    public override string PageSubtitle => "резервные копии книги";
    public override string PageCrumb => "Инструменты";

    [ObservableProperty] private string _lastBackupText = "";
    [ObservableProperty] private string _folderText = "";
    [ObservableProperty] private string _status = "";

    public ObservableCollection<BackupDisplayRow> Backups { get; } = [];

    public BackupViewModel(
        BookSession session,
        DatabaseManager? databases = null)
    {
        _session = session;
        _databases = databases;
        Reload();
    }

    /// <summary>
    /// Returns the last backup time in UTC, or null when there is none, together with the number of
    /// listed backups; each value is read through its own freshly built service.
    /// </summary>
    public (DateTime? lastUtc, int backupCount) BackupState()
    {
        return (Service.LastBackupUtc(), Service.ListBackups().Count);
    }

    [RelayCommand]
    private void CreateNow()
    {
        try
        {
            var path = Service.CreateBackup();
            Status = "Бэкап создан: " + Path.GetFileName(path);
            Reload();
        }
        catch (Exception x)
        {
            // Reload is skipped here, so the list keeps showing what it showed before the failed
            // attempt.
            Status = "Не удалось создать бэкап: " + x.Message;
        }
    }

    public void Reload()
    {
        FolderText = "Папка: " + Service.BackupFolder;

        var last = Service.LastBackupUtc();
        // The stored UTC time is converted to local time for display; a null result means no
        // backup exists yet and selects the explanatory message.
        LastBackupText = last is { } utc
            ? "Последний бэкап: " + utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : "Бэкапов ещё не было. Автобэкап создаётся раз в сутки при запуске.";

        // The rows are cleared and rebuilt in the order ListBackups returns them, and a failed
        // checksum check is shown as a damaged file.
        Backups.Clear();
        foreach (var b in Service.ListBackups())
            Backups.Add(new BackupDisplayRow(
                Path.GetFileName(b.FilePath),
                b.CreatedAtLocal.ToString("dd.MM.yyyy HH:mm"),
                b.ChecksumValid ? "✓ контрольная сумма верна" : "✗ файл повреждён"));
    }
}
