using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Data;
using Braretor.Desktop.Services;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Экспорт / импорт базы файлом для синхронизации между компьютерами
/// (<see cref="Braretor.Data.DatabaseExchange"/>).
/// </summary>
/// <remarks>
/// Экспорт — всегда активная книга. Импорт сначала открывает файл ПАРОЛЕМ ФАЙЛА. Дальше по выбору:
/// в новую книгу рядом (текущая не тронется), или ЗАМЕНА активной — перед ней снимок в резервные копии,
/// саму подмену выполняет менеджер баз по запросу.
/// </remarks>
public partial class SyncViewModel : ViewModelBase
{
    private readonly BookSession session;

    // null — менеджера баз нет, импорт тогда ничего не делает
    private readonly DatabaseManager? databaseManager;

    // выбранный файл для импорта
    private string? sourcePath;

    // итог экспорта — отдельная строка под кнопкой
    [ObservableProperty] private string? exportStatus;
    /// <summary>
    /// The two import modes are kept exclusive by the change handlers at the bottom, but switching
    /// one off does not switch the other on. If both are false, Import takes the new-book branch,
    /// because only ImportReplaceCurrent is checked.
    /// </summary>
    [ObservableProperty] private bool importIntoNewDb = true;
    [ObservableProperty] private bool importReplaceCurrent;
    [ObservableProperty] private string sourceFileText = "Файл не выбран";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string newDbName = "";      // как назвать новую базу
    [ObservableProperty] private string newDbFolder = "";    // куда её положить
    [ObservableProperty] private string? importStatus;       // итог последнего импорта (или ошибка)

    public override string PageTitle { get => "Синхронизация"; }
    public override string PageSubtitle { get => "обмен книгой между компьютерами"; }
    public override string PageCrumb { get => "Инструменты"; }

    public SyncViewModel(BookSession session, DatabaseManager? databases = null)
    {
        this.session = session;
        databaseManager = databases;
        // With no database manager the folder stays empty. Refresh fills it in again once a
        // manager is present and the field is still blank.
        NewDbFolder = databases?.DefaultDataFolder ?? "";
    }

    /// <summary>Есть ли менеджер баз: без него импорт ничего не делает.</summary>
    public bool HasDatabaseManager { get => databaseManager != null; }

    /// <summary>Предложенное имя файла экспорта — имя базы книги + .kanvertpack</summary>
    public string SuggestedExportFileName =>
        (databaseManager?.ActiveName ?? "konvertiki") + DatabaseExchange.FileExtension;

    /// <summary>Выгружает активную базу в выбранный файл. MessageBox-варианта нет: при ошибке — в строку.</summary>
    public void ExportTo(string destPath)
    {
        ExportStatus = null;
        try
        {
            DatabaseExchange.Export(session.Database, destPath);
            ExportStatus = "База выгружена: " + Path.GetFileName(destPath);
        }
        catch (Exception ex)
        {
            ExportStatus = "Не удалось выгрузить базу: " + ex.Message;
        }
    }

    public void SetSourceFile(string path)
    {
        sourcePath = path;
        SourceFileText = Path.GetFileName(path);
        // Picking another file clears the previous import result so it is not read as this file's
        // outcome.
        ImportStatus = null;
    }

    public void SetNewDbFolder(string folder)
    {
        NewDbFolder = folder;
    }

    [RelayCommand]
    private void Import()
    {
        ImportStatus = null;
        // Returns without any status text, so the status line stays empty.
        if (databaseManager == null)
        {
            return;
        }

        if (sourcePath == null)
        {
            ImportStatus = "Выберите файл для импорта.";
            return;
        }

        // Only an empty password is stopped here. A whitespace-only password goes on to Open.
        if (string.IsNullOrEmpty(Password))
        {
            ImportStatus = "Введите пароль файла.";
            return;
        }

        try
        {
            // сначала открываем файл паролем файла
            using DatabaseExchange.ImportedPackage package =
                DatabaseExchange.Open(sourcePath, Password);
            // The package is already opened at this point, so a wrong password fails before any
            // backup or name check. The using disposes it on every exit, including the early
            // returns below.
            if (ImportReplaceCurrent)
            {
                // перед подменой активной базы — снимок в резервные копии
                // The snapshot comes before anything is written for the swap. If the backup
                // throws, nothing is installed and the generic catch reports it.
                new BackupService(session, databaseManager.ActiveName, databaseManager.BackupFolderOverride).CreateBackup();

                // The import goes to a side file next to the live one, e.g. "home.kanvert" becomes
                // "home.kanvert.incoming". overwrite replaces a side file left from an
                // earlier attempt, and the manager does the actual swap.
                var dest = databaseManager.ActivePath + ".incoming";
                DatabaseExchange.InstallAs(package, dest, overwrite: true);
                databaseManager.RequestReplaceActive(dest);
            }
            else
            {
                string name = NewDbName.Trim();
                if (name.Length == 0)
                {
                    ImportStatus = "Укажите имя новой базы.";
                    return;
                }

                // A blank folder falls back to the default folder. The name is sanitized only for
                // the file, e.g. "Home/2" becomes "Home_2.kanvert".
                string file = Path.Combine(string.IsNullOrWhiteSpace(NewDbFolder) ? databaseManager.DefaultDataFolder : NewDbFolder.Trim(),
                    Sanitize(name) + ".kanvert");
                if (File.Exists(file))
                {
                    ImportStatus = "Файл уже существует: " + file; // не затираем чужую книгу
                    return;
                }

                DatabaseExchange.InstallAs(package, file, overwrite: false);
                // The book is registered under the trimmed name as typed, not the sanitized file
                // name.
                databaseManager.Add(name, file);
                databaseManager.RequestSwitch(file); // переключаемся на новую книгу
            }
        }
        catch (InvalidMasterPasswordException)
        {
            ImportStatus = "Неверный пароль файла (или файл повреждён).";
        }
        catch (Exception ex)
        {
            ImportStatus = "Не удалось импортировать: " + ex.Message;
        }
    }

    // чистим прошлые строки итогов
    public void Refresh()
    {
        ExportStatus = null;
        ImportStatus = null;
        // The folder is refilled only when blank, so a folder the user picked survives a refresh.
        if (string.IsNullOrWhiteSpace(NewDbFolder) && databaseManager != null)
        {
            NewDbFolder = databaseManager.DefaultDataFolder;
        }
    }

    private static string Sanitize(string name)
    {
        // Each invalid file-name character is replaced by one underscore, e.g. "a/b" becomes
        // "a_b".
        var cleaned = string.Join("_", name.Trim().Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(cleaned) ? "book" : cleaned;
    }

    partial void OnImportIntoNewDbChanged(bool value)
    {
        if (value)
        {
            ImportReplaceCurrent = false;
        }
    }

    partial void OnImportReplaceCurrentChanged(bool value)
    {
        if (value)
        {
            ImportIntoNewDb = false;
        }
    }
}
