/*
 * Positional record holding an archive path, a backup file path, a hash and the manifest.
 */
namespace TalsaRio.Backup.Core;

public sealed record ExtractedArchive(
    string ArchiveFilePath,
    string BackupFilePath,
    string ArchiveSha256,
    ArchiveManifest Manifest);
