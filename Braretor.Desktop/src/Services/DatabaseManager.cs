/*
 * Keeps the list of registered database files and which one is active, writing every change
 * through AppConfigStore to the config path given at construction. Entries are matched by full
 * path compared case-insensitively, so relative or differently-cased spellings of one file count
 * as one entry. Entries are never changed in place; each change swaps in a copy made with a
 * with-expression. Switching, locking and restore-replacement are only raised as events for the
 * host, and the manager itself never opens or closes a database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Braretor.Desktop.Services;

/// <summary>
/// Мульти‑база данных: перечень, активная, переименование.
/// Переключение/блокировка делегированы хосту (<see cref="SwitchRequested"/>,
/// <see cref="LockRequested"/>).
/// </summary>
public sealed class DatabaseManager
{
    private readonly string _configPath;
    private readonly string _defaultBookPath;   // полный путь к книге по умолчанию
    private readonly string _defaultName;       // имя первой записи
    private AppState _state;

    // Хост подключается к событиям:
    public event Action<string>? SwitchRequested;        // path — переключить активную книгу
    public event Action? LockRequested;                  // заблокировать/закрыть сессию
    public event Action<string>? ReplaceActiveRequested; // stagingDbPath — заменить активную книгу (восстановление)

    public DatabaseManager(string configPath, string defaultBookPath, string defaultName = "Основная")
    {
        _configPath = configPath;
        _defaultBookPath = defaultBookPath;
        _defaultName = defaultName;
        // A missing or corrupt config yields an empty state, which EnsureDefaults then fills in
        // and writes back.
        _state = AppConfigStore.Load(configPath);
        EnsureDefaults();
    }

    /// <summary>Папка по умолчанию — рядом с книгой по умолчанию.</summary>
    public string DefaultDataFolder => Path.GetDirectoryName(_defaultBookPath)!;

    /// <summary>Все зарегистрированные базы.</summary>
    public IReadOnlyList<DatabaseEntry> Databases => _state.Databases;

    /// <summary>Все базы: сначала последние открытые, затем по имени.</summary>
    public IReadOnlyList<DatabaseEntry> RecentDatabases =>
        [.. _state.Databases.OrderByDescending(d => d.LastOpenedUtc ?? DateTime.MinValue)
                            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>Путь к активной базе.</summary>
    public string ActivePath => _state.ActivePath!;

    /// <summary>
    /// Falls back to the file name without extension when the active path is not registered.
    /// </summary>
    public string ActiveName => FindByPath(ActivePath)?.Name ?? Path.GetFileNameWithoutExtension(ActivePath);

    /// <summary>Папка резервных копий, заданная пользователем; null — использовать стандартную.</summary>
    public string? BackupFolderOverride
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_state.BackupFolder))
                return _state.BackupFolder;
            return null;
        }
    }

    public bool IsActive(string path) => Same(path, ActivePath);

    public DatabaseEntry? FindByPath(string path) =>
        _state.Databases.FirstOrDefault(d => Same(d.Path, path));

    /// <summary>Зарегистрировать базу (если путь уже есть — вернуть существующую).</summary>
    public DatabaseEntry Add(string name, string path)
    {
        var full = Path.GetFullPath(path);
        var existing = FindByPath(full);
        if (existing is not null) return existing;
        // The new entry has no last-opened time, so RecentDatabases sorts it after the entries
        // that have been opened.
        var entry = new DatabaseEntry(name.Trim(), full, null);
        _state.Databases.Add(entry);
        Save();
        return entry;
    }

    public void Rename(string path, string newName)
    {
        var trimmed = newName?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return;
        var idx = _state.Databases.FindIndex(d => Same(d.Path, path));
        if (idx < 0) return;
        // Replaces the entry at the same index instead of mutating it, keeping list order.
        _state.Databases[idx] = _state.Databases[idx] with { Name = trimmed };
        Save();
    }

    public void Remove(string path)
    {
        // RemoveAll drops every entry matching the path, and Save runs even when none matched.
        _state.Databases.RemoveAll(d => Same(d.Path, path));
        Save();
    }

    public void SetActive(string path)
    {
        // Unlike MarkOpened, this neither registers the path nor updates its last-opened time.
        _state.ActivePath = Path.GetFullPath(path);
        Save();
    }

    public void MarkOpened(string path)
    {
        var full = Path.GetFullPath(path);
        var idx = _state.Databases.FindIndex(d => Same(d.Path, full));
        // An unregistered path is added with its file name as the display name, e.g.
        // C:\data\shop.db becomes shop.
        if (idx < 0)
            _state.Databases.Add(new DatabaseEntry(Path.GetFileNameWithoutExtension(full), full, DateTime.UtcNow));
        else
            _state.Databases[idx] = _state.Databases[idx] with { LastOpenedUtc = DateTime.UtcNow };
        _state.ActivePath = full;
        Save();
    }

    public void SetBackupFolder(string? folder)
    {
        // Blank input is stored as null, so BackupFolderOverride reports no override.
        _state.BackupFolder = string.IsNullOrWhiteSpace(folder) ? null : folder;
        Save();
    }

    // ---- запросы к хосту ------------------------------------------------------------------

    public void RequestSwitch(string path) => SwitchRequested?.Invoke(path);
    public void RequestLock() => LockRequested?.Invoke();
    public void RequestReplaceActive(string stagingDbPath) => ReplaceActiveRequested?.Invoke(stagingDbPath);

    // ---- private --------------------------------------------------------------------------

    private void EnsureDefaults()
    {
        // An empty list gets the default book, so Databases[0] below exists.
        if (_state.Databases.Count == 0)
            _state.Databases.Add(new DatabaseEntry(_defaultName, Path.GetFullPath(_defaultBookPath), null));

        // With no saved active path, the first entry becomes active.
        _state.ActivePath ??= _state.Databases[0].Path;

        // A saved active path missing from the list, e.g. after Remove, is registered again so
        // that ActiveName and FindByPath resolve it.
        if (FindByPath(_state.ActivePath) is null)
        {
            _state.Databases.Add(new DatabaseEntry(
                Path.GetFileNameWithoutExtension(_state.ActivePath), Path.GetFullPath(_state.ActivePath), null));
        }

        // Writes out any defaults added above, creating the config file on first run.
        Save();
    }

    private void Save() => AppConfigStore.Save(_state, _configPath);

    /// <summary>
    /// Both paths are resolved in full on each call, so relative paths depend on the current
    /// directory.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
