/*
 * Describes one local archive file; the product, company and display names are optional and
 * default to null.
 */
namespace TalsaRio.Backup.Core;

public sealed record LocalArchiveInfo(
    Guid ArchiveId,
    string DatabaseName,
    string FileName,
    string FilePath,
    long SizeBytes,
    DateTimeOffset BackupStartedUtc,
    DateTimeOffset CreatedUtc,
    string? ProductName = null,
    string? CompanyName = null,
    string? DatabaseDisplayName = null);
