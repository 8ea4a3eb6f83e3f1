/*
 * Defines the JSON contract for asking that a list of archive directories be probed, optionally
 * with network credentials, and for reporting the outcome. Both records carry a requestId, so a
 * result can be paired with its request.
 */
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

public sealed record ArchiveDirectoryProbeRequest
{
    [JsonPropertyName("requestId")]
    public required Guid RequestId { get; init; }

    [JsonPropertyName("createdUtc")]
    public required DateTimeOffset CreatedUtc { get; init; }

    /// <summary>
    /// Required, so every request must set a list, though the code allows it to be empty.
    /// </summary>
    [JsonPropertyName("directories")]
    public required IReadOnlyList<string> Directories { get; init; }

    [JsonPropertyName("networkUserName")]
    public string? NetworkUserName { get; init; }

    [JsonPropertyName("protectedNetworkSharePassword")]
    public string? ProtectedNetworkSharePassword { get; init; }
}

public sealed record ArchiveDirectoryProbeResult
{
    [JsonPropertyName("requestId")]
    public required Guid RequestId { get; init; }

    [JsonPropertyName("completedUtc")]
    public required DateTimeOffset CompletedUtc { get; init; }

    /// <summary>
    /// The outcome is a single flag, with Message as the only detail.
    /// </summary>
    [JsonPropertyName("success")]
    public required bool Success { get; init; }

    [JsonPropertyName("message")]
    public required string Message { get; init; }
}
