/*
 * Records that define the JSON bodies for uploading log events in batches and for reading the
 * replies to upload, test-email and remote-reset calls. Each property's JsonPropertyName maps it
 * to a snake_case key, so the serialized field names come from these attributes rather than from
 * the C# property names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

/// <summary>
/// Success is nullable so an event can leave its outcome unset, and OccurredAt is a plain string
/// whose format the caller decides.
/// </summary>
public sealed record TelbebexLogEventRequest(
	[property: JsonPropertyName("event_uuid")] string EventUuid,
	[property: JsonPropertyName("occurred_at")] string OccurredAt,
	[property: JsonPropertyName("level")] string Level,
	[property: JsonPropertyName("event_type")] string EventType,
	[property: JsonPropertyName("action")] string Action,
	[property: JsonPropertyName("message")] string Message,
	[property: JsonPropertyName("database_name")] string DatabaseName,
	[property: JsonPropertyName("success")] bool? Success,
	[property: JsonPropertyName("details")] IReadOnlyDictionary<string, string> Details,
	[property: JsonPropertyName("application_version")] string ApplicationVersion);

/// <summary>
/// Events are sent together in one request under the events key.
/// </summary>
public sealed record TelbebexLogBatchRequest(
	[property: JsonPropertyName("events")] IReadOnlyList<TelbebexLogEventRequest> Events);

/// <summary>
/// EmailNotificationSent defaults to null.
/// </summary>
public sealed record TelbebexLogUploadResponse(
	[property: JsonPropertyName("ok")] bool Ok,
	[property: JsonPropertyName("accepted")] int Accepted,
	[property: JsonPropertyName("duplicates")] int Duplicates,
	[property: JsonPropertyName("email_notification_sent")] bool? EmailNotificationSent = null);

public sealed record TelbebexTestEmailResponse(
	[property: JsonPropertyName("ok")] bool Ok,
	[property: JsonPropertyName("sent")] bool Sent);

public sealed record TelbebexRemoteResetResponse(
	[property: JsonPropertyName("ok")] bool Ok,
	[property: JsonPropertyName("deleted")] bool Deleted);
