/*
 * Empties the agent's local data folder. The constructor accepts only a folder that is not a drive
 * root and whose last path segment is "TalsaRio Backup". ResetAsync then deletes every other entry
 * inside that folder. SQLite connection pools are cleared first.
 */
using TalsaRio.Backup.Core;
using Microsoft.Data.Sqlite;

namespace TalsaRio.Backup.Infrastructure;

/// <summary>Deletes all local agent data, removing the settings file last.</summary>
public sealed class LocalDataResetter
{
    private readonly string _dataDirectory;

    public LocalDataResetter(string dataDirectory)
    {
        _dataDirectory = Path.GetFullPath(dataDirectory);
        // For example, "C:\" has root "C:\", and trimming both gives "C:", so it is rejected.
        // "D:\Data\TalsaRio Backup\" is also rejected, because GetFileName of a path ending in a
        // separator is empty.
        string? root = Path.GetPathRoot(_dataDirectory);
        // Refuses a drive root or any folder not named exactly "TalsaRio Backup", so a bad path
        // cannot wipe unrelated data.
        if (string.Equals(_dataDirectory.TrimEnd(Path.DirectorySeparatorChar), root?.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(_dataDirectory), "TalsaRio Backup", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Невалидна TalsaRio data папка за локално нулиране.", nameof(dataDirectory));
        }
    }

    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_dataDirectory))
        {
            // A folder that does not exist counts as already reset.
            return;
        }

        // Pooled connections can keep database files open, and open files would make the deletes
        // below fail.
        SqliteConnection.ClearAllPools();
        string settingsPath = Path.Combine(_dataDirectory, "agent-settings.json");
        // The entries are collected in full before anything is deleted. Each entry is compared
        // after GetFullPath, ignoring case, so the settings file is excluded however its path is
        // written.
        string[] owned = Directory.EnumerateFileSystemEntries(_dataDirectory)
            .Where(entry => !string.Equals(Path.GetFullPath(entry), settingsPath, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        foreach (string entry in owned)
        {
            // Cancellation is checked only between entries, and anything deleted before it stays
            // deleted.
            cancellationToken.ThrowIfCancellationRequested();
            if (Directory.Exists(entry))
            {
                Directory.Delete(entry, recursive: true);
            }
            else
            {
                File.Delete(entry);
            }
        }

        // If an earlier delete throws, this line is never reached and the settings file survives.
        if (File.Exists(settingsPath))
        {
            File.Delete(settingsPath);
        }

        // All the work above runs synchronously, and this await only completes the async method.
        await Task.CompletedTask;
    }
}
