/*
 * Writes audit events to a machine-wide SQLite database and reads the latest ones back. Each call
 * creates and initializes a new store, so the database file is the only state the calls share. Any
 * failure is swallowed: recording does nothing and reading returns an empty list.
 */
using System.IO;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;

namespace TalsaRio.Backup.Desktop;

internal static class DesktopAuditLogger
{
    /// <summary>
    /// CommonApplicationData puts the database in one folder that every user account on the machine
    /// shares.
    /// </summary>
    private static readonly string StateDatabasePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "TalsaRio Backup",
        "state.db");

    public static async Task RecordAsync(
        AgentSettings settings,
        string eventType,
        string action,
        string message,
        string level = "information",
        string? databaseName = null,
        bool? success = null,
        IReadOnlyDictionary<string, string>? details = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            var store = new SqliteRemoteAuditStore(StateDatabasePath);
            await store.InitializeAsync();
            // Any level other than "warning" or "error" becomes "information". Text is cut to
            // fixed lengths, so a 5000-character message keeps its first 4000. A blank database
            // name becomes null.
            await store.EnqueueAsync(new RemoteAuditEvent
            {
                Id = Guid.NewGuid(),
                OccurredUtc = DateTimeOffset.UtcNow,
                Level = level is "warning" or "error" ? level : "information",
                EventType = Truncate(eventType, 64),
                Action = Truncate(action, 96),
                Message = Truncate(message, 4000),
                DatabaseName = string.IsNullOrWhiteSpace(databaseName) ? null : Truncate(databaseName, 255),
                Success = success,
                Details = details,
                ApplicationVersion = typeof(DesktopAuditLogger).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"
            });
        }
        catch
        {
            // Local auditing must never prevent an operator or backup-agent action from completing.
        }
    }

    public static async Task<IReadOnlyList<RemoteAuditEvent>> GetRecentAsync(int limit = 250)
    {
        try
        {
            var store = new SqliteRemoteAuditStore(StateDatabasePath);
            await store.InitializeAsync();
            return await store.GetRecentAsync(limit);
        }
        catch
        {
            return Array.Empty<RemoteAuditEvent>();
        }
    }

    /// <summary>
    /// A null value throws here, and the catch in RecordAsync absorbs that.
    /// </summary>
    private static string Truncate(string value, int maximumLength)
        => value.Length <= maximumLength ? value : value[..maximumLength];
}
