/*
 * Positional record pairing a backup file and its archive with that archive's manifest.
 */
namespace TalsaRio.Backup.Core;

public sealed record BackupArtifact(
    Guid ArchiveId,
    string DatabaseName,
    string BackupFilePath,
    string ArchiveFilePath,
    long ArchiveSizeBytes,
    string ArchiveSha256,
    ArchiveManifest Manifest);
