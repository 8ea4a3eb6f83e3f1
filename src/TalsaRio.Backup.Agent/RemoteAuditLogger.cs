using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Agent;

/// <summary>
/// The agent's audit trail: events are queued in state.db and later delivered to the FenvoRo
/// server in one batch.
/// </summary>
public sealed class RemoteAuditLogger
{
    private const int DeliveryBatchSize = 100;
    private readonly IRemoteAuditStore _store;

    public RemoteAuditLogger(IRemoteAuditStore store)
    {
        _store = store;
    }

    public async Task RecordAsync(
        string eventType,
        string action,
        string message,
        string level = "information",
        string? databaseName = null,
        bool? success = null,
        IReadOnlyDictionary<string, string>? details = null)
    {
        try
        {
            await _store.EnqueueAsync(new RemoteAuditEvent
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
                ApplicationVersion = ApplicationVersion
            });
        }
        catch
        {
            // Auditing must never stop a backup or the agent loop.
        }
    }

    /// <summary>
    /// Sends the pending events as one batch and marks them sent; a failed delivery is counted on
    /// each event with its error, and the events stay pending for the next cycle.
    /// </summary>
    public async Task DeliverPendingAsync(TelbebexServerClient server, CancellationToken cancellationToken = default)
    {
        var pending = await _store.GetPendingAsync(DeliveryBatchSize, cancellationToken);
        if (pending.Count == 0)
        {
            return;
        }

        var ids = pending.Select(auditEvent => auditEvent.Id).ToArray();
        try
        {
            await server.UploadLogsAsync(
                new TelbebexLogBatchRequest(pending.Select(auditEvent => new TelbebexLogEventRequest(
                    auditEvent.Id.ToString("D"),
                    auditEvent.OccurredUtc.UtcDateTime.ToString("O"),
                    auditEvent.Level,
                    auditEvent.EventType,
                    auditEvent.Action,
                    auditEvent.Message,
                    auditEvent.DatabaseName ?? string.Empty,
                    auditEvent.Success,
                    auditEvent.Details ?? new Dictionary<string, string>(),
                    auditEvent.ApplicationVersion)).ToArray()),
                cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await _store.MarkDeliveryFailedAsync(ids, exception.Message, cancellationToken);
            return;
        }

        await _store.MarkSentAsync(ids, cancellationToken);
    }

    private static string ApplicationVersion =>
        typeof(RemoteAuditLogger).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private static string Truncate(string value, int maximumLength)
        => value.Length <= maximumLength ? value : value[..maximumLength];
}
