/*
 * Checks BackupService on a real book file: checksum verification, the backups folder beside the
 * book, opening a copy with the book password, and pruning to the keep count. It also checks that
 * a DatabaseExchange sync pack opens only with the book's password and installs as a separate book
 * holding the same data.
 */
using Braretor.Data;

namespace Braretor.Tests;

public class BackupAndSyncTests
{
    [Fact]
    public void BackupsAreVerifiedReadableAndPrunedToTheKeepCount()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var account = Ledger.Account(s, 100);
        // With a keep count of 2, the third backup pushes out the first.
        s.Settings.Set(BackupService.KeepCountKey, "2");
        var backups = new BackupService(s);

        var first = backups.CreateBackup();
        Assert.True(backups.VerifyChecksum(first));
        Assert.Equal(Path.Combine(book.Folder, "backups"), Path.GetDirectoryName(first));
        // The backup opens with the book's own password and holds the same balance.
        using (var snapshot = new BookSession(BookDatabase.Open(new BookOptions(first, "secret"))))
            Assert.Equal(100m, snapshot.Accounts.GetBalance(account.Id));
        Assert.False(backups.RunIfDue());

        // Appending a single byte is enough for the stored checksum to stop matching.
        File.AppendAllText(first, "x");
        Assert.False(backups.VerifyChecksum(first));

        var second = backups.CreateBackup();
        var third = backups.CreateBackup();
        // Backups are listed newest first. The oldest one is removed together with its .sha256 and
        // .meta side files.
        Assert.Equal([third, second], backups.ListBackups().Select(b => b.FilePath));
        Assert.False(File.Exists(first) || File.Exists(first + ".sha256") || File.Exists(first + ".meta"));
    }

    [Fact]
    public void SyncPackCarriesTheBookAndOpensOnlyWithItsPassword()
    {
        using var book = new TestBook();
        var pack = book.PathOf("sync" + DatabaseExchange.FileExtension);
        Guid accountId;
        using (var s = book.CreateSession())
        {
            accountId = Ledger.Account(s, 250).Id;
            DatabaseExchange.Export(s.Database, pack);
        }

        // A wrong password raises InvalidMasterPasswordException instead of returning a package.
        Assert.Throws<InvalidMasterPasswordException>(() => DatabaseExchange.Open(pack, "wrong"));
        var dest = book.PathOf("other/book.kanvert");
        using (var package = DatabaseExchange.Open(pack, "secret"))
            DatabaseExchange.InstallAs(package, dest, overwrite: false);

        using var installed = new BookSession(BookDatabase.Open(new BookOptions(dest, "secret")));
        // The installed book keeps the account id and its balance of 250.
        Assert.Equal(250m, installed.Accounts.GetBalance(accountId));
    }
}
