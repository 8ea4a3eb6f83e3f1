/*
 * Immutable record holding an alert's key, title, message and critical flag, compared by value.
 */
namespace TalsaRio.Backup.Desktop;

public sealed record StorageAlertEventArgs(string Key, string Title, string Message, bool IsCritical);
