/*
 * Drives `SafeInPlaceRestoreCoordinator` with a `FakeSqlBackupProvider` that records each call as
 * "verb:target". The tests check the order: verify the source, back up the live database, verify
 * that safety copy, restore, then check the database. They also check that a bad source or a
 * refused safety upload stops everything before the restore step.
 */
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Tests;

public class RestoreTests
{
    /// <summary>
    /// The source is a real file in the temp folder, and the restore targets database "Sales".
    /// Staging and safety folders are separate paths under the same temp directory.
    /// </summary>
    private static (FakeSqlBackupProvider Sql, SafeInPlaceRestoreRequest Request) Arrange(TempDirectory temp)
    {
        var source = temp.Combine("source.bak");
        File.WriteAllText(source, "source backup");
        return (new FakeSqlBackupProvider(), new SafeInPlaceRestoreRequest(
            new SqlConnectionOptions("localhost"), source, "Sales", temp.Combine("staging"), temp.Combine("safety")));
    }

    [Fact]
    public async Task SafeRestore_VerifiesTheSourceAndArchivesASafetyCopyBeforeOverwriting()
    {
        using var temp = new TempDirectory();
        var (sql, request) = Arrange(temp);

        var result = await new SafeInPlaceRestoreCoordinator(sql, new ArchivePackager()).RestoreAsync(request);

        Assert.Equal("verify:source.bak", sql.Calls[0]);
        // A safety backup of the current "Sales" database is taken before anything is overwritten.
        // Its verify call names a file starting with "Sales__PRE_RESTORE__".
        Assert.Equal("backup:Sales", sql.Calls[2]);
        Assert.StartsWith("verify:Sales__PRE_RESTORE__", sql.Calls[3]);
        // Restore and the consistency check come last, in that order.
        Assert.Equal(["restore:Sales", "checkdb:Sales"], sql.Calls[4..]);
        Assert.True(File.Exists(result.SafetyBackup.ArchiveFilePath));
        // The safety backup is packaged as an archive whose name ends in "PRE-RESTORE.zip". It
        // stays on disk, while staging ends up empty.
        Assert.EndsWith("PRE-RESTORE.zip", result.SafetyBackup.ArchiveFilePath);
        // No upload callback was passed, so there is no cloud verification result.
        Assert.Null(result.SafetyCloudVerified);
        Assert.Empty(Directory.GetFiles(request.StagingDirectory));
    }

    [Fact]
    public async Task SafeRestore_ABadSourceTouchesNothing()
    {
        using var temp = new TempDirectory();
        var (sql, request) = Arrange(temp);
        // Marking the source path as unverifiable makes the fake fail its verify step.
        sql.UnverifiablePaths.Add(request.SourceBackupPath);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SafeInPlaceRestoreCoordinator(sql, new ArchivePackager()).RestoreAsync(request));

        // Only the source verify ran, and no safety archive was written.
        Assert.Equal(["verify:source.bak"], sql.Calls);
        Assert.Empty(Directory.GetFiles(request.SafetyArchiveDirectory));
    }

    [Fact]
    public async Task SafeRestore_ARefusedSafetyUploadStopsTheRestore()
    {
        using var temp = new TempDirectory();
        var (sql, request) = Arrange(temp);
        BackupArtifact? offered = null;

        // The upload callback is handed the safety artifact and answers false. The coordinator
        // treats this as `InvalidDataException` and never restores. The local safety archive is
        // still left in place.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SafeInPlaceRestoreCoordinator(sql, new ArchivePackager()).RestoreAsync(
                request,
                (artifact, _) => { offered = artifact; return Task.FromResult(false); }));

        Assert.DoesNotContain("restore:Sales", sql.Calls);
        Assert.True(File.Exists(offered!.ArchiveFilePath));
    }
}
