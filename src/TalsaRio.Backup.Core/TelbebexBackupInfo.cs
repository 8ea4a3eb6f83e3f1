/*
 * Holds one stored backup, binding snake_case JSON keys such as size_bytes to its properties
 * through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

/// <summary>
/// The last three parameters default to null, so those keys may be absent; both timestamps stay
/// unparsed strings.
/// </summary>
public sealed record TelbebexBackupInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("database_name")] string DatabaseName,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("backup_started_at")] string BackupStartedAt,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("product_name")] string? ProductName = null,
    [property: JsonPropertyName("company_name")] string? CompanyName = null,
    [property: JsonPropertyName("database_display_name")] string? DatabaseDisplayName = null);
