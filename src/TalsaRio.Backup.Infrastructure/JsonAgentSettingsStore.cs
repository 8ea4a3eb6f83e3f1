/*
 * Reads and writes agent settings as indented JSON with the web serializer defaults (camelCase
 * names, case-insensitive matching) at one fixed full path. Loading returns null when the file is
 * absent and throws when the document deserializes to null. Both load and save call Validate, so
 * invalid settings are neither returned nor written. Saving writes a sibling ".partial" file first
 * and then moves it over the real file.
 */
using System.Text.Json;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Infrastructure;

/// <summary>
/// Stores non-secret local settings as a simple JSON document.
/// </summary>
public sealed class JsonAgentSettingsStore : IAgentSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;

    public JsonAgentSettingsStore(string settingsPath)
    {
        // Resolved once at construction, so a later change of working directory does not move the
        // file.
        _settingsPath = Path.GetFullPath(settingsPath);
    }

    public async Task<AgentSettings?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_settingsPath))
        {
            // A missing file means no settings exist yet and is not treated as an error.
            return null;
        }

        await using FileStream stream = new(_settingsPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        AgentSettings? settings = await JsonSerializer.DeserializeAsync<AgentSettings>(stream, JsonOptions, cancellationToken);
        if (settings is null)
        {
            throw new InvalidDataException("Agent settings файлът е празен или невалиден.");
        }
        settings.Validate();
        return settings;
    }

    public async Task SaveAsync(AgentSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();

        // Creates the parent folder if it is missing, and the ! assumes the full path has a
        // directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);

        // Because the data is written to a side file and then moved, a crash or cancellation
        // during the write leaves the previous settings file intact.
        string temporaryPath = _settingsPath + ".partial";
        try
        {
            await using (FileStream stream = new(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // After a successful move the side file is gone, so the finally block deletes it only
            // when writing or moving failed.
            File.Move(temporaryPath, _settingsPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
