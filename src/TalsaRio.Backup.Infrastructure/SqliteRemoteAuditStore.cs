/*
 * Stores audit events bound for the remote server in a SQLite table and tracks their delivery.
 * InitializeAsync has to run first to create the table and its pending index. After that,
 * EnqueueAsync writes events, GetPendingAsync hands unsent ones to a sender, and MarkSentAsync or
 * MarkDeliveryFailedAsync records the outcome per event ID. Each call opens its own connection and
 * reuses the connection, date and nullable-text helpers of SqliteBackupJobStore, so both stores
 * read and write the file the same way.
 */
using System.Text.Json;
using TalsaRio.Backup.Core;
using Microsoft.Data.Sqlite;

namespace TalsaRio.Backup.Infrastructure;

/// <summary>
/// Queue of audit events for the FenvoRo server, kept in the agent's state.db beside the jobs.
/// </summary>
public sealed class SqliteRemoteAuditStore : IRemoteAuditStore
{
    /// <summary>
    /// Built once by SqliteBackupJobStore.CreateConnectionString. Every method opens a fresh
    /// connection with it.
    /// </summary>
    private readonly string _connectionString;

    public SqliteRemoteAuditStore(string databasePath)
    {
        _connectionString = SqliteBackupJobStore.CreateConnectionString(databasePath);
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Sets WAL journaling on the file. The CREATE statements use IF NOT EXISTS, so calling
        // this again leaves existing rows alone. The index on (sent_utc, occurred_utc) matches the
        // filter and order of the pending query.
        await using var command = new SqliteCommand("""
            PRAGMA journal_mode = WAL;

            CREATE TABLE IF NOT EXISTS remote_audit_events (
                id TEXT PRIMARY KEY NOT NULL,
                occurred_utc TEXT NOT NULL,
                level TEXT NOT NULL,
                event_type TEXT NOT NULL,
                action TEXT NOT NULL,
                message TEXT NOT NULL,
                database_name TEXT NULL,
                success INTEGER NULL,
                details_json TEXT NULL,
                application_version TEXT NOT NULL,
                delivery_attempt INTEGER NOT NULL DEFAULT 0,
                sent_utc TEXT NULL,
                last_delivery_error TEXT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_remote_audit_events_pending
                ON remote_audit_events(sent_utc, occurred_utc);
            """, connection);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task EnqueueAsync(RemoteAuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand("""
            INSERT INTO remote_audit_events (
                id, occurred_utc, level, event_type, action, message, database_name, success,
                details_json, application_version, delivery_attempt, sent_utc, last_delivery_error
            ) VALUES (
                $id, $occurred_utc, $level, $event_type, $action, $message, $database_name, $success,
                $details_json, $application_version, $delivery_attempt, $sent_utc, $last_delivery_error
            );
            """, connection);
        // IDs are stored in the hyphenated "D" format, the same text UpdateAsync matches on and
        // ReadEvent parses. A repeated ID violates the primary key, and the insert fails.
        command.Parameters.AddWithValue("$id", auditEvent.Id.ToString("D"));
        command.Parameters.AddWithValue("$occurred_utc", SqliteBackupJobStore.ToText(auditEvent.OccurredUtc));
        command.Parameters.AddWithValue("$level", auditEvent.Level);
        command.Parameters.AddWithValue("$event_type", auditEvent.EventType);
        command.Parameters.AddWithValue("$action", auditEvent.Action);
        command.Parameters.AddWithValue("$message", auditEvent.Message);
        // Null properties become DBNull, so the columns hold SQL NULL rather than empty text.
        // Success maps true to 1 and false to 0.
        command.Parameters.AddWithValue("$database_name", auditEvent.DatabaseName ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$success", auditEvent.Success is null ? DBNull.Value : auditEvent.Success.Value ? 1 : 0);
        // Details are stored as one JSON object and read back as a string dictionary.
        command.Parameters.AddWithValue(
            "$details_json",
            auditEvent.Details is null ? DBNull.Value : JsonSerializer.Serialize(auditEvent.Details));
        command.Parameters.AddWithValue("$application_version", auditEvent.ApplicationVersion);
        // The attempt count and the delivery fields are written as given, so an event can be
        // enqueued already marked sent or with earlier failures.
        command.Parameters.AddWithValue("$delivery_attempt", auditEvent.DeliveryAttempt);
        command.Parameters.AddWithValue(
            "$sent_utc",
            auditEvent.SentUtc is null ? DBNull.Value : SqliteBackupJobStore.ToText(auditEvent.SentUtc.Value));
        command.Parameters.AddWithValue("$last_delivery_error", auditEvent.LastDeliveryError ?? (object)DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Events not yet sent, oldest first.</summary>
    public Task<IReadOnlyList<RemoteAuditEvent>> GetPendingAsync(int limit, CancellationToken cancellationToken = default) =>
        ReadAsync(
            "SELECT * FROM remote_audit_events WHERE sent_utc IS NULL ORDER BY occurred_utc LIMIT $limit;",
            limit,
            cancellationToken);

    /// <summary>Every event, newest first.</summary>
    public Task<IReadOnlyList<RemoteAuditEvent>> GetRecentAsync(int limit, CancellationToken cancellationToken = default) =>
        ReadAsync(
            "SELECT * FROM remote_audit_events ORDER BY occurred_utc DESC LIMIT $limit;",
            limit,
            cancellationToken);

    /// <summary>
    /// Sets sent_utc to the current time, which drops the event from the pending query, and clears
    /// any earlier error. An ID with no row changes nothing.
    /// </summary>
    public Task MarkSentAsync(IReadOnlyCollection<Guid> eventIds, CancellationToken cancellationToken = default) =>
        UpdateAsync(
            "UPDATE remote_audit_events SET sent_utc = $now, last_delivery_error = NULL WHERE id = $id;",
            eventIds,
            null,
            cancellationToken);

    /// <summary>
    /// Adds one to the attempt count and keeps only the latest error. sent_utc stays null, so the
    /// event is returned again by the next GetPendingAsync.
    /// </summary>
    public Task MarkDeliveryFailedAsync(
        IReadOnlyCollection<Guid> eventIds,
        string error,
        CancellationToken cancellationToken = default) =>
        UpdateAsync(
            """
            UPDATE remote_audit_events
            SET delivery_attempt = delivery_attempt + 1, last_delivery_error = $error
            WHERE id = $id;
            """,
            eventIds,
            error,
            cancellationToken);

    private async Task<IReadOnlyList<RemoteAuditEvent>> ReadAsync(
        string sql,
        int limit,
        CancellationToken cancellationToken)
    {
        // A limit outside 1 to 1000 throws before any connection is opened.
        if (limit is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = new SqliteCommand(sql, connection);
        command.Parameters.AddWithValue("$limit", limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var events = new List<RemoteAuditEvent>();
        // Rows are mapped in the order the SQL returns them.
        while (await reader.ReadAsync(cancellationToken))
        {
            events.Add(ReadEvent(reader));
        }

        return events;
    }

    private async Task UpdateAsync(
        string sql,
        IReadOnlyCollection<Guid> eventIds,
        string? error,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(eventIds);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // All updates share one transaction that is committed after the loop. If an update fails
        // midway, the transaction is disposed uncommitted and no ID is changed. An empty
        // collection commits with nothing changed.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        foreach (var id in eventIds)
        {
            await using var command = new SqliteCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("$id", id.ToString("D"));
            // $now is taken once per ID, so IDs in one call can get slightly different sent times.
            // $error is bound as NULL when no error is given.
            command.Parameters.AddWithValue("$now", SqliteBackupJobStore.ToText(DateTimeOffset.UtcNow));
            command.Parameters.AddWithValue("$error", error ?? (object)DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    private Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken) =>
        SqliteBackupJobStore.OpenConnectionAsync(_connectionString, cancellationToken);

    private static RemoteAuditEvent ReadEvent(SqliteDataReader reader)
    {
        // Success, details and sent time are read as nullable text first, so NULL columns become
        // null properties.
        var success = SqliteBackupJobStore.GetNullableString(reader, "success");
        var details = SqliteBackupJobStore.GetNullableString(reader, "details_json");
        var sent = SqliteBackupJobStore.GetNullableString(reader, "sent_utc");
        // Success is true for any stored value other than "0"; EnqueueAsync writes 1 or 0. Dates
        // are parsed with SqliteBackupJobStore.ParseDate from text written by its ToText.
        return new RemoteAuditEvent
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            OccurredUtc = SqliteBackupJobStore.ParseDate(reader.GetString(reader.GetOrdinal("occurred_utc"))),
            Level = reader.GetString(reader.GetOrdinal("level")),
            EventType = reader.GetString(reader.GetOrdinal("event_type")),
            Action = reader.GetString(reader.GetOrdinal("action")),
            Message = reader.GetString(reader.GetOrdinal("message")),
            DatabaseName = SqliteBackupJobStore.GetNullableString(reader, "database_name"),
            Success = success is null ? null : success != "0",
            Details = details is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(details),
            ApplicationVersion = reader.GetString(reader.GetOrdinal("application_version")),
            DeliveryAttempt = reader.GetInt32(reader.GetOrdinal("delivery_attempt")),
            SentUtc = sent is null ? null : SqliteBackupJobStore.ParseDate(sent),
            LastDeliveryError = SqliteBackupJobStore.GetNullableString(reader, "last_delivery_error")
        };
    }
}
