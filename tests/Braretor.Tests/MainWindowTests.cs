/*
 * Drives MainWindowViewModel as startup builds it, watching Current switch between UnlockViewModel
 * and ShellViewModel. A missing book starts in create mode, a correct password yields the shell,
 * and locking returns to the unlock screen. The other tests cover a recovery key and a sync pack.
 * Backup files in the temporary folder are counted to see which actions write one.
 */
using Braretor.Data;
using Braretor.Desktop.ViewModels;

namespace Braretor.Tests;

/// <summary>Окно программы так, как его собирает запуск: экран входа → оболочка → менеджер книг.</summary>
public class MainWindowTests
{
    /// <summary>
    /// Both the databases.json list and the default book file sit in the test's temporary folder.
    /// </summary>
    private static MainWindowViewModel Window(TestBook book) =>
        new(book.PathOf("databases.json"), book.PathOf("book.kanvert"));

    /// <summary>
    /// Requires the unlock screen to be current and the shell to replace it after the password, so
    /// a wrong password fails inside this helper.
    /// </summary>
    private static ShellViewModel Open(MainWindowViewModel main, string password)
    {
        var unlock = Assert.IsType<UnlockViewModel>(main.Current);
        unlock.Password = password;
        unlock.ProceedCommand.Execute(null);
        return Assert.IsType<ShellViewModel>(main.Current);
    }

    private static int BackupCount(TestBook book) => Directory.GetFiles(book.PathOf("backups"), "*.kanvert").Length;

    [Fact]
    public void CreatedBookOpensTheShellAndAfterLockNeedsItsPasswordAgain()
    {
        using var book = new TestBook();
        var main = Window(book);
        var create = Assert.IsType<UnlockViewModel>(main.Current);
        Assert.True(create.IsCreateMode);
        create.PasswordConfirm = "secret";
        create.PolicyHint = true;
        create.HintText = " кот ";
        var shell = Open(main, "secret");
        // Creating the book writes one backup. The count is still 1 after locking and reopening,
        // so unlocking writes none.
        Assert.Equal(1, BackupCount(book));

        var tools = shell.MenuItems.Single(i => i.Label == "Инструменты");
        tools.Command.Execute(null);
        Assert.True(tools.IsSelected);
        Assert.IsType<SectionHubViewModel>(shell.CurrentSection);
        // Going back returns to the dashboard and clears the menu item's selection. Going forward
        // restores the hub.
        shell.GoBackCommand.Execute(null);
        Assert.IsType<DashboardViewModel>(shell.CurrentSection);
        Assert.False(tools.IsSelected);
        shell.GoForwardCommand.Execute(null);
        Assert.IsType<SectionHubViewModel>(shell.CurrentSection);
        shell.ToggleMenuCommand.Execute(null);

        main.Databases.RequestLock();
        var unlock = Assert.IsType<UnlockViewModel>(main.Current);
        // The hint entered with surrounding spaces is shown trimmed.
        Assert.Equal("Подсказка к паролю: кот", unlock.HintDisplay);
        unlock.Password = "wrong";
        unlock.ProceedCommand.Execute(null);
        Assert.Equal("Неверный мастер-пароль.", unlock.Error);
        // A wrong password keeps the same unlock instance in place and sets an error.
        Assert.Same(unlock, main.Current);
        Assert.False(Open(main, "secret").IsMenuExpanded);
        Assert.Equal(1, BackupCount(book));

        var other = book.PathOf("Дача.kanvert");
        main.Databases.Add("Дача", other);
        main.Databases.RequestSwitch(other);
        var next = Assert.IsType<UnlockViewModel>(main.Current);
        // No file exists yet at the added path, so switching opens the unlock screen in create
        // mode for it.
        Assert.Equal((other, true), (next.SelectedPath, next.IsCreateMode));
    }

    [Fact]
    public void RecoveryKeyTypedLowerCaseWithoutDashesOpensWithANewPassword()
    {
        using var book = new TestBook();
        var created = book.Create(policy: RecoveryPolicy.RecoveryKey);
        // The creating connection is closed so the window can open the file itself.
        created.Database.Dispose();
        var main = Window(book);
        var unlock = Assert.IsType<UnlockViewModel>(main.Current);
        Assert.True(unlock.CanShowForgot);

        unlock.ToggleForgotCommand.Execute(null);
        // The key is entered without dashes and in lower case, and recovery still accepts it.
        unlock.RecoveryKeyInput = created.RecoveryKey!.Replace("-", "").ToLowerInvariant();
        unlock.NewPassword = unlock.NewPasswordConfirm = "new";
        unlock.RecoverAccessCommand.Execute(null);
        Assert.IsType<ShellViewModel>(main.Current);

        main.Databases.RequestLock();
        // Clearing the Microsoft.Data.Sqlite connection pools after locking makes the open below
        // use a new connection to the file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // After recovery the old password no longer opens the book.
        Assert.Throws<InvalidMasterPasswordException>(() => BookDatabase.Open(new BookOptions(book.PathOf("book.kanvert"), "secret")));
    }

    [Fact]
    public void SyncPackReplacesTheOpenBookAndReopensWithItsData()
    {
        using var book = new TestBook();
        book.Create().Database.Dispose();
        var pack = book.PathOf("pack.kanvertpack");
        using (var source = book.CreateSession("source.kanvert"))
        {
            // The source book gets one account, shown later as Счёт 250, before it is exported as
            // a pack.
            Ledger.Account(source, 250);
            DatabaseExchange.Export(source.Database, pack);
        }
        var main = Window(book);
        var shell = Open(main, "secret");
        Assert.Empty(Assert.IsType<DashboardViewModel>(shell.CurrentSection).Accounts);

        shell.ShowSyncCommand.Execute(null);
        var sync = Assert.IsType<SyncViewModel>(shell.CurrentSection);
        sync.SetSourceFile(pack);
        sync.Password = "secret";
        sync.ImportReplaceCurrent = true;
        sync.ImportCommand.Execute(null);

        // No .incoming file remains beside the book, and the replacement has written a second
        // backup.
        Assert.False(File.Exists(book.PathOf("book.kanvert.incoming")));
        Assert.Equal(2, BackupCount(book));
        // Replacing the book locks the window, so it must be unlocked again before the imported
        // account can be seen.
        var reopened = Open(main, "secret");
        Assert.Equal("Счёт 250", Assert.Single(Assert.IsType<DashboardViewModel>(reopened.CurrentSection).Accounts).Name);
    }
}
