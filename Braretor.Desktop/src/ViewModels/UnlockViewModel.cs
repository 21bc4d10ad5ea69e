/*
 * Drives the unlock screen for an encrypted book file. It picks a file path, decides between
 * creating and opening by whether that file exists, reads the recovery status and password hint of
 * an existing file, and passes an open BookSession to subscribers of Opened. Built with a
 * DatabaseManager, it lists the recent books and preselects the active one; built from a path
 * alone, it has no list and cannot add books. Changing the selection calls EnterPath, which resets
 * per-file state. Proceed runs Create or Open and turns exceptions into Error text, while
 * RecoverAccess opens with a recovery key and sets a new password at once.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Braretor.Core;
using Braretor.Data;
using Braretor.Desktop.Services;

namespace Braretor.Desktop.ViewModels;

/// <summary>Экран входа в зашифрованную базу: открытие существующей или создание новой.</summary>
public partial class UnlockViewModel : ViewModelBase
{
    /// <summary>
    /// Null when built from a path alone; then adding books is disabled and every MarkOpened call
    /// is skipped through the null-conditional.
    /// </summary>
    private readonly DatabaseManager? _databases;

    /// <summary>
    /// Uses MainWindowViewModel.DefaultBookPath with no database manager and no telemetry service.
    /// </summary>
    public UnlockViewModel() : this(MainWindowViewModel.DefaultBookPath) { }
    private readonly TelemetryService? _telemetry;
    private string _bookPath;

    // Остаётся открытой до подтверждения recovery-ключа (показ one-time-ключа).
    private BookSession? _pendingSession;

    /// <summary>Срабатывает при открытии/создании базы.</summary>
    public event Action<BookSession>? Opened;

    [ObservableProperty] private bool _isAddingDatabase;
    private readonly ObservableCollection<DatabaseEntry> _databaseEntries = new();
    [ObservableProperty] private DatabaseEntry? _selectedDatabase;
    /// <summary>
    /// A plain field, not an observable property, so EnterPath raises IsCreateMode and the
    /// properties derived from it by hand.
    /// </summary>
    private bool _isCreateMode;

    public UnlockViewModel(string bookPath)
    {
        _bookPath = bookPath;
        // Sets create mode, recovery status and hint before any binding reads them.
        EnterPath(bookPath);
    }
    [ObservableProperty] private string _newDatabaseName = "";

    public UnlockViewModel(DatabaseManager databases, TelemetryService? telemetry = null)
    {
        ArgumentNullException.ThrowIfNull(databases);
        _databases = databases;
        _telemetry = telemetry;
        foreach (var entry in databases.RecentDatabases)
            Databases.Add(entry);
        // Prefers the entry whose path IsActive reports, otherwise the first entry; with an empty
        // list start is null and the next line falls back to ActivePath.
        var start = Databases.FirstOrDefault(e => databases.IsActive(e.Path)) ?? Databases.FirstOrDefault();
        _bookPath = start?.Path ?? databases.ActivePath;
        // Sets the backing field rather than SelectedDatabase, so OnSelectedDatabaseChanged does
        // not run; EnterPath is then called once, explicitly.
        _selectedDatabase = start;
        EnterPath(_bookPath);
    }
    [ObservableProperty] private CurrencyInfo _selectedCurrency = CurrencyInfo.Get("RUB");
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _passwordConfirm = "";
    [ObservableProperty] private bool _policyNone = true;
    [ObservableProperty] private string _hintText = "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _policyRecovery;
    [ObservableProperty] private bool _policyHint;
    [ObservableProperty] private bool _isShowingRecoveryKey;
    [ObservableProperty] private string? _recoveryKeyText;
    private bool _hasRecoverySlot;
    private string? _passwordHint;
    [ObservableProperty] private bool _isForgotVisible;
    [ObservableProperty] private string _recoveryKeyInput = "";
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _newPasswordConfirm = "";

    /// <summary>Список баз (путей .kanvert) из настроек пользователя.</summary>
    public ObservableCollection<DatabaseEntry> Databases => _databaseEntries;

    /// <summary>Показывать выбор базы: только когда файлов несколько.</summary>
    public bool HasDatabaseChoice => Databases.Count > 1;

    /// <summary>Есть панель Book bar: выбор базы и/или «создать новую».</summary>
    public bool HasBookBar => HasDatabaseChoice || CanAddDatabase;

    /// <summary>Добавлять книги можно, только когда есть менеджер баз.</summary>
    public bool CanAddDatabase => _databases != null;

    [RelayCommand]
    private void StartAddDatabase()
    {
        Error = null;
        NewDatabaseName = "";
        IsAddingDatabase = true;
    }

    [RelayCommand]
    private void CancelAddDatabase() => IsAddingDatabase = false;

    [RelayCommand]
    private void AddDatabase()
    {
        Error = null;
        if (_databases == null) return;

        var name = NewDatabaseName.Trim();
        if (name.Length == 0) { Error = "Укажите имя книги."; return; }

        // The file goes into DefaultDataFolder as the sanitized name plus ".kanvert".
        var path = Path.Combine(_databases.DefaultDataFolder, SafeFileName(name) + ".kanvert");
        // Two separate refusals: a file already on disk, or an entry the manager already holds for
        // that path.
        if (File.Exists(path)) { Error = "Файл уже существует: " + path; return; }
        if (_databases.FindByPath(path) != null) { Error = "Книга с таким именем уже заведена."; return; }

        var entry = _databases.Add(name, path);
        // New books go to the top. HasDatabaseChoice and HasBookBar are computed from Count, so
        // their changes are raised by hand.
        Databases.Insert(0, entry);
        OnPropertyChanged(nameof(HasDatabaseChoice));
        OnPropertyChanged(nameof(HasBookBar));

        IsAddingDatabase = false;
        // Selecting the entry runs OnSelectedDatabaseChanged and so EnterPath. The file does not
        // exist yet, so the screen switches to create mode for the new book.
        SelectedDatabase = entry;
    }

    private static string SafeFileName(string name)
    {
        // Each character that is invalid in a file name acts as a separator and is replaced by
        // "_", so "a/b" becomes "a_b" and "a//b" becomes "a__b".
        var cleaned = string.Join("_", name.Trim().Split(Path.GetInvalidFileNameChars()));
        // Falls back to "book" when the cleaned text is empty or whitespace.
        return string.IsNullOrWhiteSpace(cleaned) ? "book" : cleaned;
    }

    /// <summary>
    /// False when no telemetry service was passed in.
    /// </summary>
    public bool IsTelemetryPending => _telemetry?.IsPending == true;

    [RelayCommand]
    private void AllowTelemetry()
    {
        _telemetry?.Allow();
        // IsTelemetryPending is read from the service, so the view is told to re-read it after the
        // choice.
        OnPropertyChanged(nameof(IsTelemetryPending));
    }

    [RelayCommand]
    private void DeclineTelemetry()
    {
        _telemetry?.Decline();
        OnPropertyChanged(nameof(IsTelemetryPending));
    }

    public string SelectedPath => _bookPath;

    private void EnterPath(string path)
    {
        _bookPath = path;
        // Create mode is chosen only by whether a file is absent at the path.
        IsCreateMode = !File.Exists(path);
        // Метаданные читаем только для существующих файлов: показываем
        // статус восстановления и подсказку именно этого файла.
        HasRecoverySlot = false;
        PasswordHint = null;
        if (!IsCreateMode)
        {
            // If TryLoadMeta returns null, the recovery flag and the hint stay at the reset values
            // set above.
            var meta = BookDatabase.TryLoadMeta(path);
            if (meta != null)
            {
                HasRecoverySlot = meta.RecoverySlot != null;
                PasswordHint = meta.PasswordHint;
            }
        }
        // The backing fields were set directly, so every property that depends on them is
        // announced here.
        OnPropertyChanged(nameof(IsCreateMode));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(SelectedPath));
        OnPropertyChanged(nameof(HasRecoverySlot));
        OnPropertyChanged(nameof(PasswordHint));
        OnPropertyChanged(nameof(CanShowForgot));
        OnPropertyChanged(nameof(HasHint));
        OnPropertyChanged(nameof(HintDisplay));
    }

    public bool IsCreateMode
    {
        get => _isCreateMode;
        private set => _isCreateMode = value;
    }

    /// <summary>
    /// Also depends on HasDatabaseChoice, so the open-mode wording changes once more than one book
    /// is listed.
    /// </summary>
    public string Subtitle => IsCreateMode
        ? "Создание новой базы: выберите учётную валюту и задайте мастер-пароль."
        : HasDatabaseChoice
            ? "Выберите базу и введите мастер-пароль."
            : "Введите мастер-пароль, чтобы открыть базу.";

    public string ActionLabel => IsCreateMode ? "Создать базу" : "Открыть";

    /// <summary>Выбираем учётную валюту — она заблокирует конвертер в её коде.</summary>
    public IReadOnlyCollection<CurrencyInfo> Currencies => CurrencyInfo.All;

    [RelayCommand]
    private void ConfirmRecoverySaved()
    {
        // The pending session is cleared before Opened is raised, so running the command again
        // does nothing.
        var session = _pendingSession;
        if (session == null) return;
        _pendingSession = null;
        _databases?.MarkOpened(_bookPath);
        Opened?.Invoke(session);
    }

    public bool HasRecoverySlot
    {
        get => _hasRecoverySlot;
        private set => _hasRecoverySlot = value;
    }

    // null = подсказки нет (не задана при создании или старая база).
    public string? PasswordHint
    {
        get => _passwordHint;
        private set => _passwordHint = value;
    }

    /// <summary>Действие «Не помню пароль» видно, когда есть из чего выбирать.</summary>
    public bool CanShowForgot => !IsCreateMode && (HasRecoverySlot || PasswordHint != null);

    public bool HasHint => PasswordHint != null;

    public string HintDisplay => PasswordHint != null ? "Подсказка к паролю: " + PasswordHint : "";

    [RelayCommand]
    private void ToggleForgot()
    {
        IsForgotVisible = !IsForgotVisible;
    }

    /// <summary>
    /// Обходной вход по recovery-ключу и немедленная установка нового
    /// мастер-пароля.
    /// </summary>
    [RelayCommand]
    private void RecoverAccess()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(RecoveryKeyInput))
        {
            Error = "Введите recovery-ключ.";
            return;
        }
        if (string.IsNullOrWhiteSpace(NewPassword))
        {
            Error = "Задайте новый мастер-пароль.";
            return;
        }
        if (NewPassword != NewPasswordConfirm)
        {
            Error = "Новые пароли не совпадают.";
            return;
        }
        try
        {
            // A wrong key surfaces as InvalidMasterPasswordException and is reported by the first
            // catch below.
            var session = BookDatabase.OpenWithRecoveryKey(_bookPath, RecoveryKeyInput);
            // The password is replaced before MarkOpened and Opened. If ChangePassword throws, the
            // book is closed, neither marked opened nor handed over.
            try { session.ChangePassword(NewPassword); }
            catch { session.Dispose(); throw; }
            _databases?.MarkOpened(_bookPath);
            // The recovered database is wrapped in a new BookSession only after the new password
            // is in place.
            Opened?.Invoke(new BookSession(session));
        }
        catch (InvalidMasterPasswordException)
        {
            Error = "Recovery-ключ не подошёл. Проверьте символы (без учёта регистра и дефисов).";
        }
        catch (Exception exc)
        {
            Error = exc.Message;
        }
    }

    [RelayCommand]
    private void Proceed()
    {
        Error = null;
        try
        {
            // Create and Open report their own validation messages through Error; exceptions from
            // either are mapped below.
            if (IsCreateMode) Create();
            else Open();
        }
        catch (InvalidMasterPasswordException)
        {
            Error = "Неверный мастер-пароль.";
        }
        catch (SqliteException)
        {
            // A SQLite failure while opening is reported as a wrong password or a damaged file.
            Error = "Не удалось открыть базу: неверный пароль или повреждённый файл.";
        }
        catch (Exception exc)
        {
            Error = exc.Message;
        }
    }

    private void Create()
    {
        if (string.IsNullOrWhiteSpace(Password))
        {
            Error = "Задайте мастер-пароль: без него база не шифруется.";
            return;
        }
        if (Password != PasswordConfirm)
        {
            Error = "Пароли не совпадают.";
            return;
        }

        // If both flags are set, the recovery key wins over the hint.
        var policy = PolicyRecovery
            ? RecoveryPolicy.RecoveryKey
            : PolicyHint
                ? RecoveryPolicy.PasswordHint
                : RecoveryPolicy.None;
        // The hint policy needs non-blank hint text; the other policies do not check it.
        if (policy == RecoveryPolicy.PasswordHint && string.IsNullOrWhiteSpace(HintText))
        {
            Error = "Введите текст подсказки (или выберите другой вариант восстановления).";
            return;
        }

        var directory = Path.GetDirectoryName(_bookPath);
        // Makes sure the target folder exists before the database file is created.
        Directory.CreateDirectory(directory!);

        // The trimmed hint text is passed whatever policy was chosen.
        var created = BookDatabase.Create(
            new BookOptions(_bookPath, Password),
            SelectedCurrency.Code,
            policy,
            HintText.Trim());

        var session = new BookSession(created.Database);
        // A returned recovery key is shown once. Opened is held back until ConfirmRecoverySaved,
        // which also calls MarkOpened.
        if (created.RecoveryKey != null)
        {
            // Сессию держим до подтверждения, что ключ записан.
            _pendingSession = session;
            RecoveryKeyText = created.RecoveryKey;
            IsShowingRecoveryKey = true;
            return;
        }

        _databases?.MarkOpened(_bookPath);
        Opened?.Invoke(session);
    }

    /// <summary>Ошибки открытия пробрасываются в Proceed.</summary>
    private void Open()
    {
        // A wrong password or an unreadable file throws here, and Proceed turns the exception into
        // Error text.
        var db = BookDatabase.Open(new BookOptions(_bookPath, Password));
        _databases?.MarkOpened(_bookPath);
        Opened?.Invoke(new BookSession(db));
    }

    partial void OnSelectedDatabaseChanged(DatabaseEntry? value)
    {
        // With no selection the current path and field values are kept.
        if (value == null) return;
        EnterPath(value.Path);
        // Typed passwords and the recovery panel are cleared so they do not carry over to another
        // book.
        Password = "";
        PasswordConfirm = "";
        Error = null;
        IsForgotVisible = false;
    }
}
