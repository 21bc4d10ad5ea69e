/*
 * A test fixture that gives each test its own temporary folder, creates books there with a cheap
 * key-derivation setting and deletes the folder on disposal.
 */
using Braretor.Data;

namespace Braretor.Tests;

/// <summary>Временная папка с книгой; лёгкий KDF, чтобы тесты не ждали Argon2.</summary>
public sealed class TestBook : IDisposable
{
    public static readonly KdfParams FastKdf = new(1024, 1, 1);

    public string Folder { get; } = Directory.CreateTempSubdirectory("braretor-test-").FullName;

    public string PathOf(string name) => System.IO.Path.Combine(Folder, name);

    public BookCreated Create(string name = "book.kanvert", string password = "secret",
        RecoveryPolicy policy = RecoveryPolicy.None, string currency = "RUB", string? hint = null) =>
        BookDatabase.Create(new BookOptions(PathOf(name), password, FastKdf), currency, policy, hint);

    /// <summary>
    /// Opens a session over a freshly created book; the name and currency pass through to Create.
    /// </summary>
    public BookSession CreateSession(string name = "book.kanvert", string currency = "RUB") =>
        new(Create(name, currency: currency).Database);

    public void Dispose()
    {
        // Pooled SQLite connections are cleared first so that the book files can be deleted; an
        // IOException during deletion is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
