using System.Security.Cryptography;
using Braretor.Converters;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>Открытая (или создаваемая) книга.</summary>
public sealed record BookOptions(string FilePath, string? Password, KdfParams? Kdf = null);

/// <summary>
/// Канонический формат книги: один файл .kanvert, шифрование
/// AES-256 средствами SQLCipher, ключ SQLCipher — сырые 32 байта,
/// обёрнутые паролем в конверте книги (BookKeys).
/// Сопутствующий файл <c>{имя}.kanvert.meta</c> хранит параметры KDF и
/// обёртку ключа. Файл без .meta открывается без конверта: по паролю
/// SQLCipher или без шифрования.
/// </summary>
public sealed class BookDatabase : IDisposable
{
    static BookDatabase()
    {
        // Инициализация встроенной нативной библиотеки SQLite (SQLCipher).
        SQLitePCL.Batteries_V2.Init();
    }
    private readonly SqliteConnection _connection;
    private readonly BookOptions _options;
    private readonly byte[]? _dataKey;

    public SqliteConnection Connection => _connection;
    public BookOptions Options => _options;

    private BookDatabase(SqliteConnection connection, BookOptions options, byte[]? dataKey)
    {
        _connection = connection;
        _options = options;
        _dataKey = dataKey;
    }

    /// <summary>Открывает существующую книгу. Пароль обязателен, если книга зашифрована.</summary>
    public static BookDatabase Open(BookOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A .meta file next to the book is what decides the encrypted path. A missing password is
        // unwrapped as an empty string.
        if (BookKeys.MetaExists(options.FilePath))
        {
            // Шифрованная книга подключается только сырым ключом,
            // развёрнутым из конверта паролем (BookKeys).
            var meta = BookKeys.Load(options.FilePath);
            var dataKey = BookKeys.UnlockWithPassword(meta, options.Password ?? "");
            return Attach(options, dataKey);
        }
        var connection = Connect(options.FilePath, options.Password, rawKey: null);
        try
        {
            var database = new BookDatabase(connection, options, dataKey: null);
            // Книга с паролем, но без конверта переводится в конвертную
            // модель.
            if (!string.IsNullOrEmpty(options.Password)) return database.ConvertToEnvelope();
            return database;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Открывает шифрованную книгу по ключу аварийного восстановления: ключ
    /// разворачивается без пароля (BookKeys.UnlockWithRecoveryKey) и сразу
    /// подключает базу — с ним можно сменить пароль. Мусор вместо ключа —
    /// <see cref="InvalidMasterPasswordException"/>.
    /// </summary>
    public static BookDatabase OpenWithRecoveryKey(string filePath, string recoveryKey)
    {
        var meta = BookKeys.Load(filePath);
        var dataKey = BookKeys.UnlockWithRecoveryKey(meta, recoveryKey);
        // Password is null, so OpenSiblingConnection for this instance relies on the raw key
        // alone.
        return Attach(new BookOptions(filePath, Password: null, null), dataKey);
    }

    /// <summary>
    /// Открывает базу по развёрнутому сырому AES-256 ключу SQLCipher.
    /// </summary>
    private static BookDatabase Attach(BookOptions options, byte[] dataKey)
    {
        var connection = Connect(options.FilePath, password: null, dataKey);
        try
        {
            SchemaMigrations.Migrate(connection);
            return new BookDatabase(connection, options, dataKey);
        }
        catch (SqliteException)
        {
            // У зашифрованной базы неправильный ключ проявляется только
            // здесь: SQLCipher отвечает «file is not a database» на первом
            // обращении — это не повреждение, а неверный ключ.
            connection.Dispose();
            throw new InvalidMasterPasswordException();
        }
        catch { connection.Dispose(); throw; }
    }

    private static SqliteConnection Connect(string filePath, string? password, byte[]? rawKey, bool pooling = true)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            ForeignKeys = true,
            Pooling = pooling,
        };
        // A password is applied only when no raw key is given, so the two keying modes never mix.
        if (rawKey is null && !string.IsNullOrEmpty(password)) builder.Password = password;
        var connection = new SqliteConnection(builder.ConnectionString);
        try
        {
            connection.Open();
            if (rawKey is not null)
            {
                // Сырой ключ SQLCipher: ровно 32 байта, задаются в hex-виде
                // x'…' вместо пароля.
                using var key = connection.CreateCommand();
                key.CommandText = "PRAGMA key = \"x'" + Convert.ToHexString(rawKey) + "'\";";
                key.ExecuteScalar();
            }
            using var wal = connection.CreateCommand();
            wal.CommandText = "PRAGMA journal_mode = WAL;";
            wal.ExecuteScalar();
            // Нижний регистр с учётом Unicode: встроенный lower() SQLite
            // понимает только ASCII.
            connection.CreateFunction("lower_u", (string? s) => s?.ToLowerInvariant());
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Переводит книгу без конверта в конвертную модель: создаёт конверт
    /// BookKeys и перешифровывает базу его сырым ключом. PRAGMA rekey
    /// выполняется в режиме journal_mode=DELETE, после него WAL
    /// включается снова.
    /// </summary>
    private BookDatabase ConvertToEnvelope()
    {
        SchemaMigrations.Migrate(Connection);
        var kdf = _options.Kdf ?? KdfParams.Default;
        // Only the data key is used here; with RecoveryPolicy.None no recovery key is produced for
        // a converted book.
        var (meta, dataKey, _) = BookKeys.Create(_options.Password!, RecoveryPolicy.None, null, kdf);

        using (var deleteJournal = Connection.CreateCommand())
        {
            deleteJournal.CommandText = "PRAGMA journal_mode = DELETE;";
            deleteJournal.ExecuteScalar();
        }
        using (var rekey = Connection.CreateCommand())
        {
            rekey.CommandText = "PRAGMA rekey = \"x'" + Convert.ToHexString(dataKey) + "'\";";
            rekey.ExecuteScalar();
        }
        using (var restoreWal = Connection.CreateCommand())
        {
            restoreWal.CommandText = "PRAGMA journal_mode = WAL;";
            restoreWal.ExecuteScalar();
        }
        // The .meta is saved only after rekey succeeds. If rekey throws, no .meta exists, so the
        // next Open still takes the password path for this file.
        BookKeys.Save(_options.FilePath, meta);
        return new BookDatabase(Connection, _options, dataKey);
    }

    /// <summary>
    /// Создаёт новую книгу со всеми SQLite-объектами и обязательными
    /// данными: базовая валюта и стартовый набор категорий. Уже
    /// существующий файл не перезаписывается.
    /// </summary>
    public static BookCreated Create(BookOptions options, string baseCurrencyCode, RecoveryPolicy policy, string? passwordHint = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseCurrencyCode);
        if (File.Exists(options.FilePath)) throw new IOException("Файл уже существует: " + options.FilePath);

        // Новая книга — конверт: случайный ключ 256 бит,
        // обёрнутый паролем и (опционально) ключом восстановления.
        var (meta, dataKey, recoveryKey) = BookKeys.Create(options.Password ?? "", policy, passwordHint, options.Kdf ?? KdfParams.Default);
        // The key file is written before the database file is created and keyed with the unwrapped
        // data key.
        BookKeys.Save(options.FilePath, meta);
        var encrypted = Attach(options, dataKey);
        // The base currency is stored in uppercase, so "eur" is saved as "EUR".
        new SettingsRepository(encrypted.Connection).Set(SettingsRepository.BaseCurrencyKey, baseCurrencyCode.ToUpperInvariant());
        DefaultData.SeedDefaultCategories(encrypted.Connection);
        return new BookCreated(encrypted, recoveryKey);
    }

    /// <summary>Упрощённый вариант без ключа восстановления.</summary>
    public static BookDatabase Create(BookOptions options, string baseCurrencyCode) =>
        Create(options, baseCurrencyCode, RecoveryPolicy.None).Database;

    /// <summary>
    /// Меняет пароль зашифрованной книги: новые слоты пароля (конверт BookKeys)
    /// вокруг того же ключа данных, БД не перешифровывается, ключ
    /// восстановления не меняется. Для базы без ключа — InvalidOperation.
    /// </summary>
    public void ChangePassword(string newPassword)
    {
        if (_dataKey is null) throw new InvalidOperationException("База без шифрования — установка пароля пока не поддерживается.");
        var meta = BookKeys.Load(_options.FilePath);
        // Only the password slots are rewritten around the same data key. Existing backups keep
        // their own copied .meta and still open with the old password.
        BookKeys.Save(_options.FilePath, BookKeys.WithNewPassword(meta, _dataKey, newPassword));
    }

    /// <summary>
    /// Сопутствующий файл ключа книги или null, если его нет.
    /// </summary>
    public static BookKeyMeta? TryLoadMeta(string filePath) => BookKeys.MetaExists(filePath) ? BookKeys.Load(filePath) : null;

    /// <summary>
    /// Соединение без пула с другой книгой того же ключа (бэкап-снимок),
    /// без создания .meta рядом с ней.
    /// </summary>
    public SqliteConnection OpenSiblingConnection(string filePath)
    {
        // This mirrors the live book: a raw key if there is one, otherwise the SQLCipher password
        // or none.
        var password = _dataKey is null ? _options.Password : null;
        // Pooling is off so that disposing the connection really closes the file before it is
        // hashed and copied.
        return Connect(filePath, password, _dataKey, pooling: false);
    }

    public void Dispose()
    {
        _connection.Dispose();
        // The key is zeroed only after the connection closes. Any instance sharing this array
        // loses its key too.
        if (_dataKey is not null) CryptographicOperations.ZeroMemory(_dataKey);
    }
}
