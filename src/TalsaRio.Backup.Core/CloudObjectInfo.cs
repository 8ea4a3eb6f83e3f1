/*
 * Describes one stored cloud object, whose SHA-256 may be absent.
 */
namespace TalsaRio.Backup.Core;

public sealed record CloudObjectInfo(
    string Key,
    long SizeBytes,
    DateTimeOffset LastModifiedUtc,
    string? Sha256);
