/*
 * Declares the shared contracts for a SQL Server backup service: enums for scheduling,
 * authentication and storage state, and interfaces for protecting secrets, finding and controlling
 * SQL instances, running backups and restores, persisting jobs, cloud object storage and queued
 * audit events. Instances from discovery feed the service controller, and every backup-provider
 * call is handed explicit connection options. Jobs are looked up by Guid, by run Guid, or by
 * instance and database name, and audit events move from enqueued to sent or failed.
 */
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

/// <summary>
/// The string converter makes System.Text.Json write this enum by member name rather than by
/// number; the other enums here carry no such attribute.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MonthlyScheduleKind { DayOfMonth, WeekdayOfMonth }
public enum SqlAuthenticationMode { Windows, SqlPassword }
/// <summary>
/// Unknown is the first member, so an unset StorageCapacityStatus defaults to Unknown; likewise
/// Windows and DayOfMonth are the defaults of their enums.
/// </summary>
public enum StorageCapacityStatus { Unknown, Healthy, Warning, Critical }

/// <summary>
/// Both directions are string to string, so a protected value can be stored wherever the plaintext
/// string would have been.
/// </summary>
public interface ISecretProtector
{
    public string Protect(string plaintext);
    public string Unprotect(string protectedValue);
}

/// <summary>
/// The SqlInstanceInfo values returned here are the same type the service controller takes to
/// query, start or stop an instance.
/// </summary>
public interface ISqlInstanceDiscovery
{
    public Task<IReadOnlyList<SqlInstanceInfo>> DiscoverAsync(CancellationToken cancellationToken = default);
}

public interface ISqlServiceController
{
    public Task<string> GetStatusAsync(SqlInstanceInfo instance, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller supplies the timeout for the start or stop, separately from the cancellation
    /// token.
    /// </summary>
    public Task StartAsync(SqlInstanceInfo instance, TimeSpan timeout, CancellationToken cancellationToken = default);
    public Task StopAsync(SqlInstanceInfo instance, TimeSpan timeout, CancellationToken cancellationToken = default);
}

/// <summary>
/// No connection is held by the interface; each call receives its own SqlConnectionOptions along
/// with the database name or backup path.
/// </summary>
public interface ISqlBackupProvider
{
    public Task<SqlServerDetails> GetServerDetailsAsync(SqlConnectionOptions connection, CancellationToken cancellationToken = default);
    public Task<IReadOnlyList<SqlDatabaseInfo>> ListDatabasesAsync(SqlConnectionOptions connection, CancellationToken cancellationToken = default);
    public Task<string> GetDatabaseDisplayNameAsync(SqlConnectionOptions connection, string databaseName, CancellationToken cancellationToken = default);
    public Task CreateFullBackupAsync(SqlConnectionOptions connection, string databaseName, string destinationPath, CancellationToken cancellationToken = default);
    public Task VerifyBackupAsync(SqlConnectionOptions connection, string backupPath, CancellationToken cancellationToken = default);
    public Task<IReadOnlyList<SqlRestoreFile>> ReadRestoreFilesAsync(SqlConnectionOptions connection, string backupPath, CancellationToken cancellationToken = default);
    public Task<SqlRestoreResult> RestoreAsNewDatabaseAsync(SqlConnectionOptions connection, string backupPath, string targetDatabaseName, CancellationToken cancellationToken = default);
    public Task<SqlRestoreResult> RestoreInPlaceAsync(SqlConnectionOptions connection, string backupPath, string targetDatabaseName, CancellationToken cancellationToken = default);
    public Task CheckPhysicalConsistencyAsync(SqlConnectionOptions connection, string databaseName, CancellationToken cancellationToken = default);
}

public interface IBackupJobStore
{
    public Task InitializeAsync(CancellationToken cancellationToken = default);
    public Task EnqueueAsync(BackupJobRecord job, CancellationToken cancellationToken = default);
    public Task<BackupJobRecord> GetAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The limit caps how many runnable jobs one call returns.
    /// </summary>
    public Task<IReadOnlyList<BackupJobRecord>> GetRunnableAsync(int limit, CancellationToken cancellationToken = default);
    public Task<bool> HasActiveAsync(string sqlInstance, string databaseName, CancellationToken cancellationToken = default);
    public Task<BackupJobRecord> GetLastCompletedAsync(string sqlInstance, string databaseName, CancellationToken cancellationToken = default);
    public Task<BackupJobRecord> GetLastHandledAsync(string sqlInstance, string databaseName, CancellationToken cancellationToken = default);
    /// <summary>
    /// Run Guids found here are the ones to pass to GetRunAsync and then MarkRunSummaryQueuedAsync.
    /// </summary>
    public Task<IReadOnlyList<Guid>> GetRunsAwaitingSummaryAsync(int limit, CancellationToken cancellationToken = default);
    public Task<IReadOnlyList<BackupJobRecord>> GetRunAsync(Guid runId, CancellationToken cancellationToken = default);
    public Task MarkRunSummaryQueuedAsync(Guid runId, CancellationToken cancellationToken = default);
    public Task UpdateAsync(BackupJobRecord job, CancellationToken cancellationToken = default);
    public Task<int> RecoverInterruptedJobsAsync(CancellationToken cancellationToken = default);
}

public interface ICloudStorage
{
    /// <summary>
    /// The caller passes the SHA-256 value alongside the local file, and VerifyAsync later checks a
    /// stored object against an expected size and hash, reporting the result as a bool.
    /// </summary>
    public Task UploadAsync(string localPath, string objectKey, string sha256, CancellationToken cancellationToken = default);
    public Task DownloadAsync(string objectKey, string destinationPath, CancellationToken cancellationToken = default);
    public Task<IReadOnlyList<CloudObjectInfo>> ListAsync(string prefix, CancellationToken cancellationToken = default);
    public Task DeleteAsync(string objectKey, CancellationToken cancellationToken = default);
    public Task<bool> VerifyAsync(string objectKey, long expectedSize, string expectedSha256, CancellationToken cancellationToken = default);
}

public interface IRemoteAuditStore
{
    public Task InitializeAsync(CancellationToken cancellationToken = default);
    public Task EnqueueAsync(RemoteAuditEvent auditEvent, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pending events are fetched in batches capped by limit, then passed by Guid to MarkSentAsync
    /// or to MarkDeliveryFailedAsync with an error text.
    /// </summary>
    public Task<IReadOnlyList<RemoteAuditEvent>> GetPendingAsync(int limit, CancellationToken cancellationToken = default);
    public Task<IReadOnlyList<RemoteAuditEvent>> GetRecentAsync(int limit, CancellationToken cancellationToken = default);
    public Task MarkSentAsync(IReadOnlyCollection<Guid> eventIds, CancellationToken cancellationToken = default);
    public Task MarkDeliveryFailedAsync(IReadOnlyCollection<Guid> eventIds, string error, CancellationToken cancellationToken = default);
}
