using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Data;
using Braretor.Desktop.Services;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Экран «Базы данных»: список книг со столбцами и сортировкой кликом по шапке
/// (по умолчанию — последние изменённые сверху), плюс создание пустой книги и подключение
/// внешнего файла.
///
/// ЗАЧЕМ сортировка здесь, а не в списке базы: записей много, а книг — единицы (реестр
/// настроек), и порядок их показа никуда не сохраняется.
/// </summary>
public partial class DatabasesViewModel : ViewModelBase
{
    private readonly BookSession _session;
    /// <summary>
    /// Without a manager every book command returns early, while backup settings and password
    /// change still work through the session.
    /// </summary>
    private readonly DatabaseManager? _manager;

    public override string PageTitle => "Базы данных";
    public override string PageSubtitle => "книги, их файлы и расписание копий";
    public override string? PageCrumb => "Инструменты";

    private readonly ObservableCollection<DatabaseRow> _rows = new();

    [ObservableProperty]
    private DatabaseSortColumn _sortColumn = DatabaseSortColumn.Modified;

    /// <summary>
    /// False by default, so with Modified the newest books come first.
    /// </summary>
    [ObservableProperty]
    private bool _sortAscending;

    [ObservableProperty]
    private string? _status;

    public DatabasesViewModel(BookSession session, DatabaseManager? databases = null)
    {
        _session = session;
        _manager = databases;
        Reload();
    }

    // ---- Лист «удалить / переименовать / копия» ----------------------------
    //
    // Лист в каждый момент держит РОВНО ОДИН сценарий, и состояние само говорит, какой он.
    // None — закрыт; Delete — подтверждение удаления; Rename/Duplicate — ввод имени.

    [ObservableProperty]
    private DatabaseAction _pending = DatabaseAction.None;

    [ObservableProperty]
    private DatabaseRow? _pendingRow;

    [ObservableProperty]
    private string _pendingName = "";

    /// <summary>Открыт ли какой-либо промежуток — по нему поднимается overlay-лист в shell.</summary>
    public bool HasPending => Pending != DatabaseAction.None;

    /// <summary>Промежуток — подтверждение удаления.</summary>
    public bool IsDeleting => Pending == DatabaseAction.Delete;

    /// <summary>Промежуток — ввод имени (переименование или копия).</summary>
    public bool IsNaming => Pending is DatabaseAction.Rename or DatabaseAction.Duplicate;

    /// <summary>Заголовок листа — фраза зависит от того, что именно подтверждается.</summary>
    public string PendingTitle => Pending switch
    {
        DatabaseAction.Delete => $"Удалить книгу «{PendingRow?.Name}»? Файл .kanvert будет удалён с диска (бэкапы останутся).",
        DatabaseAction.Rename => $"Новое имя книги «{PendingRow?.Name}»:",
        DatabaseAction.Duplicate => $"Имя копии книги «{PendingRow?.Name}»:",
        _ => "",
    };

    /// <summary>
    /// Подсказка под полем имени. ЗАЧЕМ разные: переименование меняет только имя в списке, а
    /// копия открывается тем же мастер-паролем, что и исходная книга.
    /// </summary>
    public string PendingHint => Pending switch
    {
        DatabaseAction.Rename => "Файл на диске не переименовывается — книга остаётся тем же файлом.",
        DatabaseAction.Duplicate => "Копия открывается тем же мастер-паролем: ключи копируются вместе с ней.",
        _ => "",
    };

    /// <summary>Подпись основной кнопки листа.</summary>
    public string PendingConfirmLabel => Pending switch
    {
        DatabaseAction.Delete => "Да, удалить",
        DatabaseAction.Rename => "Переименовать",
        _ => "Создать копию",
    };

    /// <summary>Обновляет тексты листа при смене действия или книги.</summary>
    private void RaisePendingPresentation()
    {
        // The texts depend on both Pending and PendingRow, so both change handlers raise them.
        OnPropertyChanged(nameof(PendingTitle));
        OnPropertyChanged(nameof(PendingHint));
        OnPropertyChanged(nameof(PendingConfirmLabel));
    }

    partial void OnPendingChanged(DatabaseAction value)
    {
        OnPropertyChanged(nameof(HasPending));
        OnPropertyChanged(nameof(IsDeleting));
        OnPropertyChanged(nameof(IsNaming));
        RaisePendingPresentation();
    }

    partial void OnPendingRowChanged(DatabaseRow? value) => RaisePendingPresentation();

    public ObservableCollection<DatabaseRow> Rows => _rows;

    public bool HasDatabaseManager => _manager is not null;

    /// <summary>Стрелка возле заголовка столбца — куда и как отсортирован список.</summary>
    public string NameSortMark => SortMark(DatabaseSortColumn.Name);
    public string PathSortMark => SortMark(DatabaseSortColumn.Path);
    public string CreatedSortMark => SortMark(DatabaseSortColumn.Created);
    public string ModifiedSortMark => SortMark(DatabaseSortColumn.Modified);

    /// <summary>
    /// Only the sorted column gets an arrow; the other columns show nothing.
    /// </summary>
    private string SortMark(DatabaseSortColumn column) =>
        SortColumn == column ? (SortAscending ? " ▲" : " ▼") : "";

    /// <summary>
    /// Клик по заголовку: по другому столбцу — по возрастанию; по уже выбранному — переключает
    /// направление.
    /// </summary>
    [RelayCommand]
    private void SortBy(DatabaseSortColumn column)
    {
        if (SortColumn == column)
        {
            SortAscending = !SortAscending;
        }
        else
        {
            SortColumn = column;
            SortAscending = true;
        }

        Resort();
    }

    partial void OnSortColumnChanged(DatabaseSortColumn value) => RaiseMarks();

    partial void OnSortAscendingChanged(bool value) => RaiseMarks();

    private void RaiseMarks()
    {
        OnPropertyChanged(nameof(NameSortMark));
        OnPropertyChanged(nameof(PathSortMark));
        OnPropertyChanged(nameof(CreatedSortMark));
        OnPropertyChanged(nameof(ModifiedSortMark));
    }

    /// <summary>Пересобирает таблицу в выбранном порядке.</summary>
    private void Resort()
    {
        // OrderedRows reads _rows lazily, so it has to be copied into a list before Clear.
        // Clearing first would leave nothing to sort, and enumerating while adding would throw.
        var ordered = OrderedRows(_rows).ToList();

        _rows.Clear();
        foreach (var row in ordered)
        {
            _rows.Add(row);
        }
    }

    /// <summary>
    /// A missing date counts as DateTime.MinValue, so books whose file is gone come first when
    /// ascending and last when descending.
    /// </summary>
    private IEnumerable<DatabaseRow> OrderedRows(IEnumerable<DatabaseRow> rows) =>
        SortColumn switch
        {
            DatabaseSortColumn.Name => SortAscending
                ? rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                : rows.OrderByDescending(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
            DatabaseSortColumn.Path => SortAscending
                ? rows.OrderBy(r => r.Path, StringComparer.CurrentCultureIgnoreCase)
                : rows.OrderByDescending(r => r.Path, StringComparer.CurrentCultureIgnoreCase),
            DatabaseSortColumn.Created => SortAscending
                ? rows.OrderBy(r => r.CreatedUtc ?? DateTime.MinValue)
                : rows.OrderByDescending(r => r.CreatedUtc ?? DateTime.MinValue),
            _ => SortAscending
                ? rows.OrderBy(r => r.ModifiedUtc ?? DateTime.MinValue)
                : rows.OrderByDescending(r => r.ModifiedUtc ?? DateTime.MinValue),
        };

    [RelayCommand]
    private void OpenDatabase(DatabaseRow row)
    {
        if (_manager is null || _manager.IsActive(row.Path))
        {
            return; // уже открыта — нечего переоткрывать
        }

        _manager.RequestSwitch(row.Path);
    }

    [RelayCommand]
    private void RequestRename(DatabaseRow row) => OpenSheet(DatabaseAction.Rename, row, row.Name);

    [RelayCommand]
    private void RequestDuplicate(DatabaseRow row) => OpenSheet(DatabaseAction.Duplicate, row, $"{row.Name} (копия)");

    [RelayCommand]
    private void RequestDelete(DatabaseRow row)
    {
        Status = null;

        if (_manager is null)
        {
            return;
        }

        // The open book cannot be deleted; this is checked before the sheet opens.
        if (_manager.IsActive(row.Path))
        {
            Status = "Нельзя удалить активную книгу — сначала откройте другую.";
            return;
        }

        OpenSheet(DatabaseAction.Delete, row);
    }

    /// <summary>Открывает лист для действия над книгой.</summary>
    private void OpenSheet(DatabaseAction action, DatabaseRow row, string name = "")
    {
        Status = null;

        if (_manager is null)
        {
            return;
        }

        PendingRow = row;
        PendingName = name;
        // Pending is set last. OnPendingChanged rebuilds the sheet texts, and by then PendingRow
        // and PendingName already hold the new book, so the title never shows the previous row.
        Pending = action;
    }

    /// <summary>Закрывает лист без действия (скрим или «Отмена»).</summary>
    [RelayCommand]
    private void CancelPending()
    {
        Pending = DatabaseAction.None;
        PendingRow = null;
        PendingName = "";
    }

    /// <summary>«Готово» на листе — выполняет действие, которого ждал лист.</summary>
    [RelayCommand]
    private void ConfirmPending()
    {
        // Without a row there is nothing to confirm, so the command does nothing.
        if (_manager is null || PendingRow is not { } row)
        {
            return;
        }

        switch (Pending)
        {
            case DatabaseAction.Delete:
                ConfirmDelete(row);
                break;
            case DatabaseAction.Rename:
                ConfirmRename(row);
                break;
            case DatabaseAction.Duplicate:
                ConfirmDuplicate(row);
                break;
        }
    }

    private void ConfirmDelete(DatabaseRow row)
    {
        try
        {
            if (File.Exists(row.Path))
            {
                File.Delete(row.Path);
            }

            if (BookKeys.MetaExists(row.Path))
            {
                File.Delete(BookKeys.MetaPath(row.Path));
            }

            // The entry leaves the list only after both files are deleted. If a delete throws, the
            // book stays listed.
            _manager!.Remove(row.Path);
            Status = "Книга удалена. Бэкапы (если были) сохранены.";
        }
        catch (Exception ex)
        {
            Status = $"Не удалось удалить: {ex.Message}";
        }
        finally
        {
            // Unlike rename and copy, delete closes the sheet and reloads even on failure, so the
            // list shows what actually remains on disk.
            CancelPending();
            Reload();
        }
    }

    private void ConfirmRename(DatabaseRow row)
    {
        var name = PendingName.Trim();
        if (name.Length == 0)
        {
            Status = "Укажите имя книги.";
            // PendingName is trimmed only for the check and use; the field keeps what was typed.
            return; // лист остаётся открытым — пользователь исправит имя
        }

        _manager!.Rename(row.Path, name);
        Status = $"Книга «{row.Name}» теперь называется «{name}».";
        CancelPending();
        Reload();
    }

    private void ConfirmDuplicate(DatabaseRow row)
    {
        var name = PendingName.Trim();
        if (name.Length == 0)
        {
            Status = "Укажите имя копии.";
            return; // лист остаётся открытым — пользователь исправит имя
        }

        // The copy goes next to the original. DefaultDataFolder is used only when the path has no
        // directory part.
        var folder = Path.GetDirectoryName(row.Path) ?? _manager!.DefaultDataFolder;
        var target = Path.Combine(folder, $"{SafeFileName(name)}.kanvert");

        try
        {
            // The active book is copied from the open session, any other book from its file.
            if (row.IsActive)
            {
                // Активная книга копируется через открытую сессию.
                DatabaseExchange.Duplicate(_session.Database, target);
            }
            else
            {
                DatabaseExchange.DuplicateFile(row.Path, target);
            }

            // The copy is registered only after the file exists. A failed copy adds nothing, and
            // the sheet stays open with the error.
            _manager!.Add(name, target);

            Status = $"Создана копия «{name}». Она открывается тем же мастер-паролем.";
            CancelPending();
            Reload();
        }
        catch (Exception ex)
        {
            Status = $"Не удалось скопировать: {ex.Message}";
        }
    }

    [RelayCommand]
    private void LeaveBook()
    {
        _manager?.RequestLock();
    }

    // --- Новая книга --------------------------------------------------------

    [ObservableProperty]
    private string _newDbName = "";

    [ObservableProperty]
    private string _newDbFolder = "";

    /// <summary>
    /// Папка, куда указывает пользователь при создании книги. Задаётся кнопкой «Обзор…» в
    /// представлении; пустая строка — стандартная папка.
    /// </summary>
    public void SetNewDbFolder(string folder) => NewDbFolder = folder;

    [RelayCommand]
    private void CreateDatabase()
    {
        Status = null;

        if (_manager is null)
        {
            return;
        }

        var name = NewDbName.Trim();
        if (name.Length == 0)
        {
            Status = "Укажите имя книги.";
            return;
        }

        var folder = string.IsNullOrWhiteSpace(NewDbFolder) ? _manager.DefaultDataFolder : NewDbFolder.Trim();
        var path = Path.Combine(folder, $"{SafeFileName(name)}.kanvert");

        // An existing file is never reused as a new book; connecting it goes through
        // ConnectExisting.
        if (File.Exists(path))
        {
            Status = $"Файл уже существует: {path}";
            return;
        }

        // The book is registered before the switch, so the target path is already in the list when
        // the switch is handled.
        _manager.Add(name, path);
        _manager.RequestSwitch(path);
    }

    /// <summary>Подключает существующий файл книги к списку и переключается на него.</summary>
    public void ConnectExisting(string path)
    {
        Status = null;

        if (_manager is null)
        {
            return;
        }

        if (!File.Exists(path))
        {
            Status = "Файл не найден.";
            return;
        }

        // A connected file is listed under its file name without extension, e.g. "home.kanvert"
        // gives "home".
        _manager.Add(Path.GetFileNameWithoutExtension(path), path);
        _manager.RequestSwitch(path);
    }

    // --- Бэкапы -------------------------------------------------------------

    [ObservableProperty]
    private string _backupFolderText = "";

    [ObservableProperty]
    private string _backupIntervalHours = "";

    [ObservableProperty]
    private string _backupKeep = "";

    /// <summary>Выбрать папку под бэкапы. Следующий бэкап уже пойдёт туда.</summary>
    public void SetBackupFolder(string? folder)
    {
        // ResetBackupFolder passes null through the same call. The folder text is refreshed either
        // way.
        _manager?.SetBackupFolder(folder);
        RefreshBackupFolder();
    }

    [RelayCommand]
    private void ResetBackupFolder()
    {
        _manager?.SetBackupFolder(null);
        RefreshBackupFolder();
    }

    [RelayCommand]
    private void CreateBackupNow()
    {
        Status = null;

        try
        {
            var path = CreateService().CreateBackup();
            Status = $"Бэкап создан: {Path.GetFileName(path)}";
            Reload();
        }
        catch (Exception ex)
        {
            Status = $"Не удалось создать бэкап: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SaveBackupSettings()
    {
        Status = null;

        // Accepts whole numbers above zero in invariant culture: " 12 " gives 12, while "0", "-3",
        // "1,5" and values beyond int range are rejected.
        if (!TryPositive(BackupIntervalHours, out var hours))
        {
            Status = "Интервал бэкапа: целое число часов, больше нуля.";
            return;
        }

        if (!TryPositive(BackupKeep, out var keep))
        {
            Status = "Число хранимых копий: целое, больше нуля.";
            return;
        }

        // Values are written in invariant culture so they read back the same whatever the UI
        // locale.
        _session.Settings.Set(BackupService.IntervalHoursKey, hours.ToString(CultureInfo.InvariantCulture));
        _session.Settings.Set(BackupService.KeepCountKey, keep.ToString(CultureInfo.InvariantCulture));
        Status = "Сохранено.";
    }

    // --- Смена пароля -------------------------------------------------------

    [ObservableProperty]
    private string _currentPassword = "";

    [ObservableProperty]
    private string _newPassword = "";

    [ObservableProperty]
    private string _newPasswordConfirm = "";

    [ObservableProperty]
    private string? _passwordStatus;

    [ObservableProperty]
    private bool _isChangingPassword;

    /// <summary>Имя открытой книги — чтобы было видно, у которой меняется пароль.</summary>
    public string ActiveBookName =>
        _manager?.ActiveName ?? Path.GetFileNameWithoutExtension(_session.Database.Options.FilePath);

    /// <summary>Заголовок ячейки с именем активной базы.</summary>
    public string ChangePasswordTitle => $"Смена мастер-пароля текущей базы данных ({ActiveBookName})";

    /// <summary>
    /// Кнопка «Сменить»: проверяет текущий пароль и задаёт новый.
    /// Проверка пароля дорогая, поэтому вынесена за UI-поток.
    /// </summary>
    [RelayCommand]
    private async Task ChangePassword()
    {
        PasswordStatus = null;

        // Whitespace-only is rejected, but the new password is not trimmed. The confirmation must
        // match it exactly, spaces included.
        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            PasswordStatus = "Задайте новый пароль.";
            return;
        }

        if (NewPassword != NewPasswordConfirm)
        {
            PasswordStatus = "Новые пароли не совпадают.";
            return;
        }

        var current = _session.Database.Options.FilePath;
        var meta = BookDatabase.TryLoadMeta(current);
        // No key metadata means there is nothing to verify the current password against, so the
        // change is refused.
        if (meta is null)
        {
            PasswordStatus = "База без файла ключей — смена пароля недоступна.";
            return;
        }

        IsChangingPassword = true;
        try
        {
            // The password is copied before Task.Run, so the background check sees the value at
            // click time, not a later edit of the bound field.
            var oldPassword = CurrentPassword;
            // The unlock only checks the old password, and its result is dropped. A wrong password
            // surfaces as InvalidMasterPasswordException, and ChangePassword runs back on the
            // calling thread after the await.
            await Task.Run(() => BookKeys.UnlockWithPassword(meta, oldPassword));

            _session.Database.ChangePassword(NewPassword);

            // Fields are cleared only on success. After an error the user can correct the input
            // without retyping everything.
            CurrentPassword = "";
            NewPassword = "";
            NewPasswordConfirm = "";
            PasswordStatus = "Мастер-пароль изменён. Recovery-ключ (если был) продолжает действовать.";
        }
        catch (InvalidMasterPasswordException)
        {
            PasswordStatus = "Неверный текущий пароль.";
        }
        catch (Exception ex)
        {
            PasswordStatus = $"Не удалось сменить пароль: {ex.Message}";
        }
        finally
        {
            // The busy flag drops on every path, including a wrong password and other exceptions.
            IsChangingPassword = false;
        }
    }

    // --- Список и состояние формы --------------------------------------------

    /// <summary>Заново заполняет список и состояние формы. Вызывается при открытии страницы.</summary>
    public void Reload()
    {
        _rows.Clear();

        if (_manager is not null)
        {
            // Rows are sorted with the current column and direction, so a reload keeps whatever
            // order the user picked.
            foreach (var entry in OrderedRows(_manager.Databases.Select(RowOf)))
            {
                _rows.Add(entry);
            }

            // Папка по умолчанию показывается в форме создания ещё до первого ввода — пользователь
            // сразу видит, куда ляжет файл, и просто меняет имя.
            if (string.IsNullOrWhiteSpace(NewDbFolder))
            {
                // The folder is filled only when empty, so a reload does not overwrite a folder
                // the user already chose.
                NewDbFolder = _manager.DefaultDataFolder;
            }

            RefreshBackupFolder();
            // The active book may have been renamed since the title was last read.
            OnPropertyChanged(nameof(ChangePasswordTitle));
        }

        // Настройки расписания хранятся в базе — показываем то, что действует сейчас.
        BackupIntervalHours =
            _session.Settings.Get(BackupService.IntervalHoursKey) ?? BackupService.DefaultIntervalHours.ToString(CultureInfo.InvariantCulture);
        // The defaults of 24 hours and 10 copies are only shown when the setting is missing.
        // Nothing is stored until SaveBackupSettings.
        BackupKeep = _session.Settings.Get(BackupService.KeepCountKey) ?? BackupService.DefaultKeepCount.ToString(CultureInfo.InvariantCulture);
    }

    private DatabaseRow RowOf(DatabaseEntry entry)
    {
        DateTime? created = null;
        DateTime? modified = null;

        try
        {
            // Missing or unreadable files leave both dates null, and the row shows dashes.
            if (File.Exists(entry.Path))
            {
                created = File.GetCreationTimeUtc(entry.Path);
                modified = File.GetLastWriteTimeUtc(entry.Path);
            }
        }
        catch (IOException)
        {
            // Файл недоступен — строка остаётся с прочерками.
        }
        catch (UnauthorizedAccessException)
        {
        }

        return new DatabaseRow(entry.Name, entry.Path, _manager?.IsActive(entry.Path) ?? false, created, modified);
    }

    private void RefreshBackupFolder() => BackupFolderText = CreateService().BackupFolder;

    /// <summary>
    /// A new service is built per call so it always uses the current active name and folder
    /// override.
    /// </summary>
    private BackupService CreateService() =>
        new(_session, _manager?.ActiveName, _manager?.BackupFolderOverride);

    /// <summary>Имя книги → имя файла: убирает запрещённые символы, но не добавляет расширение.</summary>
    private static string SafeFileName(string name)
    {
        // Each invalid file-name character becomes an underscore, e.g. "Дом/Дача" gives "Дом_Дача"
        // and "a//b" gives "a__b". The set of invalid characters depends on the platform.
        var cleaned = string.Join("_", name.Trim().Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(cleaned) ? "book" : cleaned;
    }

    private static bool TryPositive(string text, out int value) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0;
}

/// <summary>Поле, по которому отсортирован список книг.</summary>
public enum DatabaseSortColumn
{
    Name,
    Path,
    Created,
    Modified
}

/// <summary>Что подтверждает лист — один лист на три операции над книгой.</summary>
public enum DatabaseAction
{
    None,
    Delete,
    Rename,
    Duplicate
}
