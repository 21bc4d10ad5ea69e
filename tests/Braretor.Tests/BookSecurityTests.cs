/*
 * Tests of book creation and password handling. A new book stores its base currency in upper case,
 * seeds expense and income categories and writes a .meta file beside itself, while a plain SQLite
 * connection cannot read its tables. Opening, the recovery key and password changes are each
 * checked by trying both the old and the new secret. A wrong secret always raises
 * InvalidMasterPasswordException.
 */
using Braretor.Core.Model;
using Braretor.Data;
using Microsoft.Data.Sqlite;

namespace Braretor.Tests;

public class BookSecurityTests
{
    [Fact]
    public void CreatedBookIsEncryptedWithSeededCategoriesAndUpperCaseCurrency()
    {
        using var book = new TestBook();
        using (var session = new BookSession(book.Create(currency: "eur").Database))
        {
            // The code was passed as "eur" and is stored as "EUR".
            Assert.Equal("EUR", session.BaseCurrencyCode);
            Assert.NotEmpty(session.Categories.GetAll(CategoryKind.Expense));
            Assert.NotEmpty(session.Categories.GetAll(CategoryKind.Income));
        }
        Assert.True(File.Exists(book.PathOf("book.kanvert.meta")));

        // Clearing the pools and setting Pooling=False make the probe use a new connection, with
        // nothing carried over from the session above.
        SqliteConnection.ClearAllPools();
        using var plain = new SqliteConnection("Data Source=" + book.PathOf("book.kanvert") + ";Pooling=False");
        plain.Open();
        using var probe = plain.CreateCommand();
        probe.CommandText = "SELECT COUNT(*) FROM categories;";
        // Opened without a password, the connection cannot query the categories table, so the
        // query throws SqliteException.
        Assert.Throws<SqliteException>(() => probe.ExecuteScalar());
    }

    [Fact]
    public void OpenNeedsTheRightPassword()
    {
        using var book = new TestBook();
        // Only the file on disk is needed, so the database returned by Create is disposed at once.
        book.Create(password: "right").Database.Dispose();
        var path = book.PathOf("book.kanvert");

        using (var opened = BookDatabase.Open(new BookOptions(path, "right")))
            Assert.Equal("RUB", new BookSession(opened).BaseCurrencyCode);
        Assert.Throws<InvalidMasterPasswordException>(() => BookDatabase.Open(new BookOptions(path, "wrong")));
    }

    [Fact]
    public void RecoveryKeyOpensTheBookAndSetsANewPassword()
    {
        using var book = new TestBook();
        var created = book.Create(password: "old", policy: RecoveryPolicy.RecoveryKey);
        created.Database.Dispose();
        var key = created.RecoveryKey!;
        // The recovery key consists of eight groups separated by dashes.
        Assert.Equal(8, key.Split('-').Length);
        var path = book.PathOf("book.kanvert");

        // The key is accepted with its dashes removed and in lower case. ChangePassword on the
        // recovered database then sets a new password.
        using (var recovered = BookDatabase.OpenWithRecoveryKey(path, key.Replace("-", "").ToLowerInvariant()))
            recovered.ChangePassword("new");

        Assert.Throws<InvalidMasterPasswordException>(() => BookDatabase.Open(new BookOptions(path, "old")));
        using var reopened = BookDatabase.Open(new BookOptions(path, "new"));
        // A wrong recovery key is refused with the same exception as a wrong password.
        Assert.Throws<InvalidMasterPasswordException>(() => BookDatabase.OpenWithRecoveryKey(path, "0000-0000"));
    }

    [Fact]
    public void ChangePasswordReplacesTheOldOne()
    {
        using var book = new TestBook();
        var path = book.PathOf("book.kanvert");
        using (var db = book.Create(password: "first", policy: RecoveryPolicy.PasswordHint, hint: "кот").Database)
            db.ChangePassword("second");

        // The hint given at creation survives the password change and can be read through
        // TryLoadMeta without any password.
        Assert.Equal("кот", BookDatabase.TryLoadMeta(path)!.PasswordHint);
        Assert.Throws<InvalidMasterPasswordException>(() => BookDatabase.Open(new BookOptions(path, "first")));
        using var reopened = BookDatabase.Open(new BookOptions(path, "second"));
    }
}
