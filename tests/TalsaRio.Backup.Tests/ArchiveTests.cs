/*
 * These tests cover the archive packager and the helpers built on it. They check a zip archive
 * round trip with hash and size, refusal of an unverified backup, detection of a changed backup or
 * manifest, file and folder naming, and the local archive catalog. They also check calendar
 * retention and the storage capacity grades. CreateArchiveAsync is shared with AgentTests, which
 * uses it to plant archives with a chosen start time.
 */
using System.IO.Compression;
using System.Text;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Tests;

public class ArchiveTests
{
    /// <summary>
    /// Writes a small text file as the .bak, with content "backup of &lt;database&gt;", and ends
    /// the backup one minute after its start. Create_RefusesAnUnverifiedBackup passes false where
    /// this passes true and expects a throw.
    /// </summary>
    internal static async Task<BackupArtifact> CreateArchiveAsync(
        TempDirectory temp, string archivePath, string database = "DeltaPro_1234567890", DateTimeOffset? startedUtc = null)
    {
        var backupPath = temp.Combine(Guid.NewGuid().ToString("N") + ".bak");
        await File.WriteAllTextAsync(backupPath, "backup of " + database);
        var started = startedUtc ?? DateTimeOffset.UtcNow;
        return await new ArchivePackager().CreateAsync(
            new CreateArchiveRequest("localhost", database, "16.0", backupPath, started, started.AddMinutes(1), true),
            archivePath);
    }

    [Fact]
    public async Task CreateThenExtract_GivesBackTheVerifiedBackup()
    {
        using var temp = new TempDirectory();
        var artifact = await CreateArchiveAsync(temp, temp.Combine("out", "a.zip"));

        Assert.Equal(await ArchivePackager.ComputeSha256Async(artifact.ArchiveFilePath), artifact.ArchiveSha256);
        Assert.Equal(new FileInfo(artifact.ArchiveFilePath).Length, artifact.ArchiveSizeBytes);
        // No ".partial" file is left next to the finished archive.
        Assert.False(File.Exists(artifact.ArchiveFilePath + ".partial"));

        var extracted = await new ArchivePackager().ExtractAndValidateAsync(artifact.ArchiveFilePath, temp.Combine("x"));
        Assert.Equal("backup of DeltaPro_1234567890", await File.ReadAllTextAsync(extracted.BackupFilePath));
        Assert.Equal(artifact.ArchiveId, extracted.Manifest.ArchiveId);
        Assert.Equal(artifact.ArchiveFilePath, extracted.ArchiveFilePath);
    }

    [Fact]
    public async Task Create_RefusesAnUnverifiedBackup()
    {
        using var temp = new TempDirectory();
        var backupPath = temp.Combine("a.bak");
        await File.WriteAllTextAsync(backupPath, "x");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ArchivePackager().CreateAsync(
            new CreateArchiveRequest("s", "db", "16", backupPath, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, false),
            temp.Combine("a.zip")));
    }

    [Fact]
    public async Task Extract_RejectsAChangedBackupAndABadManifest_AndLeavesNoFile()
    {
        using var temp = new TempDirectory();
        var artifact = await CreateArchiveAsync(temp, temp.Combine("a.zip"));
        var entryName = artifact.Manifest.BackupFileName;
        // The replacement text has the same length as the original and differs only in its last
        // digit, so only a check of the content itself can catch the change.
        using (var zip = ZipFile.Open(artifact.ArchiveFilePath, ZipArchiveMode.Update))
        {
            zip.GetEntry(entryName)!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry(entryName).Open(), Encoding.UTF8);
            writer.Write("backup of DeltaPro_1234567899");
        }

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new ArchivePackager().ExtractAndValidateAsync(artifact.ArchiveFilePath, temp.Combine("x")));
        // The failed extraction leaves no file in the target folder.
        Assert.Empty(Directory.GetFiles(temp.Combine("x")));

        using (var zip = ZipFile.Open(artifact.ArchiveFilePath, ZipArchiveMode.Update))
        {
            var manifest = zip.GetEntry("manifest.json")!;
            string text;
            using (var reader = new StreamReader(manifest.Open())) text = reader.ReadToEnd();
            manifest.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open(), Encoding.UTF8);
            // Raises formatVersion in the manifest from 1 to 2, which ReadManifestAsync must
            // reject.
            writer.Write(text.Replace("\"formatVersion\": 1", "\"formatVersion\": 2"));
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => new ArchivePackager().ReadManifestAsync(artifact.ArchiveFilePath));
    }

    [Fact]
    public void ArchiveAndFolderNames_CarryProductCompanyAndTime()
    {
        // The time is 14:07 at +02:00, which is 12:07 UTC. The expected names use 14.07, so they
        // are built from the offset's own wall time as dd.MM.yyyy_HH.mm.
        var time = new DateTimeOffset(2024, 3, 5, 14, 7, 0, TimeSpan.FromHours(2));
        Assert.Equal("Delta Pro - Acme - 05.03.2024_14.07.zip",
            ArchivePackager.BuildTelbebexArchiveFileName("DeltaPro_1234567890", "Acme", time));
        Assert.Equal("Sales - 05.03.2024_14.07 - PRE-RESTORE.zip",
            ArchivePackager.BuildTelbebexArchiveFileName("Sales", time, "PRE-RESTORE"));
        Assert.Equal("Delta Pro - Acme (DeltaPro_1234567890)",
            ArchivePackager.BuildDatabaseDirectoryName("DeltaPro_1234567890", null, "Acme", null));
        Assert.Equal("Sales", ArchivePackager.BuildDatabaseDirectoryName("Sales", null, "sales", null));
        // "/" becomes "_" and the trailing dot is dropped. A name of only spaces and dots falls
        // back to "database".
        Assert.Equal("a_b", ArchivePackager.SanitizeFileName("a/b."));
        Assert.Equal("database", ArchivePackager.SanitizeFileName(" .. "));
    }

    [Fact]
    public async Task LocalArchiveCatalog_ListsReadableArchivesNewestFirst()
    {
        using var temp = new TempDirectory();
        var catalog = new LocalArchiveCatalog(new ArchivePackager());
        // A folder that does not exist gives an empty list, not an error.
        Assert.Empty(await catalog.ListAsync(temp.Combine("missing")));

        // The older archive sits in a subfolder, so the listing searches subfolders. broken.zip is
        // not a zip file and must be left out of the result.
        var older = await CreateArchiveAsync(temp, temp.Combine("archives", "db", "old.zip"), startedUtc: DateTimeOffset.UtcNow.AddDays(-1));
        var newer = await CreateArchiveAsync(temp, temp.Combine("archives", "new.zip"));
        await File.WriteAllTextAsync(temp.Combine("archives", "broken.zip"), "not a zip");

        var archives = await catalog.ListAsync(temp.Combine("archives"));
        Assert.Equal([newer.ArchiveId, older.ArchiveId], archives.Select(archive => archive.ArchiveId));
        Assert.Equal(older.ArchiveSizeBytes, archives[1].SizeBytes);

        var policy = new BackupPolicySettings { StagingDirectory = temp.Path };
        // Without LocalArchiveDirectory the folder resolves to a path ending in TalsaRio Backup
        // and then archives; when LocalArchiveDirectory is set, it is used as given.
        Assert.EndsWith(Path.Combine("TalsaRio Backup", "archives"), LocalArchiveCatalog.ResolveDirectory(policy));
        Assert.Equal(temp.Path, LocalArchiveCatalog.ResolveDirectory(policy with { LocalArchiveDirectory = temp.Path }));
    }

    [Fact]
    public void CalendarRetention_KeepsRecentDailyWeeklyAndMonthlyRestorePoints()
    {
        // The archives are given in mixed order. 10 Mar 2025 is a Monday.
        DateTimeOffset At(int month, int day, int hour) => new(2025, month, day, hour, 0, 0, TimeSpan.Zero);
        DateTimeOffset[] archives =
        [
            At(3, 10, 8), At(1, 20, 10), At(3, 9, 10), At(3, 10, 10), At(3, 8, 10), At(3, 1, 10), At(2, 15, 10)
        ];

        var expired = new CalendarRetentionSettings(1, 2, 2, 2).SelectExpired(archives, time => time);

        // Keeping one day, two weeks, two months and two years keeps 10 Mar 10:00, which is the
        // newest day, the newest of March and the newest of 2025. It also keeps 9 Mar, the newest
        // of the week before when weeks run Monday to Sunday, and 15 Feb, the newest of February.
        // The other four archives expire and come back newest first.
        Assert.Equal([At(3, 10, 8), At(3, 8, 10), At(3, 1, 10), At(1, 20, 10)], expired);
        Assert.Empty(new CalendarRetentionSettings(7, 0, 0, 0).SelectExpired(archives, time => time));
    }

    [Fact]
    public void StorageCapacityEstimator_GradesTheProjectedUse()
    {
        const long Mb = 1024 * 1024;
        var retention = new CalendarRetentionSettings(4, 3, 0, 0);
        var now = DateTimeOffset.UtcNow;
        StorageCapacityStatus Status(long archiveBytes, long used = 0) => StorageCapacityEstimator.Estimate(
            [new ArchiveCapacitySample("db", archiveBytes, now)], [], retention, used, 100 * Mb).Status;

        // With no archive samples the status is Unknown.
        Assert.Equal(StorageCapacityStatus.Unknown,
            StorageCapacityEstimator.Estimate([], [], retention, 0, 100 * Mb).Status);
        Assert.Equal(StorageCapacityStatus.Healthy, Status(5 * Mb));
        Assert.Equal(StorageCapacityStatus.Warning, Status(12 * Mb));
        Assert.Equal(StorageCapacityStatus.Warning, Status(1 * Mb, used: 90 * Mb));
        Assert.Equal(StorageCapacityStatus.Critical, Status(15 * Mb));

        var growing = StorageCapacityEstimator.Estimate(
            [new ArchiveCapacitySample("db", 1 * Mb, now.AddDays(-1)), new ArchiveCapacitySample("DB", 3 * Mb, now)],
            [new DatabaseCapacityInput("db", 50 * Mb), new DatabaseCapacityInput("other", 2 * Mb)],
            retention, 0, 100 * Mb);
        // DatabaseCount is 2 over the names db, DB and other, so db and DB count as one database.
        Assert.Equal(2, growing.DatabaseCount);
        Assert.Equal(35 * Mb, growing.EstimatedRequiredBytes);
        Assert.Equal(StorageCapacityStatus.Critical, growing.Status);
    }
}
