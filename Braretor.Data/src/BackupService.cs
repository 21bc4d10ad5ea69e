/*
 * Creates timestamped snapshots of the open book database in a backup folder, each with a SHA-256
 * checksum file and, when the source book has a key meta file, a copy of that file. RunIfDue
 * compares the last-backup time stored in the book's settings with the configured interval and
 * calls CreateBackup when no time is recorded or the interval has passed. After each snapshot,
 * Prune lists the backups newest first and deletes every one beyond the keep count, along with its
 * checksum and meta files. ListBackups marks each snapshot as verified or not by checking it
 * against its checksum file.
 */
using System.Globalization;
using System.Security.Cryptography;
using Braretor.Converters;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>
/// Автобэкап книги. Бэкап — это живой снимок базы, снятый через
/// SQLite Online Backup API: страницы копируются постранично и корректны
/// даже при открытом соединении.
/// </summary>
public sealed class BackupService
{
    public const string LastBackupKey = "backup.last_utc";
    public const string IntervalHoursKey = "backup.interval_hours";
    public const string KeepCountKey = "backup.keep";

    public const int DefaultIntervalHours = 24;
    public const int DefaultKeepCount = 10;

    private const string ChecksumExtension = ".sha256";

    private readonly BookSession _session;
    private readonly string? _bookName;
    private readonly string? _backupFolderOverride;

    public BackupService(BookSession session, string? bookName = null, string? backupFolderOverride = null)
    {
        _session = session;
        _bookName = bookName;
        _backupFolderOverride = backupFolderOverride;
    }

    /// <summary>
    /// Without an override, backups go to a "backups" subfolder beside the database file. A blank
    /// override counts as no override.
    /// </summary>
    public string BackupFolder =>
        string.IsNullOrWhiteSpace(_backupFolderOverride)
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_session.Database.Options.FilePath))!, "backups")
            : _backupFolderOverride!;

    /// <summary>
    /// Делает снимок базы и (если книга зашифрована) копию сопутствующего
    /// файла ключа в его текущем состоянии.
    /// </summary>
    public string CreateBackup()
    {
        Directory.CreateDirectory(BackupFolder);
        var baseName = Sanitize(string.IsNullOrWhiteSpace(_bookName)
            ? Path.GetFileNameWithoutExtension(_session.Database.Options.FilePath)
            : _bookName!);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var target = Path.Combine(BackupFolder, baseName + "-" + stamp + ".kanvert");
        // A second backup within the same second gets a GUID suffix, so an existing snapshot is
        // not overwritten.
        if (File.Exists(target))
            target = Path.Combine(BackupFolder, $"{baseName}-{stamp}-{Guid.NewGuid():N}.kanvert");

        // The sibling connection uses the same raw key or password as the book. The using block
        // closes it before the file is hashed below.
        using (var destination = _session.Database.OpenSiblingConnection(target))
            _session.Database.Connection.BackupDatabase(destination);

        // Ключ — сопутствующий файл: без него снимок нечитаем.
        if (BookKeys.MetaExists(_session.Database.Options.FilePath))
            File.Copy(BookKeys.MetaPath(_session.Database.Options.FilePath), BookKeys.MetaPath(target), overwrite: true);

        // The checksum is stored as lowercase hex. VerifyChecksum compares it ignoring case.
        File.WriteAllText(target + ChecksumExtension, ComputeSha256(target));
        // The time is recorded only after the snapshot and checksum were written. If either
        // throws, the old time stays and RunIfDue will try again.
        _session.Settings.Set(LastBackupKey, ConversionExtensions.FormatDateTimeUtc(DateTime.UtcNow));
        Prune();
        return target;
    }

    /// <summary>Создаёт снимок, если интервал истёк.</summary>
    public bool RunIfDue()
    {
        var last = LastBackupUtc();
        var interval = TimeSpan.FromHours(ReadInt(IntervalHoursKey, DefaultIntervalHours));
        // With the interval at 24 and a last backup 10 hours ago, 10h < 24h, so it returns false.
        // A non-numeric setting falls back to 24.
        if (last is not null && DateTime.UtcNow - last.Value < interval) return false;
        CreateBackup();
        return true;
    }

    public DateTime? LastBackupUtc()
    {
        var raw = _session.Settings.Get(LastBackupKey);
        return raw is null ? null : ConversionExtensions.ParseDateTime(raw);
    }

    public bool VerifyChecksum(string backupPath)
    {
        var checksumPath = backupPath + ChecksumExtension;
        // If either file is missing, the backup reports as unverified.
        if (!File.Exists(backupPath) || !File.Exists(checksumPath)) return false;
        var expected = File.ReadAllText(checksumPath).Trim();
        return string.Equals(expected, ComputeSha256(backupPath), StringComparison.OrdinalIgnoreCase);
    }

    public List<BackupInfo> ListBackups()
    {
        if (!Directory.Exists(BackupFolder)) return new();
        return Directory.EnumerateFiles(BackupFolder, "*.kanvert")
            .Select(p => new BackupInfo(p, File.GetCreationTime(p), VerifyChecksum(p)))
            .OrderByDescending(b => b.CreatedAtLocal)
            .ToList();
    }

    private void Prune()
    {
        // Zero or a negative setting still keeps one backup. Skip drops the newest 'keep' entries
        // from the descending list.
        var keep = Math.Max(1, ReadInt(KeepCountKey, DefaultKeepCount));
        foreach (var old in ListBackups().Skip(keep))
        {
            File.Delete(old.FilePath);
            var checksum = old.FilePath + ChecksumExtension;
            if (File.Exists(checksum)) File.Delete(checksum);
            if (BookKeys.MetaExists(old.FilePath)) File.Delete(BookKeys.MetaPath(old.FilePath));
        }
    }

    private int ReadInt(string key, int fallback) =>
        int.TryParse(_session.Settings.Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string Sanitize(string value)
    {
        // Each invalid file-name character becomes an underscore, so "a/b" becomes "a_b". An empty
        // result falls back to "book".
        var sanitized = string.Join("_", value.Trim().Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(sanitized) ? "book" : sanitized;
    }
}
