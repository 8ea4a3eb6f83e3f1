/*
 * Records describing the JSON sent to and received from a backup service: an activation request
 * with credentials and device details, an activation response with a device token, and a policy
 * response that may carry a remote command. JsonPropertyName fixes each snake_case key, so the key
 * sent does not depend on the C# property name.
 */
namespace TalsaRio.Backup.Core;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Nested under retention in TelbebexPolicy; if one of these keys is absent in the JSON, its value
/// becomes 0 on deserialization.
/// </summary>
public sealed record TelbebexRetentionPolicy([property: JsonPropertyName("day")] int Day,
    [property: JsonPropertyName("week")] int Week,
    [property: JsonPropertyName("month")] int Month,
    [property: JsonPropertyName("year")] int Year);

/// <summary>
/// When the JSON omits heartbeat_timeout_seconds or client_auth_mode, System.Text.Json uses the
/// constructor defaults of 120 and "local".
/// </summary>
public sealed record TelbebexPolicy([property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("interval_minutes")] int IntervalMinutes,
    [property: JsonPropertyName("retry_interval_minutes")] int RetryIntervalMinutes,
    [property: JsonPropertyName("schedule_times")] IReadOnlyList<string> ScheduleTimes,
    [property: JsonPropertyName("timezone")] string TimeZone,
    [property: JsonPropertyName("retention")] TelbebexRetentionPolicy Retention,
    [property: JsonPropertyName("storage_limit_bytes")] long StorageLimitBytes,
    [property: JsonPropertyName("used_bytes")] long UsedBytes,
    [property: JsonPropertyName("heartbeat_timeout_seconds")] int HeartbeatTimeoutSeconds = 120,
    [property: JsonPropertyName("client_auth_mode")] string ClientAuthMode = "local");

/// <summary>
/// None of these parameters has a default, so a missing key becomes false or null rather than an
/// error.
/// </summary>
public sealed record TelbebexActivationResponse([property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("account")] TelbebexActivationInfo Account,
    [property: JsonPropertyName("policy")] TelbebexPolicy Policy);

/// <summary>
/// An absent remote_command leaves RemoteCommand null, so callers must check it before reading Id
/// or Action.
/// </summary>
public sealed record TelbebexPolicyResponse([property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("account")] TelbebexActivationInfo Account,
    [property: JsonPropertyName("policy")] TelbebexPolicy Policy,
    [property: JsonPropertyName("remote_command")] TelbebexRemoteCommand? RemoteCommand = null);

public sealed record TelbebexRemoteCommand([property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("requested_at")] string RequestedAt);

/// <summary>
/// status binds to a bool, so a string value there fails deserialization.
/// </summary>
public sealed record TelbebexActivationInfo([property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("status")] bool Status);

/// <summary>
/// All six values are strings with no defaults, so each must be supplied when building the request.
/// </summary>
public sealed record TelbebexActivationRequest([property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("device_type")] string DeviceType,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("application_version")] string ApplicationVersion);
