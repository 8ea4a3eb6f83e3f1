/*
 * Holds one backup job's state as an immutable record; required members must be set in the object
 * initializer, and an updated state can only be made as a new copy, such as by a with-expression,
 * because every property is init-only.
 */
namespace TalsaRio.Backup.Core;

public sealed record BackupJobRecord
{
    public required Guid Id { get; init; }
    public Guid? RunId { get; init; }
    public required string SqlInstance { get; init; }
    public required string DatabaseName { get; init; }
    public required BackupJobStatus Status { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required DateTimeOffset UpdatedUtc { get; init; }
    /// <summary>
    /// Attempt, ArchiveSizeBytes and the flags are not required, so they default to zero or false
    /// when left out.
    /// </summary>
    public int Attempt { get; init; }
    public string? LocalArchivePath { get; init; }
    public string? PrimaryArchivePath { get; init; }
    public string? SecondaryArchivePath { get; init; }
    public string? SecondaryArchiveError { get; init; }
    public string? CloudObjectKey { get; init; }
    public bool CloudUploaded { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public bool RunSummaryQueued { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}
