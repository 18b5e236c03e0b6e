/*
 * Checks the database initializer on a fresh host. A missing file is created and migrated from
 * version 0 up to the newest migration. A second run on the now current file changes nothing and
 * writes no backup. A file that holds plain text must raise DatabaseCorruptedException naming the
 * path, and the file itself must stay untouched.
 */
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Database.Migrations;

namespace TreiberPilot.Tests;

public sealed class DatabaseStartTests
{
    [Fact]
    public async Task NewFileIsMigratedToTheCurrentSchemaAndACurrentOneIsLeftAsItIs()
    {
        using var host = new TestHost();
        var initializer = host.Get<IDatabaseInitializer>();
        var latest = host.Get<MigrationRunner>().LatestVersion;

        var first = await initializer.InitializeAsync(CancellationToken.None);
        Assert.True(first.CreatedNew);
        Assert.Equal(0, first.PreviousSchemaVersion);
        Assert.Equal(latest, first.CurrentSchemaVersion);
        // The newest version equals the number of entries in MigrationCatalog.All, so with three
        // migrations a new file ends at version 3.
        Assert.Equal(MigrationCatalog.All.Count, latest);
        Assert.True(File.Exists(host.Paths.DatabaseFile));

        var second = await initializer.InitializeAsync(CancellationToken.None);
        Assert.False(second.CreatedNew);
        Assert.Equal(latest, second.PreviousSchemaVersion);
        Assert.Equal(latest, second.CurrentSchemaVersion);
        // A null BackupPath and an empty backups folder together show that a file already at the
        // newest version is not copied on start.
        Assert.Null(second.BackupPath);
        Assert.Empty(Directory.GetFiles(host.Paths.DatabaseBackupsDirectory));
    }

    [Fact]
    public async Task FileThatIsNotADatabaseIsReportedAsCorruptAndNotOverwritten()
    {
        using var host = new TestHost();
        // Readable text long enough to fill a header, so the check fails on the content and not on
        // the file size.
        var content = "Dies ist keine SQLite-Datenbank, sondern ein Text mit genug Bytes für einen Header."u8.ToArray();
        await File.WriteAllBytesAsync(host.Paths.DatabaseFile, content);

        var error = await Assert.ThrowsAsync<DatabaseCorruptedException>(
            () => host.Get<IDatabaseInitializer>().InitializeAsync(CancellationToken.None));

        Assert.Equal(host.Paths.DatabaseFile, error.DatabasePath);
        // The byte-for-byte comparison proves the initializer neither replaced nor repaired the
        // file before throwing.
        Assert.Equal(content, await File.ReadAllBytesAsync(host.Paths.DatabaseFile));
    }
}
