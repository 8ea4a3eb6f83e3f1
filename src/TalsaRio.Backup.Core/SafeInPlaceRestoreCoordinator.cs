/*
 * Restores a SQL Server backup over an existing database only after a safety backup of that
 * database has been taken, verified and archived. The source backup is verified first, then a full
 * backup of the target is written to staging, verified, and packaged into an archive in the safety
 * directory. If an uploader delegate is given it must confirm the archive. Otherwise, when both
 * cloud storage and an object key exist, the archive is uploaded and checked by size and SHA-256.
 * Any failed confirmation throws before the restore. Afterwards the database must be online and
 * pass a physical consistency check.
 */
namespace TalsaRio.Backup.Core;

/// <summary>
/// SafetyCloudObjectKey is used only when no uploader delegate is passed and cloud storage was
/// supplied.
/// </summary>
public sealed record SafeInPlaceRestoreRequest(
    SqlConnectionOptions Connection,
    string SourceBackupPath,
    string TargetDatabaseName,
    string StagingDirectory,
    string SafetyArchiveDirectory,
    string? SafetyCloudObjectKey = null);

/// <summary>
/// SafetyCloudVerified stays null when no cloud confirmation step ran.
/// </summary>
public sealed record SafeInPlaceRestoreResult(
    SqlRestoreResult Restore,
    BackupArtifact SafetyBackup,
    bool? SafetyCloudVerified);

public sealed class SafeInPlaceRestoreCoordinator
{
    private readonly ISqlBackupProvider sqlProvider;
    private readonly ArchivePackager archivePackager;
    /// <summary>
    /// Optional; without it and without an uploader delegate, the safety archive stays local only.
    /// </summary>
    private readonly ICloudStorage? cloudStorage;

    public SafeInPlaceRestoreCoordinator(
        ISqlBackupProvider sqlProvider,
        ArchivePackager archivePackager,
        ICloudStorage? cloudStorage = null)
    {
        this.sqlProvider = sqlProvider;
        this.archivePackager = archivePackager;
        this.cloudStorage = cloudStorage;
    }

    /// <summary>
    /// Overload without an uploader, so cloud confirmation depends only on the injected storage and
    /// the request's object key.
    /// </summary>
    public async Task<SafeInPlaceRestoreResult> RestoreAsync(
        SafeInPlaceRestoreRequest request,
        CancellationToken cancellationToken = default)
        => await RestoreAsync(request, null, cancellationToken);

    public async Task<SafeInPlaceRestoreResult> RestoreAsync(
        SafeInPlaceRestoreRequest request,
        Func<BackupArtifact, CancellationToken, Task<bool>>? verifiedSafetyUploader,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both directories are created up front, which does nothing if they already exist, so the
        // backup and archive writes cannot fail on a missing folder.
        Directory.CreateDirectory(request.StagingDirectory);
        Directory.CreateDirectory(request.SafetyArchiveDirectory);

        // The source backup is verified before anything touches the target, so an unreadable
        // backup aborts with the database unchanged.
        await sqlProvider.VerifyBackupAsync(
            request.Connection,
            request.SourceBackupPath,
            cancellationToken);
        SqlServerDetails details = await sqlProvider.GetServerDetailsAsync(
            request.Connection,
            cancellationToken);

        string safeDatabaseName = ArchivePackager.SanitizeFileName(request.TargetDatabaseName);
        // A random token keeps repeated restores of the same database from colliding on the
        // staging file name.
        string tempToken = Guid.NewGuid().ToString("N");
        DateTimeOffset safetyCreatedAt = DateTimeOffset.Now;
        string safetyBackupPath = Path.Combine(
            request.StagingDirectory,
            safeDatabaseName + "__PRE_RESTORE__" + tempToken + ".bak");
        string safetyArchivePath = Path.Combine(
            request.SafetyArchiveDirectory,
            ArchivePackager.BuildTelbebexArchiveFileName(
                request.TargetDatabaseName,
                safetyCreatedAt,
                "PRE-RESTORE"));

        // Stays null until packaging succeeds; the finally block relies on this to decide whether
        // the raw .bak may be deleted.
        BackupArtifact? safetyArtifact = null;
        try
        {
            // Taken before the backup starts, so the archive's start and end times span the whole
            // backup.
            DateTimeOffset safetyStartedUtc = DateTimeOffset.UtcNow;
            await sqlProvider.CreateFullBackupAsync(
                request.Connection,
                request.TargetDatabaseName,
                safetyBackupPath,
                cancellationToken);
            await sqlProvider.VerifyBackupAsync(
                request.Connection,
                safetyBackupPath,
                cancellationToken);

            safetyArtifact = await archivePackager.CreateAsync(
                new CreateArchiveRequest(
                    request.Connection.Server,
                    request.TargetDatabaseName,
                    details.ProductVersion,
                    safetyBackupPath,
                    safetyStartedUtc,
                    DateTimeOffset.UtcNow,
                    true,
                    "PRE_RESTORE + RESTORE VERIFYONLY",
                    null,
                    null,
                    null),
                safetyArchivePath,
                cancellationToken);

            bool? safetyCloudVerified = null;
            if (verifiedSafetyUploader is not null)
            {
                safetyCloudVerified = await verifiedSafetyUploader(safetyArtifact, cancellationToken);
                // Both false and null from the uploader count as failure and block the restore.
                if (safetyCloudVerified != true)
                    throw new InvalidDataException(
                        "Pre-restore safety backup-ът не беше потвърден от TalsaRio server. Restore-ът е отказан.");
            }
            else if (cloudStorage is not null && !string.IsNullOrWhiteSpace(request.SafetyCloudObjectKey))
            {
                await cloudStorage.UploadAsync(
                    safetyArtifact.ArchiveFilePath,
                    request.SafetyCloudObjectKey,
                    safetyArtifact.ArchiveSha256,
                    cancellationToken);
                bool verified = await cloudStorage.VerifyAsync(
                    request.SafetyCloudObjectKey,
                    safetyArtifact.ArchiveSizeBytes,
                    safetyArtifact.ArchiveSha256,
                    cancellationToken);
                safetyCloudVerified = verified;
                if (!verified)
                    throw new InvalidDataException(
                        "Pre-restore safety backup-ът е качен, но cloud size/SHA-256 проверката е неуспешна. Restore-ът е отказан.");
            }

            // Reached only after the safety backup is archived and, where a cloud step applies,
            // confirmed.
            SqlRestoreResult restore = await sqlProvider.RestoreInPlaceAsync(
                request.Connection,
                request.SourceBackupPath,
                request.TargetDatabaseName,
                cancellationToken);
            if (!restore.IsOnline)
                throw new InvalidOperationException(
                    "Възстановената база `" + request.TargetDatabaseName + "` не е ONLINE.");

            await sqlProvider.CheckPhysicalConsistencyAsync(
                request.Connection,
                request.TargetDatabaseName,
                cancellationToken);

            return new SafeInPlaceRestoreResult(restore, safetyArtifact, safetyCloudVerified);
        }
        finally
        {
            // If packaging failed, the verified .bak is kept on disk as the pre-restore copy; once
            // it is archived, it is removed whether or not the restore succeeded.
            if (safetyArtifact is not null && File.Exists(safetyBackupPath))
                File.Delete(safetyBackupPath);
        }
    }
}
