/*
 * Keeps the agent's backup job records in a SQLite file and answers the queries a scheduler needs:
 * which jobs to run next, whether a database already has unfinished work, what was last done for
 * it, and which scheduled runs are ready for a summary. InitializeAsync has to run before the
 * other methods, because they all assume the backup_jobs table and its columns exist. Each public
 * method opens its own pooled connection, runs one statement and disposes it. Jobs are written
 * through CreateWriteCommand and read back through ReadJob, with GUIDs, enum names and UTC
 * timestamps stored as text. Run-level queries group rows by run_id to tell when every job in a
 * run has reached a final state.
 */
using System.Globalization;
using TalsaRio.Backup.Core;
using Microsoft.Data.Sqlite;

namespace TalsaRio.Backup.Infrastructure;

/// <summary>
/// Operational SQLite state на Windows Agent-а.
/// </summary>
public sealed class SqliteBackupJobStore : IBackupJobStore
{
    /// <summary>
    /// Built once by the constructor. Every method opens a new connection from it rather than
    /// holding one open.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Throws ArgumentException for a blank path. Creates the database's directory as soon as the
    /// store is constructed, before any connection is opened.
    /// </summary>
    public SqliteBackupJobStore(string databasePath)
    {
        _connectionString = CreateConnectionString(databasePath);
    }

    /// <summary>
    /// Shared with SqliteRemoteAuditStore, whose table lives in the same state.db.
    /// </summary>
    internal static string CreateConnectionString(string databasePath)
    {
        // A null, empty or whitespace-only path is rejected here, before Path.GetFullPath is
        // called on it.
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Липсва път до operational SQLite базата.", nameof(databasePath));
        }

        // Resolving to a full path first lets a relative path produce a directory to create and a
        // stable DataSource.
        var fullPath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        // ReadWriteCreate makes the first open create the file. Pooling lets the per-call open and
        // dispose pattern used by every method reuse connections.
        return new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        }.ToString();
    }

    /// <summary>
    /// Safe to call on every start. New files get the full table from CREATE TABLE, and older files
    /// that already have the table are brought up to date by the column checks that follow.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);

        // WAL journal mode is stored in the database file, so setting it once is enough to keep it
        // on later connections. The runnable index covers the status filter and created_utc
        // ordering in GetRunnableAsync.
        await using var command = new SqliteCommand("""
            PRAGMA journal_mode = WAL;
            PRAGMA foreign_keys = ON;

            CREATE TABLE IF NOT EXISTS backup_jobs (
                id TEXT PRIMARY KEY NOT NULL,
                run_id TEXT NULL,
                sql_instance TEXT NOT NULL,
                database_name TEXT NOT NULL,
                status TEXT NOT NULL,
                created_utc TEXT NOT NULL,
                updated_utc TEXT NOT NULL,
                attempt INTEGER NOT NULL DEFAULT 0,
                local_archive_path TEXT NULL,
                primary_archive_path TEXT NULL,
                secondary_archive_path TEXT NULL,
                secondary_archive_error TEXT NULL,
                cloud_object_key TEXT NULL,
                cloud_uploaded INTEGER NOT NULL DEFAULT 0,
                archive_size_bytes INTEGER NOT NULL DEFAULT 0,
                run_summary_queued INTEGER NOT NULL DEFAULT 0,
                error_code TEXT NULL,
                error_message TEXT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_backup_jobs_runnable
                ON backup_jobs(status, created_utc);

            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY NOT NULL,
                value TEXT NOT NULL,
                is_protected INTEGER NOT NULL DEFAULT 0,
                updated_utc TEXT NOT NULL
            );
            """, connection);

        await command.ExecuteNonQueryAsync(cancellationToken);
        // On a freshly created table each of these columns already exists, so every call returns
        // without altering anything.
        await AddColumnIfMissingAsync(connection, "run_id", "TEXT NULL", cancellationToken);
        await AddColumnIfMissingAsync(connection, "primary_archive_path", "TEXT NULL", cancellationToken);
        await AddColumnIfMissingAsync(connection, "secondary_archive_path", "TEXT NULL", cancellationToken);
        await AddColumnIfMissingAsync(connection, "secondary_archive_error", "TEXT NULL", cancellationToken);
        await AddColumnIfMissingAsync(connection, "cloud_uploaded", "INTEGER NOT NULL DEFAULT 0", cancellationToken);
        await AddColumnIfMissingAsync(connection, "archive_size_bytes", "INTEGER NOT NULL DEFAULT 0", cancellationToken);
        await AddColumnIfMissingAsync(connection, "run_summary_queued", "INTEGER NOT NULL DEFAULT 0", cancellationToken);
        // Created only after the column checks, because on an older table run_id and
        // run_summary_queued exist only once they have been added.
        await using var runIndex = new SqliteCommand(
            "CREATE INDEX IF NOT EXISTS ix_backup_jobs_run ON backup_jobs(run_id, run_summary_queued);",
            connection);
        await runIndex.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Creation time and the other fields come from the record as given. A repeated id breaks the
    /// primary key, so SQLite raises an error instead of writing a second row.
    /// </summary>
    public async Task EnqueueAsync(BackupJobRecord job, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = CreateWriteCommand(connection, """
            INSERT INTO backup_jobs (
                id, run_id, sql_instance, database_name, status, created_utc, updated_utc,
                attempt, local_archive_path, primary_archive_path, secondary_archive_path,
                secondary_archive_error, cloud_object_key, cloud_uploaded, archive_size_bytes,
                run_summary_queued, error_code, error_message
            ) VALUES (
                $id, $run_id, $sql_instance, $database_name, $status, $created_utc, $updated_utc,
                $attempt, $local_archive_path, $primary_archive_path, $secondary_archive_path,
                $secondary_archive_error, $cloud_object_key, $cloud_uploaded, $archive_size_bytes,
                $run_summary_queued, $error_code, $error_message
            );
            """, job);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when no row matches.
    /// </summary>
    public async Task<BackupJobRecord?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand("SELECT * FROM backup_jobs WHERE id = $id;", connection);
        // Ids are compared as text, so this has to use the same "D" format that CreateWriteCommand
        // writes.
        command.Parameters.AddWithValue("$id", id.ToString("D"));

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadJob(reader) : null;
    }

    public async Task<IReadOnlyList<BackupJobRecord>> GetRunnableAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        // Limits outside 1 to 1000 throw before any connection is opened.
        if (limit is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        // Queued се вадят първи, но Running вече е изключен. Това предпазва от два worker-а
        // с лошо маркирана job да изпълнят същата DB едновременно.
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Given a Failed job created at 09:00 and a Queued job created at 10:00, the Queued one
        // still comes first. Within each status, order is by created_utc text, which is
        // chronological because ToText always writes the same fixed-width UTC format.
        await using var command = new SqliteCommand("""
            SELECT * FROM backup_jobs
            WHERE status IN ('Queued', 'Failed')
            ORDER BY CASE WHEN status = 'Queued' THEN 0 ELSE 1 END, created_utc
            LIMIT $limit;
            """, connection);
        command.Parameters.AddWithValue("$limit", limit);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var jobs = new List<BackupJobRecord>();
        while (await reader.ReadAsync(cancellationToken))
        {
            jobs.Add(ReadJob(reader));
        }

        return jobs;
    }

    /// <summary>
    /// The statement does not set created_utc, so a job's creation time is never changed by an
    /// update.
    /// </summary>
    public async Task UpdateAsync(BackupJobRecord job, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(job);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = CreateWriteCommand(connection, """
            UPDATE backup_jobs SET
                sql_instance = $sql_instance,
                run_id = $run_id,
                database_name = $database_name,
                status = $status,
                updated_utc = $updated_utc,
                attempt = $attempt,
                local_archive_path = $local_archive_path,
                primary_archive_path = $primary_archive_path,
                secondary_archive_path = $secondary_archive_path,
                secondary_archive_error = $secondary_archive_error,
                cloud_object_key = $cloud_object_key,
                cloud_uploaded = $cloud_uploaded,
                archive_size_bytes = $archive_size_bytes,
                run_summary_queued = $run_summary_queued,
                error_code = $error_code,
                error_message = $error_message
            WHERE id = $id;
            """, job);

        // Because id is the primary key, the affected row count is 0 or 1. Zero means the job was
        // never enqueued.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new InvalidOperationException($"Backup job `{job.Id}` не е намерен.");
        }
    }

    /// <summary>
    /// Проверява и active job-ове и неприключен Failed job за същата SQL база.
    /// Това спира автоматичния restart spam, докато оператор или следваща успешна класификация не итера.
    /// </summary>
    public async Task<bool> HasActiveAsync(
        string sqlInstance,
        string databaseName,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand("""
            SELECT COUNT(1) FROM backup_jobs
            WHERE sql_instance = $sql_instance
              AND database_name = $database_name
              AND (
                  status IN ('Queued', 'BackingUp', 'Verifying', 'Compressing', 'Uploading', 'CloudCheck')
                  OR status = 'Failed'
              );
            """, connection);
        command.Parameters.AddWithValue("$sql_instance", sqlInstance);
        command.Parameters.AddWithValue("$database_name", databaseName);

        var result = await command.ExecuteScalarAsync(cancellationToken);
        // COUNT comes back as a 64-bit integer, which is converted before comparing with zero.
        return Convert.ToInt64(result) > 0;
    }

    /// <summary>
    /// Newest is decided by updated_utc, so it is the last Completed row to be written, not the
    /// last one created. Returns null if the database has never completed.
    /// </summary>
    public async Task<BackupJobRecord?> GetLastCompletedAsync(
        string sqlInstance,
        string databaseName,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand("""
            SELECT * FROM backup_jobs
            WHERE sql_instance = $sql_instance
              AND database_name = $database_name
              AND status = 'Completed'
            ORDER BY updated_utc DESC
            LIMIT 1;
            """, connection);
        command.Parameters.AddWithValue("$sql_instance", sqlInstance);
        command.Parameters.AddWithValue("$database_name", databaseName);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadJob(reader) : null;
    }

    /// <summary>Последното приключено или умишлено прикрито състояние за DB без pending/failed drop-out.</summary>
    public async Task<BackupJobRecord?> GetLastHandledAsync(
        string sqlInstance,
        string databaseName,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand("""
            SELECT * FROM backup_jobs
            WHERE sql_instance = $sql_instance
              AND database_name = $database_name
              AND status IN ('Completed', 'Exhausted', 'Skipped')
            ORDER BY updated_utc DESC
            LIMIT 1;
            """, connection);
        command.Parameters.AddWithValue("$sql_instance", sqlInstance);
        command.Parameters.AddWithValue("$database_name", databaseName);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadJob(reader) : null;
    }

    /// <summary>Готови за една консолидирана run-summary нотификация.</summary>
    public async Task<IReadOnlyList<Guid>> GetRunsAwaitingSummaryAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        if (limit is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Runs come back oldest first, ordered by the earliest created_utc among their jobs.
        await using var command = new SqliteCommand("""
            SELECT run_id
            FROM backup_jobs
            WHERE run_id IS NOT NULL
            GROUP BY run_id
            HAVING MAX(run_summary_queued) = 0
               AND SUM(CASE WHEN status IN (
                   'Queued', 'BackingUp', 'Verifying', 'Compressing',
                   'Uploading', 'CloudCheck', 'Failed'
               ) THEN 1 ELSE 0 END) = 0
            ORDER BY MIN(created_utc)
            LIMIT $limit;
            """, connection);
        command.Parameters.AddWithValue("$limit", limit);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<Guid>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // run_id is stored by CreateWriteCommand in "D" format, which Guid.Parse reads back.
            // The NOT NULL filter keeps empty values out of this loop.
            result.Add(Guid.Parse(reader.GetString(0)));
        }

        return result;
    }

    /// <summary>Всички DB резултати от един scheduled run за съобщението за пълен провал.</summary>
    public async Task<IReadOnlyList<BackupJobRecord>> GetRunAsync(
        Guid runId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand(
            "SELECT * FROM backup_jobs WHERE run_id = $run_id ORDER BY database_name;",
            connection);
        command.Parameters.AddWithValue("$run_id", runId.ToString("D"));

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<BackupJobRecord>();
        while (await reader.ReadAsync(cancellationToken))
        {
            result.Add(ReadJob(reader));
        }

        return result;
    }

    /// <summary>
    /// Flags every row of the run, so MAX(run_summary_queued) becomes 1 and
    /// GetRunsAwaitingSummaryAsync stops returning this run. An unknown runId updates no rows and
    /// does not throw.
    /// </summary>
    public async Task MarkRunSummaryQueuedAsync(Guid runId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand("""
            UPDATE backup_jobs
            SET run_summary_queued = 1,
                updated_utc = CASE WHEN updated_utc IS NULL THEN $updated_utc ELSE updated_utc END
            WHERE run_id = $run_id;
            """, connection);
        command.Parameters.AddWithValue("$run_id", runId.ToString("D"));
        command.Parameters.AddWithValue("$updated_utc", ToText(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Moves rows left in a working status to Failed, which makes them eligible again through
    /// GetRunnableAsync. Queued rows and the attempt counter are left alone. Returns how many rows
    /// changed.
    /// </summary>
    public async Task<int> RecoverInterruptedJobsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand("""
            UPDATE backup_jobs
            SET status = 'Failed',
                updated_utc = $updated_utc,
                error_code = 'agent_interrupted',
                error_message = 'Задачата е прекъсната от спиране или restart на TalsaRio Backup Agent.'
            WHERE status IN ('BackingUp', 'Verifying', 'Compressing', 'Uploading', 'CloudCheck');
            """, connection);
        command.Parameters.AddWithValue("$updated_utc", ToText(DateTimeOffset.UtcNow));
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken) =>
        OpenConnectionAsync(_connectionString, cancellationToken);

    /// <summary>
    /// Ownership of the connection passes to the caller only after OpenAsync succeeds. If opening
    /// fails, the connection is disposed here before the exception is rethrown, so nothing is left
    /// undisposed.
    /// </summary>
    internal static async Task<SqliteConnection> OpenConnectionAsync(string connectionString, CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// One parameter set serves both the INSERT and the UPDATE, so every column either statement
    /// uses is bound here. The caller owns and disposes the returned command.
    /// </summary>
    private static SqliteCommand CreateWriteCommand(
        SqliteConnection connection,
        string sql,
        BackupJobRecord job)
    {
        var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("$id", job.Id.ToString("D"));
        // A null RunId and the other nullable strings are passed as DBNull.Value so they are
        // stored as SQL NULL.
        command.Parameters.AddWithValue("$run_id", job.RunId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$sql_instance", job.SqlInstance);
        command.Parameters.AddWithValue("$database_name", job.DatabaseName);
        // Status is stored as the enum member name. The same names appear as literals in the SQL
        // queries above and are parsed back by ReadJob, so renaming a member breaks existing rows
        // and those filters.
        command.Parameters.AddWithValue("$status", job.Status.ToString());
        command.Parameters.AddWithValue("$created_utc", ToText(job.CreatedUtc));
        command.Parameters.AddWithValue("$updated_utc", ToText(job.UpdatedUtc));
        command.Parameters.AddWithValue("$attempt", job.Attempt);
        command.Parameters.AddWithValue("$local_archive_path", job.LocalArchivePath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$primary_archive_path", job.PrimaryArchivePath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$secondary_archive_path", job.SecondaryArchivePath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue(
            "$secondary_archive_error",
            job.SecondaryArchiveError ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$cloud_object_key", job.CloudObjectKey ?? (object)DBNull.Value);
        // Flags are stored as 0 or 1, and ReadJob turns any nonzero value back into true.
        command.Parameters.AddWithValue("$cloud_uploaded", job.CloudUploaded ? 1 : 0);
        command.Parameters.AddWithValue("$archive_size_bytes", job.ArchiveSizeBytes);
        command.Parameters.AddWithValue("$run_summary_queued", job.RunSummaryQueued ? 1 : 0);
        command.Parameters.AddWithValue("$error_code", job.ErrorCode ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$error_message", job.ErrorMessage ?? (object)DBNull.Value);
        return command;
    }

    /// <summary>
    /// Columns are looked up by name, so SELECT * works no matter where ALTER TABLE placed the
    /// added columns. A malformed id or an unknown status name throws while the row is being read.
    /// </summary>
    private static BackupJobRecord ReadJob(SqliteDataReader reader)
    {
        return new BackupJobRecord
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            RunId = ParseNullableGuid(GetNullableString(reader, "run_id")),
            SqlInstance = reader.GetString(reader.GetOrdinal("sql_instance")),
            DatabaseName = reader.GetString(reader.GetOrdinal("database_name")),
            Status = Enum.Parse<BackupJobStatus>(reader.GetString(reader.GetOrdinal("status"))),
            CreatedUtc = ParseDate(reader.GetString(reader.GetOrdinal("created_utc"))),
            UpdatedUtc = ParseDate(reader.GetString(reader.GetOrdinal("updated_utc"))),
            Attempt = reader.GetInt32(reader.GetOrdinal("attempt")),
            LocalArchivePath = GetNullableString(reader, "local_archive_path"),
            PrimaryArchivePath = GetNullableString(reader, "primary_archive_path"),
            SecondaryArchivePath = GetNullableString(reader, "secondary_archive_path"),
            SecondaryArchiveError = GetNullableString(reader, "secondary_archive_error"),
            CloudObjectKey = GetNullableString(reader, "cloud_object_key"),
            CloudUploaded = reader.GetInt32(reader.GetOrdinal("cloud_uploaded")) != 0,
            ArchiveSizeBytes = reader.GetInt64(reader.GetOrdinal("archive_size_bytes")),
            RunSummaryQueued = reader.GetInt32(reader.GetOrdinal("run_summary_queued")) != 0,
            ErrorCode = GetNullableString(reader, "error_code"),
            ErrorMessage = GetNullableString(reader, "error_message")
        };
    }

    internal static string? GetNullableString(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>
    /// Both null and text that is not a valid GUID give null here, unlike Id, which is parsed
    /// strictly.
    /// </summary>
    private static Guid? ParseNullableGuid(string? value)
    {
        return Guid.TryParse(value, out var result) ? result : null;
    }

    private static async Task AddColumnIfMissingAsync(
        SqliteConnection connection,
        string columnName,
        string definition,
        CancellationToken cancellationToken)
    {
        await using var info = new SqliteCommand("PRAGMA table_info(backup_jobs);", connection);
        await using var reader = await info.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        await reader.DisposeAsync();

        // columnName and definition are written straight into the SQL text, so only the fixed
        // values passed in by InitializeAsync go through here.
        await using var alter = new SqliteCommand(
            $"ALTER TABLE backup_jobs ADD COLUMN {columnName} {definition};",
            connection);
        await alter.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The value is converted to UTC first, so the output always ends in "Z" and has the same
    /// width. That is what lets the text-ordered SQL queries sort by time.
    /// </summary>
    internal static string ToText(DateTimeOffset value) =>
        value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text with no offset is treated as UTC, and the result is always returned with a zero offset,
    /// which matches what ToText writes.
    /// </summary>
    internal static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
