/*
 * Carries storage usage and its limit, both counted in bytes as long.
 */
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

public sealed record TelbebexStorageInfo(
    [property: JsonPropertyName("used_bytes")] long UsedBytes,
    [property: JsonPropertyName("limit_bytes")] long LimitBytes);
