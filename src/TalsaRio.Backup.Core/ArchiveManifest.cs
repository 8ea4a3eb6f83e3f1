/*
 * Immutable record describing one archived database backup: source instance and database, backup
 * file details, timing, verification outcome and application version. Members marked required must
 * be set in the object initializer, init-only setters block later changes, and instances compare
 * by value.
 */
using System;

namespace TalsaRio.Backup.Core;

public sealed record ArchiveManifest
{
    /// <summary>
    /// Defaults to 1 when an initializer leaves it out.
    /// </summary>
    public int FormatVersion { get; init; } = 1;

    public required Guid ArchiveId { get; init; }

    public required string SqlInstance { get; init; }

    public required string DatabaseName { get; init; }

    /// <summary>
    /// Optional, and stays null when not set.
    /// </summary>
    public string? ProductName { get; init; }

    public string? CompanyName { get; init; }

    public string? DatabaseDisplayName { get; init; }

    public required string SqlServerVersion { get; init; }

    public required string BackupType { get; init; }

    public required string BackupFileName { get; init; }

    public required long BackupSizeBytes { get; init; }

    public required string BackupSha256 { get; init; }

    public required DateTimeOffset BackupStartedUtc { get; init; }

    public required DateTimeOffset BackupCompletedUtc { get; init; }

    public required DateTimeOffset ArchiveCreatedUtc { get; init; }

    public required bool VerificationSucceeded { get; init; }

    public required string VerificationMethod { get; init; }

    public required string ApplicationVersion { get; init; }
}
