using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>
/// Перенос «своей базы» как единого тома: кроссплатформенный
/// Export/Import, не зависящий от файловой ассоциации и смонтированного диска.
/// Экспорт — ZIP-контейнер с двумя частями: (1) база зашифрована своим мастер-паролем
/// (book.kanvert) и (2) её ключи шифрования, запечатанные тем же паролем (book.kanvert.meta).
/// Пароль у импортёра уже есть, так что ключи открываются им же — отдельный пароль
/// контейнера не нужен.
/// </summary>
public static class DatabaseExchange
{
    public const string FileExtension = ".kanvertpack";

    private const string DbEntry = "book.kanvert";
    private const string MetaEntry = "book.kanvert.meta";

    /// <summary>
    /// Экспорт: консистентный снимок БД плюс её шифр-мета-файл, упакованные в ZIP.
    /// Существующий файл назначения заменяется.
    /// </summary>
    public static void Export(BookDatabase source, string destPath)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(destPath);
        if (!BookKeys.MetaExists(source.Options.FilePath))
            throw new InvalidOperationException("Экспорт доступен только для зашифрованной базы (с мастер-паролем).");

        // Files are assembled in a fresh temp folder because CreateFromDirectory zips the whole
        // folder, so only the two entries may be there.
        string staging = Directory.CreateTempSubdirectory("kanvert-export-").FullName;
        try
        {
            string stagedDb = Path.Combine(staging, DbEntry);

            // 1) Консистентный снимок зашифрованной БД — bit-for-bit копия, ключ тот же.
            using (SqliteConnection destination = source.OpenSiblingConnection(stagedDb))
                source.Connection.BackupDatabase(destination);
            // The meta is named after stagedDb, so its entry name equals MetaEntry, which Open
            // looks for.
            File.Copy(BookKeys.MetaPath(source.Options.FilePath), BookKeys.MetaPath(stagedDb));

            // 2) Сироты от застарелых снимков — ZipFile подхватит их, если оставить
            DeleteSidecars(stagedDb);

            string fullDest = Path.GetFullPath(destPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullDest)!);
            // CreateFromDirectory throws if the target exists, hence the explicit delete to
            // replace it.
            if (File.Exists(fullDest)) File.Delete(fullDest);
            ZipFile.CreateFromDirectory(staging, fullDest);
        }
        finally
        {
            Cleanup(staging);
        }
    }

    /// <summary>
    /// Импорт: распаковывает контейнер во временный каталог и проверяет, что пароль
    /// открывает пакет. Файл остаётся во временном месте до <see cref="InstallAs"/> —
    /// сеанс можно продолжать на старой базе и не трогать пакет вовсе. Неверный пароль
    /// или чужой файл — исключение, временный каталог за собой почищен.
    /// </summary>
    public static ImportedPackage Open(string containerPath, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(containerPath);

        string tempDir = Directory.CreateTempSubdirectory("kanvert-import-").FullName;
        try
        {
            // Throws if the container is not a ZIP; the catch below removes the temp folder in
            // every failure path.
            ZipFile.ExtractToDirectory(containerPath, tempDir);

            string dbPath = Path.Combine(tempDir, DbEntry);
            string metaPath = Path.Combine(tempDir, MetaEntry);
            if (!File.Exists(dbPath) || !File.Exists(metaPath))
                throw new InvalidDataException("Файл не является корректным экспортом базы «Конвертики».");

            // Проба мастер-пароля: пакет открывается и сразу закрывается.
            try
            {
                using var probe = BookDatabase.Open(new BookOptions(dbPath, password));
            }
            finally
            {
                // Runs even when the probe fails, so cleanup in the catch can delete the files.
                SqliteConnection.ClearAllPools(); // иначе Windows держит файл открытым до сборщика
            }
            DeleteSidecars(dbPath); // WAL/SHM берутся при открытии — устаревшие снимки не тащим

            // Ownership of tempDir passes to the package; its Dispose removes the extracted files.
            return new ImportedPackage(dbPath, metaPath, tempDir);
        }
        catch
        {
            Cleanup(tempDir);
            throw;
        }
    }

    /// <summary>
    /// Копирует открытую базу в новый файл через Backup-API вместе с её мета-файлом ключей.
    /// </summary>
    public static void Duplicate(BookDatabase source, string destDbPath)
    {
        ArgumentNullException.ThrowIfNull(source);
        string dest = PrepareRecipient(destDbPath);

        using (SqliteConnection destination = source.OpenSiblingConnection(dest))
            source.Connection.BackupDatabase(destination);
        File.Copy(BookKeys.MetaPath(source.Options.FilePath), BookKeys.MetaPath(dest), overwrite: true);
        DeleteSidecars(dest); // WAL/SHM снимка не наследуется копией: приёмник открывается со своим журналом
    }

    public static void DuplicateFile(string sourceDbPath, string destDbPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDbPath);
        string dest = PrepareRecipient(destDbPath);

        File.Copy(sourceDbPath, dest, overwrite: true);
        File.Copy(BookKeys.MetaPath(sourceDbPath), BookKeys.MetaPath(dest), overwrite: true);
        // The raw file copy alone may miss committed pages still in the WAL, so the journal files
        // travel with it.
        foreach (string sidecar in new[] { "-wal", "-shm" }) // журнал источника, если она с ним открыта
            if (File.Exists(sourceDbPath + sidecar))
                File.Copy(sourceDbPath + sidecar, dest + sidecar, overwrite: true);
    }

    /// <summary>Путь назначения для копирования: файла нет (молчаливое затирание своей БД недопустимо), каталог создан.</summary>
    private static string PrepareRecipient(string destDbPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destDbPath);
        string dest = Path.GetFullPath(destDbPath);
        if (File.Exists(dest)) throw new IOException("Файл уже существует: " + dest);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        return dest;
    }

    /// <summary>
    /// Копирует распакованную базу и её мета-файл ключей в место назначения.
    /// </summary>
    public static void InstallAs(ImportedPackage package, string destDbPath, bool overwrite)
    {
        ArgumentNullException.ThrowIfNull(package);
        string dest = Path.GetFullPath(destDbPath);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        File.Copy(package.DbPath, dest, overwrite);
        File.Copy(package.MetaPath, BookKeys.MetaPath(dest), overwrite);
        DeleteSidecars(dest);
    }

    /// <summary>
    /// Missing sidecars are ignored, and a locked one is left in place without failing the caller.
    /// </summary>
    public static void DeleteSidecars(string dbPath)
    {
        foreach (string suffix in new[] { "-wal", "-shm" })
        {
            string sidecar = dbPath + suffix;
            if (File.Exists(sidecar))
            {
                try { File.Delete(sidecar); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Never throws, so it is fit for finally blocks and Dispose.
    /// </summary>
    private static void Cleanup(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch
        {
            // временный каталог в системном tmp — пусть его убирает ОС
        }
    }

    /// <summary>
    /// Распакованный пакет экспорта до установки. <see cref="Dispose"/> удаляет
    /// временный каталог — вызывать только когда пакет больше не нужен.
    /// </summary>
    public sealed class ImportedPackage : IDisposable
    {
        private string? tempDir;

        public ImportedPackage(string dbPath, string metaPath, string tempDir)
        {
            this.tempDir = tempDir;
            DbPath = dbPath;
            MetaPath = metaPath;
        }

        public string DbPath { get; }

        public string MetaPath { get; }

        public void Dispose()
        {
            // Cleanup ignores a missing folder, so repeated Dispose is harmless.
            Cleanup(tempDir!);
        }
    }
}
