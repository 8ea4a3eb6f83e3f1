/*
 * Packs a verified SQL backup and a JSON manifest into a ZIP archive, and reverses this by reading
 * the manifest, checking the backup entry's size and SHA-256 hash against it, and extracting the
 * file. CreateAsync and ExtractAndValidateAsync both write to a sibling .partial file, move it
 * into place only after every step succeeds, and otherwise delete it in a finally block. Both
 * directions share one set of JSON options and one private manifest reader, so anything
 * CreateAsync writes must pass that reader's checks. The static helpers build sanitized, readable
 * archive and directory names from a database name, an optional company name and a timestamp.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

public sealed class ArchivePackager
{
    /// <summary>
    /// Formatted with the invariant culture, so the separators are always dots and an underscore,
    /// never a colon.
    /// </summary>
    private const string TelbebexTimestampFormat = "dd.MM.yyyy_HH.mm";
    /// <summary>
    /// SanitizeFileName replaces each of these characters, and any control character, with an
    /// underscore.
    /// </summary>
    private static readonly HashSet<char> WindowsInvalidFileNameCharacters =
        new(@"<>:""/\|?*");

    /// <summary>
    /// Web defaults write camelCase property names and match them case-insensitively on read.
    /// manifest.json is written and read with this same instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Rejects unverified or missing backups, then hashes the raw .bak file for the manifest. After
    /// writing the archive it hashes the finished ZIP, so the returned artifact describes the exact
    /// bytes on disk.
    /// </summary>
    public async Task<BackupArtifact> CreateAsync(
        CreateArchiveRequest request,
        string destinationArchivePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (!request.VerificationSucceeded)
        {
            throw new InvalidOperationException(
                "Не може да се опакова непроверен SQL backup.");
        }

        if (!File.Exists(request.BackupFilePath))
        {
            throw new FileNotFoundException(
                "SQL backup файлът не е намерен.",
                request.BackupFilePath);
        }

        // The path is resolved to a full path first, so a bare file name gives the current
        // directory; only a root path gives null.
        var destinationDirectory = Path.GetDirectoryName(
            Path.GetFullPath(destinationArchivePath));

        if (destinationDirectory is null)
        {
            throw new ArgumentException(
                "Невалиден път за ZIP архива.",
                nameof(destinationArchivePath));
        }

        Directory.CreateDirectory(destinationDirectory);

        var backupFile = new FileInfo(request.BackupFilePath);
        var backupSha256 = await ComputeSha256Async(
            request.BackupFilePath,
            cancellationToken);
        var archiveId = Guid.NewGuid();
        // The entry is named after the destination archive, not the source backup: a destination
        // of Sales.zip gives the entry Sales.bak. This satisfies the reader's rule that the name
        // is a bare file name ending in .bak.
        var backupFileName = SanitizeFileName(
            Path.GetFileNameWithoutExtension(destinationArchivePath)) + ".bak";
        var applicationVersion = Assembly.GetEntryAssembly()?.GetName().Version
            ?.ToString()
            ?? "development";

        // VerificationSucceeded can be hard-coded to true because the guard above already rejected
        // unverified requests. The reader refuses any manifest where it is false.
        var manifest = new ArchiveManifest
        {
            ArchiveId = archiveId,
            SqlInstance = request.SqlInstance,
            DatabaseName = request.DatabaseName,
            ProductName = request.ProductName,
            CompanyName = request.CompanyName,
            DatabaseDisplayName = request.DatabaseDisplayName,
            SqlServerVersion = request.SqlServerVersion,
            BackupType = "FULL_COPY_ONLY",
            BackupFileName = backupFileName,
            BackupSizeBytes = backupFile.Length,
            BackupSha256 = backupSha256,
            BackupStartedUtc = request.BackupStartedUtc,
            BackupCompletedUtc = request.BackupCompletedUtc,
            ArchiveCreatedUtc = DateTimeOffset.UtcNow,
            VerificationSucceeded = true,
            VerificationMethod = request.VerificationMethod,
            ApplicationVersion = applicationVersion
        };

        // A leftover .partial file is deleted first because FileMode.CreateNew below throws if the
        // file already exists.
        var temporaryPath = destinationArchivePath + ".partial";

        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }

        try
        {
            // leaveOpen is true, so the ZipArchive is disposed first and writes its central
            // directory before the stream is flushed and closed. File.Move runs only after both
            // are closed.
            await using (var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 1024 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            using (var archive = new ZipArchive(
                output,
                ZipArchiveMode.Create,
                leaveOpen: true))
            {
                // Create mode allows only one open entry at a time, so the backup entry is fully
                // written and closed before the manifest entry is created.
                var backupEntry = archive.CreateEntry(
                    backupFileName,
                    CompressionLevel.SmallestSize);

                await using (var source = new FileStream(
                    request.BackupFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1024 * 1024,
                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                await using (var entryStream = backupEntry.Open())
                {
                    await source.CopyToAsync(
                        entryStream,
                        bufferSize: 1024 * 1024,
                        cancellationToken);
                }

                var manifestEntry = archive.CreateEntry(
                    "manifest.json",
                    CompressionLevel.Optimal);

                await using (var manifestStream = manifestEntry.Open())
                {
                    await JsonSerializer.SerializeAsync(
                        manifestStream,
                        manifest,
                        JsonOptions,
                        cancellationToken);
                }
            }

            // After a successful move the .partial path no longer exists, so the finally block
            // deletes it only after a failure or cancellation.
            File.Move(temporaryPath, destinationArchivePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        var archiveInfo = new FileInfo(destinationArchivePath);
        var archiveSha256 = await ComputeSha256Async(
            destinationArchivePath,
            cancellationToken);

        return new BackupArtifact(
            archiveId,
            request.DatabaseName,
            request.BackupFilePath,
            destinationArchivePath,
            ArchiveSizeBytes: archiveInfo.Length,
            ArchiveSha256: archiveSha256,
            manifest);
    }

    /// <summary>
    /// Hashes the whole archive, then validates the manifest and compares the .bak entry's
    /// uncompressed length with the recorded size before extracting anything. The entry is
    /// extracted to a .partial file and moved to its final name only if its SHA-256 matches the
    /// manifest.
    /// </summary>
    public async Task<ExtractedArchive> ExtractAndValidateAsync(
        string archivePath,
        string destinationDirectory,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException("Архивът не е намерен.", archivePath);
        }

        Directory.CreateDirectory(destinationDirectory);

        var archiveSha256 = await ComputeSha256Async(archivePath, cancellationToken);

        await using var source = new FileStream(
            archivePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: false);
        var manifest = await ReadManifestAsync(archive, cancellationToken);

        // This name has already passed the reader's check that it is a bare file name ending in
        // .bak, so Path.Combine joins it directly under destinationDirectory.
        var backupEntry = archive.GetEntry(manifest.BackupFileName)
            ?? throw new InvalidDataException(
                "Описаният в manifest-а `.bak` файл липсва.");

        if (backupEntry.Length != manifest.BackupSizeBytes)
        {
            throw new InvalidDataException(
                "Размерът на `.bak` файла не съвпада с manifest-а.");
        }

        var destinationPath = Path.Combine(
            destinationDirectory,
            manifest.BackupFileName);
        // FileMode.Create below overwrites any stale .partial file.
        var partialPath = destinationPath + ".partial";

        try
        {
            await using (var entryStream = backupEntry.Open())
            await using (var output = new FileStream(
                partialPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await entryStream.CopyToAsync(
                    output,
                    bufferSize: 1024 * 1024,
                    cancellationToken);
            }

            var actualSha256 = await ComputeSha256Async(partialPath, cancellationToken);

            // The comparison ignores case, so a manifest hash in uppercase hex still matches the
            // lowercase output of ComputeSha256Async. On a mismatch the move is skipped and the
            // finally block deletes the .partial file, leaving any existing file at
            // destinationPath untouched.
            if (!string.Equals(
                actualSha256,
                manifest.BackupSha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "SHA-256 проверката на `.bak` файла е неуспешна.");
            }

            File.Move(partialPath, destinationPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }

        return new ExtractedArchive(
            ArchiveFilePath: archivePath,
            BackupFilePath: destinationPath,
            ArchiveSha256: archiveSha256,
            manifest);
    }

    /// <summary>
    /// Opens the archive only to read its manifest entry, with a 64 KB buffer instead of the 1 MB
    /// used elsewhere.
    /// </summary>
    public async Task<ArchiveManifest> ReadManifestAsync(
        string archivePath,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException("Архивът не е намерен.", archivePath);
        }

        await using var source = new FileStream(
            archivePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: false);
        return await ReadManifestAsync(archive, cancellationToken);
    }

    /// <summary>
    /// Both public readers go through this method, so every manifest must exist, deserialize, have
    /// FormatVersion 1 and have VerificationSucceeded set to true.
    /// </summary>
    private static async Task<ArchiveManifest> ReadManifestAsync(
        ZipArchive archive,
        CancellationToken cancellationToken)
    {
        var manifestEntry = archive.GetEntry("manifest.json")
            ?? throw new InvalidDataException("В ZIP архива липсва manifest.json.");

        await using var manifestStream = manifestEntry.Open();
        var manifest = await JsonSerializer.DeserializeAsync<ArchiveManifest>(
            manifestStream,
            JsonOptions,
            cancellationToken);

        if (manifest is null
            || manifest.FormatVersion != 1
            || !manifest.VerificationSucceeded)
        {
            throw new InvalidDataException(
                "Архивът е с неподдържан или непроверен manifest.");
        }

        // A name that differs from its own Path.GetFileName result contains a directory part, such
        // as sub/x.bak, and is rejected. A name not ending in .bak, in any letter case, is also
        // rejected.
        if (manifest.BackupFileName != Path.GetFileName(manifest.BackupFileName)
            || !manifest.BackupFileName.EndsWith(
                ".bak",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Невалидно име на backup файла в manifest-а.");
        }

        return manifest;
    }

    /// <summary>
    /// Streams the file through SHA-256 without loading all of it into memory. The result is 64
    /// lowercase hex characters.
    /// </summary>
    public static async Task<string> ComputeSha256Async(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Replaces each forbidden or control character with an underscore, then trims leading and
    /// trailing spaces and dots; for example, " My:Db. " becomes "My_Db". A result that is blank
    /// falls back to "database", so the returned name is never empty.
    /// </summary>
    public static string SanitizeFileName(string value)
    {
        var sanitized = new string(value
            .Select(character =>
                WindowsInvalidFileNameCharacters.Contains(character) || char.IsControl(character)
                    ? '_'
                    : character)
            .ToArray())
            .Trim(' ', '.');

        return string.IsNullOrWhiteSpace(sanitized) ? "database" : sanitized;
    }

    /// <summary>
    /// Обновява структурата на показваното име във файловете за четимост,
    /// без да променя изходната база или техническото име на архива.
    /// За тази дата форматът е: Име на продукта - дд.мм.гггг_чч.мм.
    /// </summary>
    public static string BuildTelbebexArchiveFileName(
        string databaseName,
        DateTimeOffset localTimestamp,
        string? qualifier = null)
        => BuildTelbebexArchiveFileName(
            databaseName,
            companyName: null,
            localTimestamp,
            qualifier);

    /// <summary>
    /// Имената на Telbebex продуктовите бази носят съкратение на продукта и
    /// случайно генериран десетцифрен номер, от който не може да се разбере коя
    /// компания е вътре. Затова файловите и папковите имена получават
    /// човекочитаем продукт, а компанията идва от външен източник, когато съществува нормализирана връзка.
    /// </summary>
    public static string BuildTelbebexArchiveFileName(
        string databaseName,
        string? companyName,
        DateTimeOffset localTimestamp,
        string? qualifier = null)
    {
        // An unrecognised prefix returns the whole database name, so Ledger_X stays Ledger_X.
        var productName = GetTelbebexProductName(databaseName);
        var displayName = SanitizeFileName(productName);
        var normalizedCompanyName = companyName?.Trim();

        // Follows the same rule as NormalizeCompanyName: the company is appended only when it is
        // non-blank and, ignoring case, differs from both the database name and the product name.
        if (!string.IsNullOrWhiteSpace(normalizedCompanyName)
            && !string.Equals(
                normalizedCompanyName,
                databaseName,
                StringComparison.OrdinalIgnoreCase)
            && !string.Equals(
                normalizedCompanyName,
                productName,
                StringComparison.OrdinalIgnoreCase))
        {
            displayName += $" - {SanitizeFileName(normalizedCompanyName)}";
        }

        // Each field is zero-padded, so 9:05 gives 09.05 in the time part. A full result looks
        // like "Ledger_X - Beta - <timestamp> - manual.zip".
        displayName += $" - {localTimestamp.ToString(
            TelbebexTimestampFormat,
            CultureInfo.InvariantCulture)}";

        if (!string.IsNullOrWhiteSpace(qualifier))
        {
            displayName += $" - {SanitizeFileName(qualifier)}";
        }

        return displayName + ".zip";
    }

    public static string GetTelbebexProductName(string databaseName)
    {
        // Takes the trimmed text before the first underscore, or the whole trimmed name if there
        // is no underscore. If no prefix matches, the method returns the full, untrimmed database
        // name.
        var prefix = databaseName.Split('_', 2, StringSplitOptions.TrimEntries)[0];

        if (prefix.Equals("InvoicePro", StringComparison.OrdinalIgnoreCase))
        {
            return "Invoice Pro";
        }

        if (prefix.Equals("DeltaPro", StringComparison.OrdinalIgnoreCase))
        {
            return "Delta Pro";
        }

        if (prefix.Equals("WarehousePro", StringComparison.OrdinalIgnoreCase))
        {
            return "Warehouse Pro";
        }

        if (prefix.Equals("TRZPro", StringComparison.OrdinalIgnoreCase)
            || prefix.Equals("TrzPro", StringComparison.OrdinalIgnoreCase))
        {
            return "TRZ Pro";
        }

        return databaseName;
    }

    /// <summary>
    /// Returns the trimmed company name, or null when it is blank or matches the database name or
    /// the derived product name, ignoring case.
    /// </summary>
    public static string? NormalizeCompanyName(string databaseName, string? companyName)
    {
        var productName = GetTelbebexProductName(databaseName);
        var normalized = companyName?.Trim();

        return !string.IsNullOrWhiteSpace(normalized)
            && !string.Equals(normalized, databaseName, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(normalized, productName, StringComparison.OrdinalIgnoreCase)
            ? normalized
            : null;
    }

    public static string BuildDatabaseDisplayName(string databaseName, string? companyName)
    {
        var productName = GetTelbebexProductName(databaseName);
        var normalized = NormalizeCompanyName(databaseName, companyName);

        // Joins the parts with an em dash; BuildDatabaseDirectoryName turns this separator back
        // into a plain hyphen.
        return normalized is null ? productName : productName + " — " + normalized;
    }

    /// <summary>
    /// Uses a non-blank databaseDisplayName if there is one; otherwise it uses the given or derived
    /// product name plus the normalized company. If the sanitized label equals the sanitized
    /// database name, ignoring case, only the database name is returned. Otherwise both are
    /// returned; for example, product Ledger, company Beta and database Ledger_X give "Ledger -
    /// Beta (Ledger_X)".
    /// </summary>
    public static string BuildDatabaseDirectoryName(
        string databaseName,
        string? productName,
        string? companyName,
        string? databaseDisplayName)
    {
        var normalizedCompanyName = NormalizeCompanyName(databaseName, companyName);
        var rawDisplayName = !string.IsNullOrWhiteSpace(databaseDisplayName)
            ? databaseDisplayName.Trim().Replace(" — ", " - ", StringComparison.Ordinal)
            : normalizedCompanyName is null
                ? string.IsNullOrWhiteSpace(productName)
                    ? GetTelbebexProductName(databaseName)
                    : productName.Trim()
                : string.IsNullOrWhiteSpace(productName)
                    ? GetTelbebexProductName(databaseName) + " - " + normalizedCompanyName
                    : productName.Trim() + " - " + normalizedCompanyName;
        var displayName = SanitizeFileName(rawDisplayName);
        var technicalName = SanitizeFileName(databaseName);

        return string.Equals(displayName, technicalName, StringComparison.OrdinalIgnoreCase)
            ? technicalName
            : $"{displayName} ({technicalName})";
    }
}
