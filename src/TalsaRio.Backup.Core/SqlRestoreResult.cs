/*
 * Immutable outcome of a database restore: online state, physical files, completion time.
 */
namespace TalsaRio.Backup.Core;

public sealed record SqlRestoreResult(
    string DatabaseName,
    bool IsOnline,
    IReadOnlyList<string> PhysicalFiles,
    DateTimeOffset CompletedUtc);
