namespace TalsaRio.Backup.Core;

/// <summary>
/// Lists the verified ZIP archives kept in a local or network archive folder.
/// </summary>
public sealed class LocalArchiveCatalog
{
    private readonly ArchivePackager archivePackager;

    public LocalArchiveCatalog(ArchivePackager archivePackager)
    {
        this.archivePackager = archivePackager;
    }

    /// <summary>
    /// The configured primary folder, else the wizard's default under ProgramData.
    /// </summary>
    public static string ResolveDirectory(BackupPolicySettings settings) =>
        !string.IsNullOrWhiteSpace(settings.LocalArchiveDirectory)
            ? settings.LocalArchiveDirectory
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TalsaRio Backup",
                "archives");

    /// <summary>
    /// Every *.zip below the folder whose manifest reads, newest first; a missing folder gives an
    /// empty list and an unreadable archive is left out.
    /// </summary>
    public async Task<IReadOnlyList<LocalArchiveInfo>> ListAsync(
        string directory,
        CancellationToken cancellationToken = default)
    {
        var archives = new List<LocalArchiveInfo>();
        if (!Directory.Exists(directory))
        {
            return archives;
        }

        foreach (var path in Directory.EnumerateFiles(directory, "*.zip", SearchOption.AllDirectories))
        {
            try
            {
                var manifest = await archivePackager.ReadManifestAsync(path, cancellationToken);
                archives.Add(new LocalArchiveInfo(
                    manifest.ArchiveId,
                    manifest.DatabaseName,
                    Path.GetFileName(path),
                    path,
                    new FileInfo(path).Length,
                    manifest.BackupStartedUtc,
                    manifest.ArchiveCreatedUtc,
                    manifest.ProductName,
                    manifest.CompanyName,
                    manifest.DatabaseDisplayName));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
            }
        }

        return archives.OrderByDescending(archive => archive.BackupStartedUtc).ToArray();
    }
}
