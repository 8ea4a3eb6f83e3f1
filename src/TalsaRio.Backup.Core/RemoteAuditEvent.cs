/*
 * Immutable record holding one audit event: what happened, to which database and with what
 * outcome, plus delivery-tracking state for attempts, send time and the last error.
 */
using System.Text.Json;

namespace TalsaRio.Backup.Core;

public sealed record RemoteAuditEvent
{
    public required Guid Id { get; init; }
    public required DateTimeOffset OccurredUtc { get; init; }
    public required string Level { get; init; }
    public required string EventType { get; init; }
    public required string Action { get; init; }
    public required string Message { get; init; }
    public string? DatabaseName { get; init; }
    public bool? Success { get; init; }
    public IReadOnlyDictionary<string, string>? Details { get; init; }
    public required string ApplicationVersion { get; init; }
    /// <summary>
    /// Unlike the fields above it is not required, so it defaults to zero when unset.
    /// </summary>
    public int DeliveryAttempt { get; init; }
    public DateTimeOffset? SentUtc { get; init; }
    public string? LastDeliveryError { get; init; }
}
