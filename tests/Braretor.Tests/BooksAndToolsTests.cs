/*
 * Drives DatabasesViewModel, BackupViewModel and SyncViewModel against a DatabaseManager whose
 * registry and active book sit in the test folder. What the shell is asked to do is seen through
 * the manager's SwitchRequested, LockRequested and ReplaceActiveRequested events. Rename,
 * duplicate and delete are request–confirm pairs: a Request command sets up the action,
 * PendingName may be edited, and ConfirmPending carries it out. Results are checked by reopening
 * the written files with the password.
 */
using Braretor.Data;
using Braretor.Desktop.Services;
using Braretor.Desktop.ViewModels;

namespace Braretor.Tests;

/// <summary>Разделы «Базы данных», «Бэкап», «Синхронизация» так, как их строит оболочка.</summary>
public class BooksAndToolsTests
{
    /// <summary>
    /// The registry is databases.json, and book.kanvert in the same folder is the active book.
    /// </summary>
    private static DatabaseManager Manager(TestBook book) =>
        new(book.PathOf("databases.json"), book.PathOf("book.kanvert"));

    private static BookSession Reopen(string path, string password = "secret") =>
        new(BookDatabase.Open(new BookOptions(path, password)));

    [Fact]
    public void BooksAreCreatedSwitchedRenamedDuplicatedDeletedAndLeft()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var manager = Manager(book);
        var requests = new List<string>();
        // Switch requests record the target path and lock requests record a "lock" marker, so a
        // single list keeps the order of everything the shell was asked to do.
        manager.SwitchRequested += requests.Add;
        manager.LockRequested += () => requests.Add("lock");
        var vm = new DatabasesViewModel(s, manager);

        vm.NewDbName = "Дача";
        vm.CreateDatabaseCommand.Execute(null);
        vm.Reload();
        var dacha = vm.Rows.Single(r => r.Name == "Дача");
        vm.OpenDatabaseCommand.Execute(dacha);
        vm.OpenDatabaseCommand.Execute(vm.Rows.Single(r => r.IsActive));
        Assert.Equal([book.PathOf("Дача.kanvert"), book.PathOf("Дача.kanvert")], requests);

        vm.RequestRenameCommand.Execute(dacha);
        // Spaces around the name are trimmed when the rename is confirmed, and confirming ends the
        // pending request.
        vm.PendingName = " Загород ";
        vm.ConfirmPendingCommand.Execute(null);
        Assert.False(vm.HasPending);
        Assert.Equal("Загород", manager.FindByPath(dacha.Path)!.Name);

        vm.RequestDuplicateCommand.Execute(vm.Rows.Single(r => r.IsActive));
        // The suggested name for a duplicate is the active book's name with " (копия)" added, and
        // the new file is named after it.
        Assert.Equal("Основная (копия)", vm.PendingName);
        vm.ConfirmPendingCommand.Execute(null);
        var copy = book.PathOf("Основная (копия).kanvert");
        // Opening the copy with the original password shows that it is a working book.
        using (Reopen(copy)) { }
        Assert.Equal("Основная (копия)", manager.FindByPath(copy)!.Name);

        vm.RequestDeleteCommand.Execute(vm.Rows.Single(r => r.IsActive));
        Assert.False(vm.HasPending);
        // Deleting the active book is refused: only a status message is set and no request is left
        // pending.
        Assert.Equal("Нельзя удалить активную книгу — сначала откройте другую.", vm.Status);
        vm.RequestDeleteCommand.Execute(vm.Rows.Single(r => r.Path == copy));
        Assert.True(vm.IsDeleting);
        // Pooled connections are cleared so none from the earlier Reopen stays attached to the
        // copy's file before it is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        vm.ConfirmPendingCommand.Execute(null);
        // Deleting removes the book file and its meta file together, and the list keeps the two
        // remaining books.
        Assert.False(File.Exists(copy) || File.Exists(BookKeys.MetaPath(copy)));
        Assert.Equal(["Загород", "Основная"], vm.Rows.Select(r => r.Name).Order());

        vm.LeaveBookCommand.Execute(null);
        // Leaving the book asks the shell to lock rather than to switch.
        Assert.Equal("lock", requests[^1]);
    }

    [Fact]
    public void BookListSortsByClickedColumnAndTogglesDirection()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var manager = Manager(book);
        // The book is registered without a file ever being created for it.
        manager.Add("Альфа", book.PathOf("a.kanvert"));
        var vm = new DatabasesViewModel(s, manager);
        // По умолчанию — последние изменённые сверху; книга без файла — в конце.
        Assert.Equal(["Основная", "Альфа"], vm.Rows.Select(r => r.Name));

        // The first click on a column sorts ascending and marks it ▲. A second click on the same
        // column reverses the order and marks it ▼. The column that is no longer sorted shows an
        // empty mark.
        vm.SortByCommand.Execute(DatabaseSortColumn.Name);
        Assert.Equal(["Альфа", "Основная"], vm.Rows.Select(r => r.Name));
        Assert.Equal(" ▲", vm.NameSortMark);
        vm.SortByCommand.Execute(DatabaseSortColumn.Name);
        Assert.Equal(["Основная", "Альфа"], vm.Rows.Select(r => r.Name));
        Assert.Equal(("", " ▼"), (vm.ModifiedSortMark, vm.NameSortMark));
    }

    [Fact]
    public async Task ChangePasswordNeedsTheCurrentOne()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var vm = new DatabasesViewModel(s, Manager(book));

        vm.CurrentPassword = "wrong";
        vm.NewPassword = vm.NewPasswordConfirm = "new";
        await vm.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Неверный текущий пароль.", vm.PasswordStatus);

        vm.NewPasswordConfirm = "other";
        // CurrentPassword is still "wrong" here, yet the mismatch message is reported, so the
        // confirmation is checked before the current password.
        await vm.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Новые пароли не совпадают.", vm.PasswordStatus);

        vm.CurrentPassword = "secret";
        vm.NewPasswordConfirm = "new";
        await vm.ChangePasswordCommand.ExecuteAsync(null);
        // On success the new password field is cleared, and the book on disk then opens only with
        // "new".
        Assert.Equal("", vm.NewPassword);
        using (Reopen(book.PathOf("book.kanvert"), "new")) { }
        Assert.Throws<InvalidMasterPasswordException>(() => Reopen(book.PathOf("book.kanvert")));
    }

    [Fact]
    public void BackupsGoToTheChosenFolderWithSettingsAndChecksums()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var manager = Manager(book);
        var databases = new DatabasesViewModel(s, manager);
        var backup = new BackupViewModel(s, manager);

        databases.BackupIntervalHours = "0";
        databases.SaveBackupSettingsCommand.Execute(null);
        // Zero hours is refused with a status message.
        Assert.Equal("Интервал бэкапа: целое число часов, больше нуля.", databases.Status);
        databases.BackupIntervalHours = " 12 ";
        databases.BackupKeep = "3";
        databases.SaveBackupSettingsCommand.Execute(null);
        // Saved values are trimmed, so " 12 " is stored as "12".
        Assert.Equal(("12", "3"), (s.Settings.Get(BackupService.IntervalHoursKey), s.Settings.Get(BackupService.KeepCountKey)));

        var folder = book.PathOf("copies");
        databases.SetBackupFolder(folder);
        Assert.Equal(folder, databases.BackupFolderText);
        // BackupViewModel was built earlier from the same session and manager, yet it writes into
        // the folder chosen after that.
        backup.CreateNowCommand.Execute(null);
        var row = Assert.Single(backup.Backups);
        // The new backup's checksum is verified when it is listed.
        Assert.Equal("✓ контрольная сумма верна", row.StatusText);
        Assert.True(File.Exists(Path.Combine(folder, row.FileName)));
        Assert.Equal(1, backup.BackupState().backupCount);
    }

    [Fact]
    public void SyncPackIsImportedAsNewBookOrInPlaceOfTheCurrentOne()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var accountId = Ledger.Account(s, 250).Id;
        var manager = Manager(book);
        var requests = new List<string>();
        manager.SwitchRequested += requests.Add;
        manager.ReplaceActiveRequested += requests.Add;
        var vm = new SyncViewModel(s, manager);

        // The suggested name is the active book's name with the pack extension, as the status line
        // below shows.
        var pack = book.PathOf("out/" + vm.SuggestedExportFileName);
        Directory.CreateDirectory(book.PathOf("out"));
        vm.ExportTo(pack);
        Assert.Equal("База выгружена: Основная.kanvertpack", vm.ExportStatus);

        vm.SetSourceFile(pack);
        vm.Password = "wrong";
        vm.NewDbName = "Ноутбук";
        // A wrong password only sets ImportStatus and raises no switch request, as the single
        // entry in requests below shows.
        vm.ImportCommand.Execute(null);
        Assert.Equal("Неверный пароль файла (или файл повреждён).", vm.ImportStatus);

        vm.Password = "secret";
        // By default the pack is installed as a new book named after NewDbName. It is registered
        // in the manager, and the shell is asked to switch to it.
        vm.ImportCommand.Execute(null);
        var imported = book.PathOf("Ноутбук.kanvert");
        Assert.Equal([imported], requests);
        Assert.Equal("Ноутбук", manager.FindByPath(imported)!.Name);
        using (var opened = Reopen(imported))
            Assert.Equal(250m, opened.Accounts.GetBalance(accountId));

        // Choosing to replace the current book turns ImportIntoNewDb off. The pack is installed
        // next to the active book with an .incoming suffix, meta file included, and handed over
        // through ReplaceActiveRequested. Afterwards one backup of the current book exists.
        vm.ImportReplaceCurrent = true;
        Assert.False(vm.ImportIntoNewDb);
        vm.ImportCommand.Execute(null);
        Assert.Equal(manager.ActivePath + ".incoming", requests[^1]);
        Assert.True(File.Exists(requests[^1]) && File.Exists(BookKeys.MetaPath(requests[^1])));
        Assert.Single(new BackupService(s).ListBackups());
    }
}
