/*
 * Parses the command line, runs one handler per command, and reports each result as indented
 * camelCase JSON. Results go to stdout; failures go to stderr with exit code 1, or 2 on
 * cancellation. Handlers build SQL connection options from flags and a password environment
 * variable through CreateConnection, and S3 storage from flags and credential environment
 * variables through CreateCloudStorage, so secrets never come from arguments. Backup, verify and
 * restore handlers stage or extract files, verify them with RESTORE VERIFYONLY and remove
 * temporary files in finally blocks. Cloud writes are followed by a remote size and SHA-256 check.
 * One Ctrl+C-driven CancellationTokenSource feeds every async call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;
using TalsaRio.Backup.SqlServer;

namespace TalsaRio.Backup.Cli;

internal static class Program
{
    /// <summary>
    /// Web defaults give camelCase property names. WriteJson and WriteError share this instance, so
    /// stdout and stderr use the same indented format.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        // The source is disposed when Main returns. The Ctrl+C handler below captures it, so
        // cancellation reaches whichever handler is running.
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Setting Cancel keeps the process alive after Ctrl+C. The token can then be observed
            // and every finally block (temp folders, the .bak file, the cloud probe) still runs
            // before the run ends through the exit-code-2 branch.
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };

        try
        {
            // Parsing sits inside the try, so malformed arguments also end as a JSON error with
            // exit code 1 rather than an unhandled exception.
            var parsedArguments = CliArguments.Parse(args);
            // Help is accepted both as the command and as a flag. It is checked before
            // EnsureWindows, so help text prints on any operating system.
            if (parsedArguments.Command is "help" || parsedArguments.Has("help"))
            {
                PrintHelp();
                return 0;
            }

            // Every other command, including an unknown one, first requires Windows. An unknown
            // name falls to the discard arm, whose ArgumentException is caught below and reported
            // with exit code 1.
            EnsureWindows();
            return parsedArguments.Command switch
            {
                "discover" => await DiscoverAsync(cancellation.Token),
                "configure" => await ConfigureAgentAsync(parsedArguments, cancellation.Token),
                "info" => await ShowInfoAsync(parsedArguments, cancellation.Token),
                "list" => await ListDatabasesAsync(parsedArguments, cancellation.Token),
                "backup" => await BackupAsync(parsedArguments, cancellation.Token),
                "verify" => await VerifyAsync(parsedArguments, cancellation.Token),
                "restore-new" => await RestoreAsNewAsync(parsedArguments, cancellation.Token),
                "restore-in-place" => await RestoreInPlaceAsync(parsedArguments, cancellation.Token),
                "cloud-upload" => await CloudUploadAsync(parsedArguments, cancellation.Token),
                "cloud-download" => await CloudDownloadAsync(parsedArguments, cancellation.Token),
                "cloud-list" => await CloudListAsync(parsedArguments, cancellation.Token),
                _ => throw new ArgumentException($"Непозната команда `{parsedArguments.Command}`. Използвайте `help`.")
            };
        }
        catch (OperationCanceledException)
        {
            // This catch must stay above the general one. OperationCanceledException is an
            // Exception and would otherwise be reported as a plain failure with exit code 1.
            WriteError("cancelled", "Операцията е прекратена.");
            return 2;
        }
        catch (Exception exception)
        {
            // The error code is the exception's type name. For example, a non-numeric --retention
            // is reported as ArgumentException with the message from ParseInt.
            WriteError(exception.GetType().Name, exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Discovery needs no connection arguments; the instance list is serialized as returned.
    /// </summary>
    private static async Task<int> DiscoverAsync(CancellationToken cancellationToken)
    {
        var discovery = new SqlServerInstanceDiscovery();
        var instances = await discovery.DiscoverAsync(cancellationToken);
        WriteJson(new { ok = true, instances });
        return 0;
    }

    /// <summary>
    /// Checks the SQL connection and the database selection first, then runs a full cloud probe,
    /// and only then writes the settings file. A bad connection or a bad selection therefore fails
    /// before any cloud traffic, and a saved file always refers to cloud storage that passed the
    /// probe.
    /// </summary>
    private static async Task<int> ConfigureAgentAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var connection = CreateConnection(args);
        var provider = new SqlServerBackupProvider();
        var server = await provider.GetServerDetailsAsync(connection, cancellationToken);
        var availableDatabases = await provider.ListDatabasesAsync(connection, cancellationToken);
        // The list is parsed even without --selected-only. It is then stored as SelectedDatabases
        // and checked against the server in both scopes.
        var selectedDatabases = ParseDatabaseList(args.Get("database-list"));
        // Scope defaults to all user databases; --selected-only narrows it to the list and makes
        // that list mandatory.
        var includeAll = !args.Has("selected-only");
        if (!includeAll && selectedDatabases.Count == 0)
        {
            throw new ArgumentException("`--selected-only` изисква `--database-list \"db1;db2\"`.");
        }

        // The case-insensitive set matches ParseDatabaseList's case-insensitive de-duplication. A
        // selection "sales" therefore matches a server database named "Sales".
        var availableNames = availableDatabases.Select(database => database.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each selected name absent from ListDatabasesAsync's result is collected, so one error
        // lists every unknown name at once.
        var missingSelections = selectedDatabases.Where(name => !availableNames.Contains(name)).ToArray();
        if (missingSelections.Length > 0)
        {
            throw new InvalidOperationException(
                $"Избраните бази не са намерени като ONLINE user databases: {string.Join(", ", missingSelections)}");
        }

        // Defaults are 1440 minutes between runs and 7 retained backups per database; a supplied
        // value is used exactly as parsed.
        var intervalMinutes = ParseInt(args.Get("interval-minutes"), defaultValue: 1440, "interval-minutes");
        var retention = ParseInt(args.Get("retention"), defaultValue: 7, "retention");
        // Both defaults live under a "staging" folder and a settings file in a product folder
        // inside common application data. GetFullPath turns a relative --staging or --config into
        // an absolute path before it is saved.
        var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var staging = Path.GetFullPath(args.Get("staging")
            ?? Path.Combine(commonApplicationData, "TalsaRio Backup", "staging"));
        var settingsPath = Path.GetFullPath(args.Get("config")
            ?? Path.Combine(commonApplicationData, "TalsaRio Backup", "agent-settings.json"));
        // Only an unset variable is rejected here. CreateCloudStorage, used by the other cloud
        // commands, also rejects empty or whitespace values.
        var accessKeyEnvironmentVariable = args.Get("access-key-env") ?? "TALSARIO_BACKUP_S3_ACCESS_KEY";
        var secretKeyEnvironmentVariable = args.Get("secret-key-env") ?? "TALSARIO_BACKUP_S3_SECRET_KEY";
        var accessKey = Environment.GetEnvironmentVariable(accessKeyEnvironmentVariable)
            ?? throw new InvalidOperationException($"Липсва `{accessKeyEnvironmentVariable}`.");
        var secretKey = Environment.GetEnvironmentVariable(secretKeyEnvironmentVariable)
            ?? throw new InvalidOperationException($"Липсва `{secretKeyEnvironmentVariable}`.");

        // The options are built directly rather than through CreateCloudStorage because the raw
        // keys are also needed below for protection.
        var cloudOptions = new S3CloudStorageOptions(
            args.Require("endpoint"),
            args.Require("region"),
            args.Require("bucket"),
            accessKey,
            secretKey,
            args.Get("prefix") ?? string.Empty);
        // The probe must pass before anything is saved; any failure throws and leaves no settings
        // file.
        await TestCloudRoundTripAsync(cloudOptions, cancellationToken);

        // The same protector encrypts the SQL password and both cloud keys, so the settings object
        // holds only protected forms of each secret.
        var protector = new DpapiSecretProtector();
        var settings = new AgentSettings
        {
            Sql = new SqlAgentSettings
            {
                Server = connection.Server,
                AuthenticationMode = connection.AuthenticationMode,
                UserName = connection.UserName,
                ProtectedPassword = connection.Password is null ? null : protector.Protect(connection.Password),
                Encrypt = connection.Encrypt,
                TrustServerCertificate = connection.TrustServerCertificate
            },
            Cloud = new CloudAgentSettings
            {
                ServiceUrl = cloudOptions.ServiceUrl,
                Region = cloudOptions.Region,
                BucketName = cloudOptions.BucketName,
                Prefix = cloudOptions.Prefix,
                ProtectedAccessKey = protector.Protect(accessKey),
                ProtectedSecretKey = protector.Protect(secretKey)
            },
            Backup = new BackupPolicySettings
            {
                IncludeAllUserDatabases = includeAll,
                SelectedDatabases = selectedDatabases,
                IntervalMinutes = intervalMinutes,
                RetentionPerDatabase = retention,
                StagingDirectory = staging
            }
        };

        // Saving is the last step that can fail; every check has already passed when this line
        // runs.
        await new JsonAgentSettingsStore(settingsPath).SaveAsync(settings, cancellationToken);
        // The output echoes the stored configuration without any secret. verified is a literal
        // true because reaching this line means TestCloudRoundTripAsync returned without throwing.
        WriteJson(new
        {
            ok = true,
            settingsPath,
            server,
            scope = includeAll ? "all-user-databases" : "selected-only",
            selectedDatabases,
            intervalMinutes,
            retentionPerDatabase = retention,
            staging,
            cloud = new
            {
                endpoint = cloudOptions.ServiceUrl,
                region = cloudOptions.Region,
                bucket = cloudOptions.BucketName,
                prefix = cloudOptions.Prefix,
                verified = true
            }
        });

        return 0;
    }

    /// <summary>
    /// Reads server details only; nothing is written to the server.
    /// </summary>
    private static async Task<int> ShowInfoAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var provider = new SqlServerBackupProvider();
        var details = await provider.GetServerDetailsAsync(CreateConnection(args), cancellationToken);
        WriteJson(new { ok = true, server = details });
        return 0;
    }

    /// <summary>
    /// Uses the display-name variant of the database listing, unlike configure, which validates
    /// names against ListDatabasesAsync.
    /// </summary>
    private static async Task<int> ListDatabasesAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var provider = new SqlServerBackupProvider();
        var connection = CreateConnection(args);
        var details = await provider.GetServerDetailsAsync(connection, cancellationToken);
        var databases = await provider.ListDatabasesWithDisplayNamesAsync(connection, cancellationToken);
        WriteJson(new { ok = true, server = details, databases });
        return 0;
    }

    /// <summary>
    /// Fetches the display name and server details, then writes a .bak to staging, verifies it, and
    /// packages it into a zip archive in the output folder. An upload and a remote check can
    /// follow. The .bak is removed in finally.
    /// </summary>
    private static async Task<int> BackupAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var connection = CreateConnection(args);
        var database = args.Require("database");
        var destinationDirectory = Path.GetFullPath(args.Require("output"));
        // Without --staging the temporary .bak is written next to the final archive.
        var stagingDirectory = Path.GetFullPath(args.Get("staging") ?? destinationDirectory);
        Directory.CreateDirectory(destinationDirectory);
        Directory.CreateDirectory(stagingDirectory);

        // The sanitized name is used only for file and key names. The raw database name is passed
        // to SQL Server and to the archive naming.
        var safeName = ArchivePackager.SanitizeFileName(database);
        // Local time names the archive file, while the manifest receives UTC start and finish
        // times.
        var localTimestamp = DateTimeOffset.Now;
        // For database "Sales" the result is "Sales__" followed by 32 hex digits and ".bak". The
        // GUID keeps concurrent runs in the same staging folder from colliding.
        var backupPath = Path.Combine(stagingDirectory, $"{safeName}__{Guid.NewGuid():N}.bak");
        var provider = new SqlServerBackupProvider();
        var databaseDisplayName = await provider.GetDatabaseDisplayNameAsync(
            connection,
            database,
            cancellationToken);
        var archivePath = Path.Combine(
            destinationDirectory,
            ArchivePackager.BuildTelbebexArchiveFileName(database, databaseDisplayName, localTimestamp));
        var details = await provider.GetServerDetailsAsync(connection, cancellationToken);
        // Taken after the metadata queries, so the manifest's start-to-finish span covers only
        // backup and verification.
        var startedUtc = DateTimeOffset.UtcNow;

        try
        {
            await provider.CreateFullBackupAsync(connection, database, backupPath, cancellationToken);
            // A failed verification throws before any archive is created; the finally block still
            // deletes the .bak.
            await provider.VerifyBackupAsync(connection, backupPath, cancellationToken);
            var finishedUtc = DateTimeOffset.UtcNow;
            // VerificationSucceeded is hard-coded because this line is reached only when
            // VerifyBackupAsync returned normally.
            var artifact = await new ArchivePackager().CreateAsync(
                new CreateArchiveRequest(
                    connection.Server,
                    database,
                    details.ProductVersion,
                    backupPath,
                    startedUtc,
                    finishedUtc,
                    VerificationSucceeded: true,
                    "RESTORE VERIFYONLY"),
                archivePath,
                cancellationToken);

            // Both fields stay null without --upload and are serialized as null.
            string? cloudObjectKey = null;
            bool? cloudVerified = null;
            if (args.Has("upload"))
            {
                // The default key is "databases/<sanitized name>/<archive file name>". An explicit
                // --cloud-key replaces it unchanged.
                cloudObjectKey = args.Get("cloud-key")
                    ?? $"databases/{safeName}/{Path.GetFileName(artifact.ArchiveFilePath)}";

                // The storage object is disposed at the end of this if block, before the JSON is
                // written.
                using var cloud = CreateCloudStorage(args);
                await cloud.UploadAsync(
                    artifact.ArchiveFilePath,
                    cloudObjectKey,
                    artifact.ArchiveSha256,
                    cancellationToken);
                // Checks the remote object against the local archive's size and SHA-256.
                var verified = await cloud.VerifyAsync(
                    cloudObjectKey,
                    artifact.ArchiveSizeBytes,
                    artifact.ArchiveSha256,
                    cancellationToken);
                cloudVerified = verified;
                if (!verified)
                {
                    // A failed remote check fails the whole command with exit code 1; the local
                    // archive stays in the output folder.
                    throw new InvalidDataException("Cloud upload-ът е завършил, но remote size/SHA-256 проверката е неуспешна.");
                }
            }

            WriteJson(new
            {
                ok = true,
                archiveId = artifact.ArchiveId,
                database = artifact.DatabaseName,
                archivePath = artifact.ArchiveFilePath,
                archiveSizeBytes = artifact.ArchiveSizeBytes,
                archiveSha256 = artifact.ArchiveSha256,
                manifest = artifact.Manifest,
                cloudObjectKey,
                cloudVerified
            });
            return 0;
        }
        finally
        {
            // The .bak is removed on success, failure and cancellation alike unless --keep-bak is
            // given; the zip archive is never removed here.
            if (!args.Has("keep-bak") && File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }
        }
    }

    /// <summary>
    /// Accepts either a zip archive or a raw backup file. An archive is first extracted into a
    /// temporary folder and validated by ArchivePackager, then the contained .bak goes through the
    /// same SQL verification as a raw file.
    /// </summary>
    private static async Task<int> VerifyAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var connection = CreateConnection(args);
        var inputPath = Path.GetFullPath(args.Require("file"));
        var provider = new SqlServerBackupProvider();
        string? extractionDirectory = null;
        ExtractedArchive? extracted = null;
        string backupPath;
        try
        {
            // Only the .zip extension, in any letter case, selects the archive path; every other
            // extension is treated as a backup file.
            if (string.Equals(Path.GetExtension(inputPath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                extractionDirectory = CreateTemporaryDirectory();
                extracted = await new ArchivePackager().ExtractAndValidateAsync(
                    inputPath,
                    extractionDirectory,
                    cancellationToken);
                backupPath = extracted.BackupFilePath;
            }
            else
            {
                backupPath = inputPath;
            }

            await provider.VerifyBackupAsync(connection, backupPath, cancellationToken);
            // After verification, the files recorded in the backup are read so the output shows
            // what a restore would create.
            var files = await provider.ReadRestoreFilesAsync(connection, backupPath, cancellationToken);
            // For raw .bak input, extracted is null, so both manifest fields serialize as null.
            WriteJson(new
            {
                ok = true,
                verifiedBy = "RESTORE VERIFYONLY",
                manifest = extracted?.Manifest,
                manifestEmbeddedBackupSha256 = extracted?.Manifest.BackupSha256,
                files
            });
            return 0;
        }
        finally
        {
            // extractionDirectory is null for raw input, so the user's own file is never touched;
            // only the temporary extraction folder is deleted.
            if (extractionDirectory is not null && Directory.Exists(extractionDirectory))
            {
                Directory.Delete(extractionDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Restores an archive under a new database name. It needs an exact confirmation token and
    /// accepts only archives, since extraction runs unconditionally.
    /// </summary>
    private static async Task<int> RestoreAsNewAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var connection = CreateConnection(args);
        var inputPath = Path.GetFullPath(args.Require("file"));
        var targetDatabase = args.Require("target");
        // The comparison is ordinal. Target "SalesCopy" needs exactly "--confirm
        // RESTORE:SalesCopy"; "restore:SalesCopy" or "RESTORE:salescopy" is refused.
        var requiredConfirmation = $"RESTORE:{targetDatabase}";
        if (!string.Equals(args.Get("confirm"), requiredConfirmation, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"За restore командата добавете `--confirm {requiredConfirmation}`.");
        }

        // The temporary folder is created only after confirmation passes, so a refused command
        // leaves nothing behind.
        var extractionDirectory = CreateTemporaryDirectory();
        try
        {
            var extracted = await new ArchivePackager().ExtractAndValidateAsync(
                inputPath,
                extractionDirectory,
                cancellationToken);
            var provider = new SqlServerBackupProvider();
            // The extracted .bak is verified before any restore is attempted.
            await provider.VerifyBackupAsync(connection, extracted.BackupFilePath, cancellationToken);
            var restore = await provider.RestoreAsNewDatabaseAsync(
                connection,
                extracted.BackupFilePath,
                targetDatabase,
                cancellationToken);

            // ok and the exit code both follow IsOnline. A restore that completes without the
            // database coming online prints ok false and returns 1.
            WriteJson(new { ok = restore.IsOnline, restore, manifest = extracted.Manifest });
            return restore.IsOnline ? 0 : 1;
        }
        finally
        {
            if (Directory.Exists(extractionDirectory))
            {
                Directory.Delete(extractionDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Restores over an existing database through SafeInPlaceRestoreCoordinator. Its confirmation
    /// prefix differs from restore-new, so a token meant for one command cannot authorize the
    /// other.
    /// </summary>
    private static async Task<int> RestoreInPlaceAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var connection = CreateConnection(args);
        var inputPath = Path.GetFullPath(args.Require("file"));
        var targetDatabase = args.Require("database");
        var requiredConfirmation = $"RESTORE-IN-PLACE:{targetDatabase}";
        if (!string.Equals(args.Get("confirm"), requiredConfirmation, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"За in-place restore добавете `--confirm {requiredConfirmation}`.");
        }

        // Staging uses the same default folder as configure; safety archives default to a sibling
        // "safety" folder.
        var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var stagingDirectory = Path.GetFullPath(args.Get("staging")
            ?? Path.Combine(commonApplicationData, "TalsaRio Backup", "staging"));
        var safetyDirectory = Path.GetFullPath(args.Get("safety-output")
            ?? Path.Combine(commonApplicationData, "TalsaRio Backup", "safety"));
        var extractionDirectory = CreateTemporaryDirectory();
        // Declared outside the try so the finally block can dispose it. It stays null without
        // --upload-safety and is passed to the coordinator as null.
        S3CloudStorage? cloud = null;

        try
        {
            var extracted = await new ArchivePackager().ExtractAndValidateAsync(
                inputPath,
                extractionDirectory,
                cancellationToken);
            string? safetyCloudObjectKey = null;
            if (args.Has("upload-safety"))
            {
                cloud = CreateCloudStorage(args);
                // The default key is "pre-restore/<sanitized target>/" plus a file name built from
                // the target, the current local time and "PRE-RESTORE".
                safetyCloudObjectKey = args.Get("safety-cloud-key")
                    ?? $"pre-restore/{ArchivePackager.SanitizeFileName(targetDatabase)}/{ArchivePackager.BuildTelbebexArchiveFileName(targetDatabase, DateTimeOffset.Now, "PRE-RESTORE")}";
            }

            // The coordinator receives the extracted .bak, the target, both folders and the
            // optional safety key. Its result carries the restore outcome together with the safety
            // archive, both reported below.
            var result = await new SafeInPlaceRestoreCoordinator(
                    new SqlServerBackupProvider(),
                    new ArchivePackager(),
                    cloud)
                .RestoreAsync(
                    new SafeInPlaceRestoreRequest(
                        connection,
                        extracted.BackupFilePath,
                        targetDatabase,
                        stagingDirectory,
                        safetyDirectory,
                        safetyCloudObjectKey),
                    cancellationToken);

            // The safety block repeats the chosen cloud key, which is null when no upload was
            // requested.
            WriteJson(new
            {
                ok = result.Restore.IsOnline,
                restore = result.Restore,
                safetyBackup = new
                {
                    archiveId = result.SafetyBackup.ArchiveId,
                    archivePath = result.SafetyBackup.ArchiveFilePath,
                    archiveSha256 = result.SafetyBackup.ArchiveSha256,
                    archiveSizeBytes = result.SafetyBackup.ArchiveSizeBytes,
                    cloudObjectKey = safetyCloudObjectKey,
                    cloudVerified = result.SafetyCloudVerified
                },
                manifest = extracted.Manifest
            });
            // As in restore-new, the exit code depends only on whether the database ended up
            // online.
            return result.Restore.IsOnline ? 0 : 1;
        }
        finally
        {
            // Storage is disposed before the temporary folder is deleted, and both happen on every
            // exit path.
            cloud?.Dispose();
            if (Directory.Exists(extractionDirectory))
            {
                Directory.Delete(extractionDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Hashes the local file, uploads it with that hash, then checks the remote copy. On a mismatch
    /// the local file stays and the command fails.
    /// </summary>
    private static async Task<int> CloudUploadAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var filePath = Path.GetFullPath(args.Require("file"));
        var objectKey = args.Require("key");
        // Hash and size are taken before the upload, so the remote check compares against the file
        // as it was when the command started.
        var sha256 = await ArchivePackager.ComputeSha256Async(filePath, cancellationToken);
        var size = new FileInfo(filePath).Length;
        using var cloud = CreateCloudStorage(args);
        await cloud.UploadAsync(filePath, objectKey, sha256, cancellationToken);
        var verified = await cloud.VerifyAsync(objectKey, size, sha256, cancellationToken);
        if (!verified)
        {
            throw new InvalidDataException("Cloud upload проверката е неуспешна.");
        }

        WriteJson(new { ok = true, objectKey, size, sha256, verified });
        return 0;
    }

    /// <summary>
    /// Downloads an object and hashes the local copy. The check only runs when --sha256 is given;
    /// otherwise the computed hash is just printed.
    /// </summary>
    private static async Task<int> CloudDownloadAsync(CliArguments args, CancellationToken cancellationToken)
    {
        var objectKey = args.Require("key");
        var destinationPath = Path.GetFullPath(args.Require("output"));
        using var cloud = CreateCloudStorage(args);
        await cloud.DownloadAsync(objectKey, destinationPath, cancellationToken);
        var sha256 = await ArchivePackager.ComputeSha256Async(destinationPath, cancellationToken);
        var expectedSha256 = args.Get("sha256");
        if (expectedSha256 is not null
            && !string.Equals(sha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatching download is deleted before the error is thrown, so a failed check
            // leaves no file at the output path.
            File.Delete(destinationPath);
            throw new InvalidDataException("SHA-256 на сваления cloud обект не съвпада.");
        }

        WriteJson(new { ok = true, objectKey, destinationPath, sha256 });
        return 0;
    }

    private static async Task<int> CloudListAsync(CliArguments args, CancellationToken cancellationToken)
    {
        using var cloud = CreateCloudStorage(args);
        // --list-prefix is separate from --prefix, which goes into the storage options. An absent
        // --list-prefix becomes an empty string.
        var objects = await cloud.ListAsync(args.Get("list-prefix") ?? string.Empty, cancellationToken);
        WriteJson(new { ok = true, objects });
        return 0;
    }

    /// <summary>
    /// Windows authentication is the default. --sql-auth switches to a password read from an
    /// environment variable. Encryption is on unless --no-encrypt is given, the server certificate
    /// is trusted unless --strict-certificate is given, and the connect timeout is fixed at 15
    /// seconds.
    /// </summary>
    private static SqlConnectionOptions CreateConnection(CliArguments args)
    {
        var server = args.Require("server");
        var useSqlAuthentication = args.Has("sql-auth");
        var passwordEnvironmentVariable = args.Get("password-env")
            ?? "TALSARIO_BACKUP_SQL_PASSWORD";
        // The variable is read only in SQL mode, so a Windows-auth connection carries a null
        // password even when the variable is set.
        var password = useSqlAuthentication
            ? Environment.GetEnvironmentVariable(passwordEnvironmentVariable)
            : null;
        // Only an unset variable is rejected; --user is not checked here and is passed on as
        // given, possibly null.
        if (useSqlAuthentication && password is null)
        {
            throw new InvalidOperationException(
                $"Липсва environment variable `{passwordEnvironmentVariable}` с SQL паролата. Пароли не се подават като command-line аргументи.");
        }

        return new SqlConnectionOptions(
            server,
            useSqlAuthentication ? SqlAuthenticationMode.SqlPassword : SqlAuthenticationMode.Windows,
            args.Get("user"),
            password,
            Encrypt: !args.Has("no-encrypt"),
            TrustServerCertificate: !args.Has("strict-certificate"),
            ConnectTimeoutSeconds: 15);
    }

    /// <summary>
    /// Unlike configure, this rejects empty or whitespace credentials as well as unset ones. The
    /// returned instance is disposable and each caller owns its disposal.
    /// </summary>
    private static S3CloudStorage CreateCloudStorage(CliArguments args)
    {
        var accessKeyEnvironmentVariable = args.Get("access-key-env") ?? "TALSARIO_BACKUP_S3_ACCESS_KEY";
        var secretKeyEnvironmentVariable = args.Get("secret-key-env") ?? "TALSARIO_BACKUP_S3_SECRET_KEY";
        var accessKey = Environment.GetEnvironmentVariable(accessKeyEnvironmentVariable);
        var secretKey = Environment.GetEnvironmentVariable(secretKeyEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(accessKey) || string.IsNullOrWhiteSpace(secretKey))
        {
            throw new InvalidOperationException(
                $"Липсват cloud credentials в `{accessKeyEnvironmentVariable}` и/или `{secretKeyEnvironmentVariable}`. " +
                "Cloud ключовете не се подават като command-line аргументи.");
        }

        return new S3CloudStorage(new S3CloudStorageOptions(
            args.Require("endpoint"),
            args.Require("region"),
            args.Require("bucket"),
            accessKey,
            secretKey,
            args.Get("prefix") ?? string.Empty));
    }

    /// <summary>
    /// Uploads a small random file under a random "diagnostics/" key, checks its remote size and
    /// hash, downloads it, compares hashes and deletes it. The uploaded and deleted flags let the
    /// finally block remove an object left behind by a failure or cancellation.
    /// </summary>
    private static async Task TestCloudRoundTripAsync(
        S3CloudStorageOptions options,
        CancellationToken cancellationToken)
    {
        var temporaryDirectory = CreateTemporaryDirectory();
        var sourcePath = Path.Combine(temporaryDirectory, "probe.zip");
        var downloadPath = Path.Combine(temporaryDirectory, "downloaded-probe.zip");
        var objectKey = $"diagnostics/configuration-probe-{Guid.NewGuid():N}.zip";
        S3CloudStorage? cloud = null;
        var uploaded = false;
        var deleted = false;

        try
        {
            // Guid.ToByteArray yields 16 bytes, so the probe object's expected size is always 16.
            await File.WriteAllBytesAsync(sourcePath, Guid.NewGuid().ToByteArray(), cancellationToken);
            var sha256 = await ArchivePackager.ComputeSha256Async(sourcePath, cancellationToken);
            var size = new FileInfo(sourcePath).Length;

            cloud = new S3CloudStorage(options);
            await cloud.UploadAsync(sourcePath, objectKey, sha256, cancellationToken);
            // Set only after a successful upload, so the cleanup below never tries to delete an
            // object that was never written.
            uploaded = true;
            if (!await cloud.VerifyAsync(objectKey, size, sha256, cancellationToken))
            {
                throw new InvalidDataException("Cloud probe size/SHA-256 проверката е неуспешна.");
            }

            await cloud.DownloadAsync(objectKey, downloadPath, cancellationToken);
            var downloadedSha256 = await ArchivePackager.ComputeSha256Async(downloadPath, cancellationToken);
            if (!string.Equals(downloadedSha256, sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Cloud probe download SHA-256 не съвпада.");
            }

            await cloud.DeleteAsync(objectKey, cancellationToken);
            deleted = true;
        }
        finally
        {
            // Cleanup must run even when the operator cancels during setup.
            if (cloud is not null && uploaded && !deleted)
            {
                try
                {
                    // The original token may already be cancelled, which would abort this cleanup
                    // delete; CancellationToken.None lets it run.
                    await cloud.DeleteAsync(objectKey, CancellationToken.None);
                }
                catch
                {
                    // Preserve the original configuration failure; the probe key is random.
                }
            }

            cloud?.Dispose();
            if (Directory.Exists(temporaryDirectory))
            {
                Directory.Delete(temporaryDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Splits on semicolons, trims entries, drops empty ones and removes case-insensitive
    /// duplicates, keeping the first spelling. For example, " db1; ;DB1;db2 " becomes ["db1",
    /// "db2"]. A null or whitespace value gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ParseDatabaseList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        return value
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A missing option returns the default; a present value that is not an integer throws an
    /// ArgumentException naming the option.
    /// </summary>
    private static int ParseInt(string? value, int defaultValue, string optionName)
    {
        if (value is null)
        {
            return defaultValue;
        }

        return int.TryParse(value, out var parsed)
            ? parsed
            : throw new ArgumentException($"`--{optionName}` трябва да е цяло число.");
    }

    private static string CreateTemporaryDirectory()
    {
        // Each call gets its own GUID-named folder under a shared subfolder of the user's temp
        // path. Callers delete it recursively in their finally blocks.
        var path = Path.Combine(Path.GetTempPath(), "TalsaRioBackup", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Thrown inside Main's try, so it is reported as PlatformNotSupportedException with
            // exit code 1.
            throw new PlatformNotSupportedException("TalsaRio Backup CLI е предназначен за Windows.");
        }
    }

    private static void WriteJson(object value)
    {
        // Success output goes to stdout as a single serialized JSON value.
        Console.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
    }

    private static void WriteError(string code, string message)
    {
        // Errors go to stderr in a fixed shape with ok false and an error object holding code and
        // message, keeping stdout free of failure output.
        Console.Error.WriteLine(JsonSerializer.Serialize(new { ok = false, error = new { code, message } }, JsonOptions));
    }

    private static void PrintHelp()
    {
        // The raw string literal is printed as-is; the closing quotes' indentation is stripped
        // from every line.
        Console.WriteLine(
            """
            TalsaRio Backup SQL spike CLI

            Commands:
              discover
              configure   --server <instance> [authentication options] [cloud options]
                          [--selected-only --database-list "db1;db2"]
                          [--interval-minutes 1440] [--retention 7] [--staging <folder>] [--config <file>]
              info        --server <instance> [authentication options]
              list        --server <instance> [authentication options]
              backup      --server <instance> --database <name> --output <folder> [--staging <folder>] [--keep-bak]
              verify      --server <instance> --file <archive.zip|backup.bak>
              restore-new --server <instance> --file <archive.zip> --target <new_database> --confirm RESTORE:<new_database>
              restore-in-place --server <instance> --file <archive.zip> --database <existing_database>
                               --confirm RESTORE-IN-PLACE:<existing_database>
                               [--staging <folder>] [--safety-output <folder>]
                               [--upload-safety --safety-cloud-key <key> <cloud options>]
              cloud-upload   --file <archive.zip> --key <object-key> [cloud options]
              cloud-download --key <object-key> --output <file> [--sha256 <expected>] [cloud options]
              cloud-list     [--list-prefix <prefix>] [cloud options]

            Authentication:
              Windows Authentication is the default.
              SQL Authentication: --sql-auth --user <name> [--password-env <environment-variable>]
              Default password environment variable: TALSARIO_BACKUP_SQL_PASSWORD

            Connection security:
              Encryption is enabled and the local certificate is trusted by default.
              Use --strict-certificate to require full certificate validation.
              Use --no-encrypt only for an explicitly approved legacy SQL Server test.

            Direct S3-compatible cloud:
              Add --upload to `backup`, or use the cloud commands.
              Required: --endpoint <https-url> --region <region> --bucket <bucket> [--prefix <customer-prefix>]
              Credentials are read from TALSARIO_BACKUP_S3_ACCESS_KEY and TALSARIO_BACKUP_S3_SECRET_KEY.
              Override their names with --access-key-env and --secret-key-env.
            """);
    }
}
