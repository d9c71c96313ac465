/*
 * Checks that BackupObjectsList keeps a backup's row and content together through save, load by ID
 * or by name, listing and delete, against the in-memory StorageServer. The server and the list are
 * set up once for the whole class, so every test shares one store. Each test uses fresh GUIDs, and
 * the listing tests only look for their own rows and never count all of them.
 */
using System;
using System.IO;
using System.Linq;
using BackupObjects;
using StorageStandIn;
using Xunit;

public class BackupObjectsListTests
{
    private readonly BackupObjectsList _backups = new BackupObjectsList();

    /// <summary>
    /// Runs once, before the first test, so the server is already listening when Initialize makes
    /// its first storage requests, and the tests do not repeat that set-up.
    /// </summary>
    static BackupObjectsListTests()
    {
        StorageServer.Start();
        BackupObjectsList.Initialize();
    }

    private static BackupObject NewBackup(string name)
    {
        return new BackupObject
        {
            ID = Guid.NewGuid(), Name = name, Description = "described", Visibility = VisibilityBackup.AccesibleByName,
            UploadBy = "admin", UploadDate = new DateTime(2026, 12, 13, 10, 30, 0, DateTimeKind.Utc),
            OriginalFileName = name + ".gpx", Contents = new byte[] { 1, 2, 3 },
        };
    }

    private byte[] Content(Guid id)
    {
        // The cast assumes that GetBackupStream hands back a MemoryStream; any other stream type
        // would throw InvalidCastException here.
        return ((MemoryStream)_backups.GetBackupStream(id)).ToArray();
    }

    [Fact]
    public void SavedBackupLoadsByIdWithEveryFieldAndItsContent()
    {
        var saved = NewBackup("by id");
        _backups.Save(saved);

        var loaded = _backups.Load(saved.ID);

        Assert.Equal(new object[] { saved.ID, saved.Name, saved.Description, saved.Visibility, saved.UploadBy, saved.UploadDate, saved.OriginalFileName },
                     new object[] { loaded.ID, loaded.Name, loaded.Description, loaded.Visibility, loaded.UploadBy, loaded.UploadDate.ToUniversalTime(), loaded.OriginalFileName });
        Assert.Equal(saved.Contents, Content(saved.ID));
    }

    [Fact]
    public void SavedBackupLoadsByName()
    {
        // The apostrophe checks quote escaping in the name query. It reaches the table as Name eq
        // 'it''s by name', and the server's regex turns '' back into ' before comparing.
        var saved = NewBackup("it's by name");
        _backups.Save(saved);

        Assert.Equal(saved.ID, _backups.Load("it's by name").ID);
    }

    [Fact]
    public void LoadAllListsEverySavedBackup()
    {
        var first = NewBackup("first");
        var second = NewBackup("second");
        _backups.Save(first);
        _backups.Save(second);

        _backups.LoadAll();

        Assert.Contains(first.ID, _backups.Select(b => b.ID));
        Assert.Contains(second.ID, _backups.Select(b => b.ID));
    }

    [Fact]
    public void DeletedBackupLosesRowAndContent()
    {
        var saved = NewBackup("deleted");
        _backups.Save(saved);

        _backups.Delete(saved.ID);

        Assert.Null(_backups.Load(saved.ID));
        Assert.Throws<Exception>(() => _backups.GetBackupStream(saved.ID));
    }

    [Fact]
    public void SavingAnIdAgainKeepsOneRow()
    {
        var saved = NewBackup("twice");
        _backups.Save(saved);
        _backups.Save(saved);

        _backups.LoadAll();

        // Saving the same ID twice must give one row, not a duplicate and not a conflict error.
        Assert.Single(_backups, b => b.ID == saved.ID);
    }

    [Fact]
    public void UnknownIdLoadsNullDeletesQuietlyAndHasNoContent()
    {
        var unknown = Guid.NewGuid();

        Assert.Null(_backups.Load(unknown));
        _backups.Delete(unknown);
        // The message is compared exactly, including the trailing space.
        Assert.Equal("Failed to access blob storage ", Assert.Throws<Exception>(() => _backups.GetBackupStream(unknown)).Message);
    }
}
