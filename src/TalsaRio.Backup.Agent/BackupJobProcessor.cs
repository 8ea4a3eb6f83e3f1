/*
 * Takes one queued or failed backup job through a fixed pipeline. The pipeline runs a SQL Server
 * full backup into a staging .bak file and verifies it. It then packages the backup into an
 * archive in the primary folder and applies local retention there, optionally copies it to a
 * secondary folder, and finally uploads it to either the remote server or S3-compatible storage
 * and checks that the stored copy matches the archive's SHA-256. Each stage's status is written to
 * the job store as the stage starts, and the catch block builds an error code from the stage that
 * was running. Whether a failure ends the job is decided from the retry settings, the attempt
 * count and the previous error code, and the staging file is removed on every path out.
 */
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;

namespace TalsaRio.Backup.Agent;

/// <summary>
/// Runs one backup job through its stages (BackingUp, Verifying, Compressing, Uploading,
/// CloudCheck), storing each stage as it starts, and ends it Completed, Skipped, Failed or
/// Exhausted.
/// </summary>
public sealed class BackupJobProcessor
{
    private readonly IBackupJobStore _jobStore;
    private readonly ISqlBackupProvider _sqlProvider;
    private readonly ArchivePackager _archivePackager;
    private readonly ISecretProtector _protector;
    private readonly RemoteAuditLogger _auditLogger;
    private readonly ILogger<BackupJobProcessor> _logger;

    public BackupJobProcessor(
        IBackupJobStore jobStore,
        ISqlBackupProvider sqlProvider,
        ArchivePackager archivePackager,
        ISecretProtector protector,
        RemoteAuditLogger auditLogger,
        ILogger<BackupJobProcessor> logger)
    {
        _jobStore = jobStore;
        _sqlProvider = sqlProvider;
        _archivePackager = archivePackager;
        _protector = protector;
        _auditLogger = auditLogger;
        _logger = logger;
    }

    public async Task<BackupJobRecord> ProcessAsync(
        BackupJobRecord job,
        AgentSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Captured before any change so the catch block can compare this attempt's error code with
        // the one from the previous attempt.
        var previousErrorCode = job.ErrorCode;
        // Starts at BackingUp, so a failure while listing databases is coded as a BackingUp
        // failure.
        var stage = BackupJobStatus.BackingUp;
        // The attempt count is raised only in memory here; e.g. 0 becomes 1, and it reaches the
        // store with the first StoreAsync on any path.
        job = job with { Attempt = job.Attempt + 1 };
        var database = job.DatabaseName;
        // A fresh GUID in the staging name keeps two attempts for the same database from sharing a
        // file.
        var stagingPath = Path.Combine(
            settings.Backup.StagingDirectory,
            $"{ArchivePackager.SanitizeFileName(database)}__{Guid.NewGuid():N}.bak");
        try
        {
            var connection = settings.Sql.CreateConnection(_protector);
            var available = await _sqlProvider.ListDatabasesAsync(connection, cancellationToken);
            // Exclusion and ONLINE presence are checked again when the job runs, because the
            // database may have changed since it was queued; names are compared
            // case-insensitively.
            if (BackupDatabaseRules.IsExcluded(database) ||
                !available.Any(info => string.Equals(info.Name, database, StringComparison.OrdinalIgnoreCase)))
            {
                // A skipped job clears its error code, stores the reason as its message and ends
                // without creating a staging file, so the finally block has nothing to delete.
                job = await StoreAsync(job with
                {
                    Status = BackupJobStatus.Skipped,
                    ErrorCode = null,
                    ErrorMessage = $"Базата `{database}` е изключена или вече не е ONLINE на SQL Server."
                }, cancellationToken);
                await _auditLogger.RecordAsync("backup", "backup_skipped", job.ErrorMessage!, "warning", database, false);
                return job;
            }

            // The BackingUp status is stored before the work starts, so the store shows the stage
            // in progress if the process stops.
            job = await StoreAsync(job with { Status = stage }, cancellationToken);
            Directory.CreateDirectory(settings.Backup.StagingDirectory);
            var details = await _sqlProvider.GetServerDetailsAsync(connection, cancellationToken);
            // Backup start and verification end times bracket the backup and go into the archive
            // manifest.
            var startedUtc = DateTimeOffset.UtcNow;
            await _sqlProvider.CreateFullBackupAsync(connection, database, stagingPath, cancellationToken);

            // The assignment inside with updates both the local stage used by the catch block and
            // the stored status.
            job = await StoreAsync(job with { Status = stage = BackupJobStatus.Verifying }, cancellationToken);
            await _sqlProvider.VerifyBackupAsync(connection, stagingPath, cancellationToken);
            var completedUtc = DateTimeOffset.UtcNow;

            job = await StoreAsync(job with { Status = stage = BackupJobStatus.Compressing }, cancellationToken);
            var companyName = await _sqlProvider.GetDatabaseDisplayNameAsync(connection, database, cancellationToken);
            var productName = ArchivePackager.GetTelbebexProductName(database);
            var folderName = ArchivePackager.BuildDatabaseDirectoryName(database, productName, companyName, null);
            // The file name uses local time, while the manifest timestamps are UTC.
            var fileName = ArchivePackager.BuildTelbebexArchiveFileName(database, companyName, DateTimeOffset.Now);
            var sharePassword = settings.Backup.ProtectedNetworkSharePassword is null
                ? null
                : _protector.Unprotect(settings.Backup.ProtectedNetworkSharePassword);
            // The primary folder is the resolved archive root plus a per-database folder built
            // from the database, product and company names.
            var primaryDirectory = Path.Combine(LocalArchiveCatalog.ResolveDirectory(settings.Backup), folderName);
            BackupArtifact artifact;
            // The share connection stays open across packaging and retention and is closed once
            // both are done.
            using (WindowsNetworkShareConnection.Connect(primaryDirectory, settings.Backup.NetworkShareUserName, sharePassword))
            {
                // VerificationSucceeded is passed as true because reaching this line means
                // VerifyBackupAsync returned without throwing.
                artifact = await _archivePackager.CreateAsync(
                    new CreateArchiveRequest(
                        connection.Server,
                        database,
                        details.ProductVersion,
                        stagingPath,
                        startedUtc,
                        completedUtc,
                        VerificationSucceeded: true,
                        "RESTORE VERIFYONLY",
                        productName,
                        ArchivePackager.NormalizeCompanyName(database, companyName),
                        ArchivePackager.BuildDatabaseDisplayName(database, companyName)),
                    Path.Combine(primaryDirectory, fileName),
                    cancellationToken);
                // Retention runs after the new archive is written, over this database's archives
                // in the primary folder only.
                await ApplyLocalRetentionAsync(primaryDirectory, database, settings, cancellationToken);
            }

            // The archive paths and size are set in memory here and reach the store with the next
            // StoreAsync.
            job = job with
            {
                LocalArchivePath = artifact.ArchiveFilePath,
                PrimaryArchivePath = artifact.ArchiveFilePath,
                ArchiveSizeBytes = artifact.ArchiveSizeBytes
            };
            if (!string.IsNullOrWhiteSpace(settings.Backup.SecondaryArchiveDirectory))
            {
                // The second copy is a convenience: its failure is noted on the job and does not
                // fail the backup.
                var secondaryDirectory = Path.Combine(settings.Backup.SecondaryArchiveDirectory, folderName);
                try
                {
                    using (WindowsNetworkShareConnection.Connect(secondaryDirectory, settings.Backup.NetworkShareUserName, sharePassword))
                    {
                        Directory.CreateDirectory(secondaryDirectory);
                        var secondaryPath = Path.Combine(secondaryDirectory, fileName);
                        // An archive with the same name in the secondary folder is overwritten.
                        File.Copy(artifact.ArchiveFilePath, secondaryPath, overwrite: true);
                        job = job with { SecondaryArchivePath = secondaryPath };
                        await ApplyLocalRetentionAsync(secondaryDirectory, database, settings, cancellationToken);
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Only the error text is kept; the stage and the job's outcome are unchanged.
                    job = job with { SecondaryArchiveError = exception.Message };
                }
            }

            // The remote server takes precedence: cloud storage is used only when no remote
            // section is configured, and with neither the job completes with local copies alone.
            if (settings.Remote is not null)
            {
                job = await StoreAsync(job with { Status = stage = BackupJobStatus.Uploading }, cancellationToken);
                using var server = new TelbebexServerClient(
                    settings.Remote.ServerBaseUrl,
                    _protector.Unprotect(settings.Remote.ProtectedDeviceToken));
                // The server's list must contain the uploaded id with the same SHA-256
                // (case-insensitive); otherwise the exception is recorded as a CloudCheck failure,
                // e.g. "CloudCheck:InvalidDataException".
                var upload = await server.UploadBackupAsync(artifact, cancellationToken);
                job = await StoreAsync(job with { Status = stage = BackupJobStatus.CloudCheck }, cancellationToken);
                var stored = await server.ListBackupsAsync(cancellationToken);
                if (!stored.Backups.Any(backup => backup.Id == upload.Backup.Id &&
                        string.Equals(backup.Sha256, artifact.ArchiveSha256, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException("FenvoRo сървърът не показва архива със същия SHA-256.");
                }

                job = job with { CloudObjectKey = upload.Backup.Id, CloudUploaded = true };
            }
            else if (settings.Cloud is not null)
            {
                job = await StoreAsync(job with { Status = stage = BackupJobStatus.Uploading }, cancellationToken);
                var cloud = settings.Cloud;
                using var storage = new S3CloudStorage(new S3CloudStorageOptions(
                    cloud.ServiceUrl,
                    cloud.Region,
                    cloud.BucketName,
                    _protector.Unprotect(cloud.ProtectedAccessKey),
                    _protector.Unprotect(cloud.ProtectedSecretKey),
                    cloud.Prefix));
                // Each database gets its own key prefix, and listing that prefix below limits
                // cloud retention to this database's objects.
                var databasePrefix = $"databases/{ArchivePackager.SanitizeFileName(database)}/";
                var objectKey = databasePrefix + fileName;
                await storage.UploadAsync(artifact.ArchiveFilePath, objectKey, artifact.ArchiveSha256, cancellationToken);
                job = await StoreAsync(job with { Status = stage = BackupJobStatus.CloudCheck }, cancellationToken);
                // The stored object must match both the archive's size and its SHA-256.
                if (!await storage.VerifyAsync(objectKey, artifact.ArchiveSizeBytes, artifact.ArchiveSha256, cancellationToken))
                {
                    throw new InvalidDataException("Cloud size/SHA-256 проверката на архива е неуспешна.");
                }

                // Cloud retention runs only after the new upload has passed verification, and
                // objects are aged by their LastModifiedUtc.
                var expired = settings.Backup.GetCloudRetention().SelectExpired(
                    await storage.ListAsync(databasePrefix, cancellationToken),
                    cloudObject => cloudObject.LastModifiedUtc);
                foreach (var cloudObject in expired)
                {
                    await storage.DeleteAsync(cloudObject.Key, cancellationToken);
                }

                job = job with { CloudObjectKey = objectKey, CloudUploaded = true };
            }

            // Completing the job clears any error code and message left over from an earlier
            // attempt.
            job = await StoreAsync(job with { Status = BackupJobStatus.Completed, ErrorCode = null, ErrorMessage = null }, cancellationToken);
            await _auditLogger.RecordAsync(
                "backup",
                "backup_completed",
                $"Архивът на `{database}` е създаден и проверен.",
                "information",
                database,
                true,
                new Dictionary<string, string>
                {
                    ["archive"] = Path.GetFileName(artifact.ArchiveFilePath),
                    ["size_bytes"] = artifact.ArchiveSizeBytes.ToString(),
                    ["sha256"] = artifact.ArchiveSha256,
                    ["cloud_uploaded"] = job.CloudUploaded ? "true" : "false"
                });
            return job;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The code is the stage name plus the exception type, e.g.
            // "Uploading:HttpRequestException"; with MaxRetryAttempts 3, attempt 4 is exhausted,
            // and attempt 2 that repeats the code from attempt 1 is exhausted too.
            var errorCode = $"{stage}:{exception.GetType().Name}";
            // The same failure twice in a row, too many attempts or retries turned off end the job.
            var exhausted = !settings.Backup.RetryEnabled
                || job.Attempt > settings.Backup.MaxRetryAttempts
                || string.Equals(previousErrorCode, errorCode, StringComparison.Ordinal);
            // An Exhausted job stays out of the retry path, since the worker only picks up Failed
            // jobs for retry.
            job = await StoreAsync(job with
            {
                Status = exhausted ? BackupJobStatus.Exhausted : BackupJobStatus.Failed,
                ErrorCode = errorCode,
                ErrorMessage = exception.Message
            }, cancellationToken);
            _logger.LogError(exception, "Backup of {Database} failed at {Stage}.", database, stage);
            await _auditLogger.RecordAsync(
                "backup",
                exhausted ? "backup_exhausted" : "backup_failed",
                $"Архивирането на `{database}` е неуспешно: {exception.Message}",
                "error",
                database,
                false,
                new Dictionary<string, string> { ["error_code"] = errorCode, ["attempt"] = job.Attempt.ToString() });
            return job;
        }
        finally
        {
            // This runs on every exit, cancellation included, so a staging .bak never outlives its
            // attempt.
            if (File.Exists(stagingPath))
            {
                File.Delete(stagingPath);
            }
        }
    }

    /// <summary>
    /// Stamps UpdatedUtc on every save; callers must keep the returned record, because the retry
    /// due check measures from this time.
    /// </summary>
    private async Task<BackupJobRecord> StoreAsync(BackupJobRecord job, CancellationToken cancellationToken)
    {
        job = job with { UpdatedUtc = DateTimeOffset.UtcNow };
        await _jobStore.UpdateAsync(job, cancellationToken);
        return job;
    }

    private async Task ApplyLocalRetentionAsync(
        string directory,
        string database,
        AgentSettings settings,
        CancellationToken cancellationToken)
    {
        // The folder listing is filtered to this database by name, case-insensitively, so archives
        // of other databases in the same folder are left alone.
        var archives = (await new LocalArchiveCatalog(_archivePackager).ListAsync(directory, cancellationToken))
            .Where(archive => string.Equals(archive.DatabaseName, database, StringComparison.OrdinalIgnoreCase));
        // Archives are aged by their backup start time, and the ones the local retention policy
        // selects are deleted from disk.
        foreach (var archive in settings.Backup.GetLocalRetention().SelectExpired(archives, archive => archive.BackupStartedUtc))
        {
            File.Delete(archive.FilePath);
        }
    }
}
