/*
 * Binds a backup-listing reply: the ok flag, every backup entry and the storage usage totals.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

public sealed record TelbebexBackupsResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("backups")] IReadOnlyList<TelbebexBackupInfo> Backups,
    [property: JsonPropertyName("storage")] TelbebexStorageInfo Storage);
