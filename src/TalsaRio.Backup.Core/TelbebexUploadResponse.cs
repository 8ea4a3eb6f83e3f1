/*
 * Binds an upload reply carrying the stored backup and the storage totals.
 */
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

/// <summary>
/// Duplicate defaults to false when the reply omits it.
/// </summary>
public sealed record TelbebexUploadResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("backup")] TelbebexBackupInfo Backup,
    [property: JsonPropertyName("storage")] TelbebexStorageInfo Storage,
    [property: JsonPropertyName("duplicate")] bool Duplicate = false);
