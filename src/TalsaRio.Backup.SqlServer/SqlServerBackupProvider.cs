/*
 * Wraps SQL Server administration for a backup agent: it reads server details, lists user
 * databases with optional display names, grants the agent's login the rights it needs, takes
 * copy-only full backups, verifies them, and restores them as a new database or over an existing
 * one. Each public operation opens its own unpooled connection to master through
 * OpenConnectionAsync, and most helpers open another one, so no session state is shared between
 * calls. Restores run a fixed chain of checks first: name validation, VERIFYONLY plus a
 * source-name check, a major-version check, and an existence or ONLINE check. Only then is the
 * RESTORE statement run. Database names are passed through BackupDatabaseRules before any work
 * starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalsaRio.Backup.Core;
using Microsoft.Data.SqlClient;

namespace TalsaRio.Backup.SqlServer;

/// <summary>
/// Sealed implementation of ISqlBackupProvider with no instance state. All members work only from
/// the options passed in, so one instance can serve concurrent calls.
/// </summary>
public sealed class SqlServerBackupProvider : ISqlBackupProvider
{
    /// <summary>
    /// Windows service principal that receives login, user and role grants when the caller connects
    /// with Windows authentication. With SQL password authentication the current login is
    /// configured instead.
    /// </summary>
    public const string BackupAgentWindowsPrincipal = @"NT SERVICE\TalsaRioBackupAgent";
    /// <summary>
    /// SqlClient treats a CommandTimeout of 0 as no limit, so backup, restore, verify and DBCC
    /// commands are not cut off on large databases. Only the cancellation token can stop them
    /// early.
    /// </summary>
    private const int LongRunningCommandTimeoutSeconds = 0;

    /// <summary>
    /// Reads five SERVERPROPERTY values in one row. Each is converted to nvarchar because
    /// SERVERPROPERTY returns sql_variant, which GetString could not read directly.
    /// </summary>
    public async Task<SqlServerDetails> GetServerDetailsAsync(
        SqlConnectionOptions connection,
        CancellationToken cancellationToken = default)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var command = new SqlCommand(
            """
            SELECT
                CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')),
                CONVERT(nvarchar(128), SERVERPROPERTY('ProductLevel')),
                CONVERT(nvarchar(256), SERVERPROPERTY('Edition')),
                CONVERT(nvarchar(256), SERVERPROPERTY('ServerName')),
                CONVERT(nvarchar(256), SERVERPROPERTY('MachineName'));
            """,
            sqlConnection);

        await using var reader = await command.ExecuteReaderAsync(
            System.Data.CommandBehavior.SingleRow,
            cancellationToken);
        // SingleRow lets the provider stop after the first row. A missing row is treated as a
        // server error rather than returning empty details.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("SQL Server не върна информация за версията.");

        return new SqlServerDetails(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4));
    }

    /// <summary>
    /// Returns online user databases with their total file size. DisplayName is left null here and
    /// filled in by ListDatabasesWithDisplayNamesAsync.
    /// </summary>
    public async Task<IReadOnlyList<SqlDatabaseInfo>> ListDatabasesAsync(
        SqlConnectionOptions connection,
        CancellationToken cancellationToken = default)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        // database_id above 4 skips the four system databases, and a non-null source_database_id
        // marks a snapshot, which is also skipped. Sizes are in 8 KB pages, so 1280 pages become
        // 10,485,760 bytes. The LEFT JOIN with COALESCE yields 0 for a database with no file rows.
        await using var command = new SqlCommand(
            """
            SELECT
                d.name,
                d.state_desc,
                d.recovery_model_desc,
                COALESCE(SUM(CONVERT(bigint, mf.size)) * 8192, 0) AS size_bytes
            FROM sys.databases AS d
            LEFT JOIN sys.master_files AS mf ON mf.database_id = d.database_id
            WHERE d.database_id > 4
              AND d.source_database_id IS NULL
              AND d.state_desc = N'ONLINE'
              AND LOWER(d.name) <> N'telbebexdatabasescatalog'
            GROUP BY d.name, d.state_desc, d.recovery_model_desc
            ORDER BY d.name;
            """,
            sqlConnection);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<SqlDatabaseInfo> databases = [];
        while (await reader.ReadAsync(cancellationToken))
        {
            string name = reader.GetString(0);
            // This second filter applies the shared C# exclusion rules on top of the SQL WHERE
            // clause, so a name rejected by either is left out.
            if (BackupDatabaseRules.IsExcluded(name))
                continue;

            databases.Add(new SqlDatabaseInfo(
                name,
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                null));
        }

        return databases;
    }

    /// <summary>
    /// Reuses ListDatabasesAsync, then reads each display name over one extra connection. That
    /// connection is switched into each database in turn and returned to master after each one.
    /// </summary>
    public async Task<IReadOnlyList<SqlDatabaseInfo>> ListDatabasesWithDisplayNamesAsync(
        SqlConnectionOptions connection,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<SqlDatabaseInfo> databases = await ListDatabasesAsync(
            connection, cancellationToken);
        // With no databases there is nothing to enrich, so no second connection is opened.
        if (databases.Count == 0)
            return databases;

        await using SqlConnection sqlConnection = await OpenConnectionAsync(
            connection, cancellationToken);
        List<SqlDatabaseInfo> enriched = new(databases.Count);
        foreach (SqlDatabaseInfo database in databases)
        {
            // The cancellation check runs once per database, so a long list can be stopped between
            // lookups.
            cancellationToken.ThrowIfCancellationRequested();
            string? displayName = await ReadDatabaseDisplayNameAsync(
                sqlConnection, database.Name, cancellationToken);
            // The record's with expression keeps every other field from the listing and only
            // replaces DisplayName, which may stay null.
            enriched.Add(database with { DisplayName = displayName });
        }

        return enriched;
    }

    /// <summary>
    /// Single-database form of the display-name lookup. EnsureAllowed runs before any connection is
    /// opened, so a disallowed name never reaches the server.
    /// </summary>
    public async Task<string?> GetDatabaseDisplayNameAsync(
        SqlConnectionOptions connection,
        string databaseName,
        CancellationToken cancellationToken = default)
    {
        BackupDatabaseRules.EnsureAllowed(databaseName);
        await using SqlConnection sqlConnection = await OpenConnectionAsync(
            connection, cancellationToken);
        return await ReadDatabaseDisplayNameAsync(
            sqlConnection, databaseName, cancellationToken);
    }

    /// <summary>
    /// Switches the given connection into the database, tries each display-name query in order and
    /// returns the first non-blank trimmed result, or null. The finally block switches back, so a
    /// caller looping over databases always starts the next lookup from the original database.
    /// </summary>
    private static async Task<string?> ReadDatabaseDisplayNameAsync(
        SqlConnection connection,
        string databaseName,
        CancellationToken cancellationToken)
    {
        string originalDatabase = connection.Database;
        try
        {
            // If this switch fails, for example because the login has no user in that database,
            // the outer catch returns null instead of failing the whole listing.
            connection.ChangeDatabase(databaseName);
            // The System table's CompanyName is tried first. The MyCompany row only counts when
            // the first query returns nothing usable or fails.
            string[] displayNameSources =
            [
                """
                SELECT TOP (1) NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(255), [CompanyName]))), N'')
                FROM dbo.[System]
                WHERE [CompanyName] IS NOT NULL;
                """,
                // Repair-ирани/legacy базi може да нямат System ред, но Firm
                // ред държи "име на фирма" в [Name]. Пазим primary row по най-
                // малкия MyCompanyID (не по ред от БД), за да е детерминистично.
                """
                SELECT TOP (1) NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(255), [Name]))), N'')
                FROM dbo.[MyCompany]
                WHERE [Name] IS NOT NULL
                ORDER BY [MyCompanyID];
                """
            ];

            foreach (string sql in displayNameSources)
            {
                try
                {
                    await using var command = new SqlCommand(sql, connection);
                    object? value = await command.ExecuteScalarAsync(cancellationToken);
                    // A NULL result or a blank name, which NULLIF turns into NULL, becomes an
                    // empty string here. That makes the loop move on to the next source.
                    string? displayName = Convert.ToString(value)?.Trim();
                    if (!string.IsNullOrWhiteSpace(displayName))
                        return displayName;
                }
                catch (SqlException)
                {
                    // Някои Telbebex бази може да не съдържат Name колоната.
                    // Списъкът от бази остава usable, без да маскира реалните
                    // SQL/permission грешки при самия discovery.
                }
            }
        }
        catch (SqlException)
        {
            return null;
        }
        finally
        {
            // The switch back runs only while the connection is still open and actually points
            // elsewhere. The comparison ignores case, as database names are compared elsewhere in
            // this class.
            if (connection.State == System.Data.ConnectionState.Open &&
                !string.Equals(connection.Database, originalDatabase, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    connection.ChangeDatabase(originalDatabase);
                }
                catch (SqlException)
                {
                    // Връщането към master е best-effort. Не променя connection-а,
                    // извън scope-а на метода.
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Grants the backup principal what it needs on the server and in each target database. In
    /// Windows mode that is the agent service account; otherwise it is the connecting login itself.
    /// </summary>
    public async Task ConfigureBackupAgentAccessAsync(
        SqlConnectionOptions connection,
        IReadOnlyCollection<string> databaseNames,
        bool includeAllUserDatabases,
        CancellationToken cancellationToken = default)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        // ORIGINAL_LOGIN gives the login that opened the session, and IS_SRVROLEMEMBER returns 1
        // for sysadmin, 0 if not, or NULL, which is treated as not sysadmin.
        await using var currentLoginReader = await new SqlCommand(
            """
            SELECT CONVERT(nvarchar(256), ORIGINAL_LOGIN()), CONVERT(int, IS_SRVROLEMEMBER(N'sysadmin'));
            """,
            sqlConnection).ExecuteReaderAsync(
            System.Data.CommandBehavior.SingleRow,
            cancellationToken);

        if (!await currentLoginReader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("SQL Server не върна текущия административен login.");

        string currentLogin = currentLoginReader.GetString(0);
        bool isSysAdmin = !currentLoginReader.IsDBNull(1) && currentLoginReader.GetInt32(1) == 1;
        // The reader is closed before any other command runs on this connection, because SqlClient
        // does not allow a second command while a reader is still open on the same connection.
        await currentLoginReader.DisposeAsync();
        // A sysadmin SQL login already has every right that the following grants would add, so
        // nothing is changed for it.
        if (connection.AuthenticationMode == SqlAuthenticationMode.SqlPassword && isSysAdmin)
            return;

        string targetPrincipal = connection.AuthenticationMode == SqlAuthenticationMode.Windows
            ? BackupAgentWindowsPrincipal
            : currentLogin;

        // The service login is created if missing. The batch throws error 51000 if the name
        // already exists as a non-Windows principal, where type U is a Windows user and G a
        // Windows group. It then grants server-wide rights to see and create databases.
        if (connection.AuthenticationMode == SqlAuthenticationMode.Windows)
        {
            string principal = SqlText.QuoteIdentifier(targetPrincipal);
            string principalLiteral = SqlText.QuoteLiteral(targetPrincipal);
            string ensureWindowsLogin = $$"""
                IF SUSER_ID({{principalLiteral}}) IS NULL
                    CREATE LOGIN {{principal}} FROM WINDOWS;
                ELSE IF NOT EXISTS (
                    SELECT 1 FROM sys.server_principals
                    WHERE name = {{principalLiteral}} AND type IN (N'U', N'G'))
                    THROW 51000, N'TalsaRioBackupAgent съвпада със съществуващ login, който не е Windows principal.', 1;
                GRANT VIEW ANY DATABASE TO {{principal}};
                GRANT CREATE ANY DATABASE TO {{principal}};
                """;
            await ExecuteNonQueryAsync(sqlConnection, ensureWindowsLogin, cancellationToken);
        }

        // Blank and excluded names are dropped, and duplicates differing only in case are merged,
        // so "Sales" and "SALES" are configured once.
        List<string> targetDatabases = databaseNames
            .Where(name => !string.IsNullOrWhiteSpace(name) && !BackupDatabaseRules.IsExcluded(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When all user databases are requested, the caller's list is replaced, not merged, by the
        // server's current online user databases.
        if (includeAllUserDatabases)
        {
            targetDatabases = await LoadProvisioningDatabasesAsync(sqlConnection, cancellationToken);
            // New user databases inherit model permissions.
            targetDatabases.Add("model");
        }

        // Distinct runs again because the server-side list replaced the filtered one. Each
        // database is configured in its own batch on the shared connection.
        foreach (string databaseName in targetDatabases.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            await ConfigureDatabasePrincipalAsync(
                sqlConnection, databaseName, targetPrincipal, cancellationToken);
        }
    }

    /// <summary>
    /// Validation and the ONLINE check run before the backup connection is opened, so a bad name or
    /// path fails without touching the server's backup media.
    /// </summary>
    public async Task CreateFullBackupAsync(
        SqlConnectionOptions connection,
        string databaseName,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabaseName(databaseName);
        BackupDatabaseRules.EnsureAllowed(databaseName);
        ValidateAbsolutePath(destinationPath, nameof(destinationPath));
        await EnsureDatabaseIsOnlineAsync(connection, databaseName, cancellationToken);

        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        // COPY_ONLY keeps this backup out of the server's regular backup sequence. CHECKSUM makes
        // the server verify page checksums while writing, and INIT overwrites any backup sets
        // already in the target file.
        string statement = $"""
            BACKUP DATABASE {SqlText.QuoteIdentifier(databaseName)}
            TO DISK = @destinationPath
            WITH COPY_ONLY, CHECKSUM, INIT;
            """;

        await using var command = new SqlCommand(statement, sqlConnection)
        {
            CommandTimeout = LongRunningCommandTimeoutSeconds
        };
        // The destination goes in as a parameter, while the database name can only be placed in
        // the statement as a quoted identifier.
        command.Parameters.Add(new SqlParameter("@destinationPath", System.Data.SqlDbType.NVarChar, 4000)
        {
            Value = destinationPath
        });
        await command.ExecuteNonQueryAsync(cancellationToken);

        // The file is written by the SQL Server service process. This check confirms that the
        // agent process can also see it at the same path.
        if (!File.Exists(destinationPath))
        {
            throw new IOException(
                "SQL Server отчете успешен backup, но `.bak` файлът не е видим за TalsaRio Backup Agent. " +
                "Проверете дали SQL Server service и Agent-ът използват една и съща локална папка с коректни ACL.");
        }
    }

    /// <summary>
    /// Runs RESTORE VERIFYONLY with CHECKSUM first. It then reads the backup header to reject
    /// backups whose source database is not allowed. Both restore methods call this before doing
    /// anything else.
    /// </summary>
    public async Task VerifyBackupAsync(
        SqlConnectionOptions connection,
        string backupPath,
        CancellationToken cancellationToken = default)
    {
        ValidateAbsolutePath(backupPath, nameof(backupPath));

        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var command = new SqlCommand(
            "RESTORE VERIFYONLY FROM DISK = @backupPath WITH CHECKSUM;",
            sqlConnection)
        {
            CommandTimeout = LongRunningCommandTimeoutSeconds
        };
        command.Parameters.Add(new SqlParameter("@backupPath", System.Data.SqlDbType.NVarChar, 4000)
        {
            Value = backupPath
        });
        await command.ExecuteNonQueryAsync(cancellationToken);
        await EnsureBackupSourceIsAllowedAsync(connection, backupPath, cancellationToken);
    }

    /// <summary>
    /// Lists the logical and physical files recorded in the backup, reading columns by name. An
    /// empty list is treated as invalid data.
    /// </summary>
    public async Task<IReadOnlyList<SqlRestoreFile>> ReadRestoreFilesAsync(
        SqlConnectionOptions connection,
        string backupPath,
        CancellationToken cancellationToken = default)
    {
        ValidateAbsolutePath(backupPath, nameof(backupPath));

        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var command = new SqlCommand(
            "RESTORE FILELISTONLY FROM DISK = @backupPath;",
            sqlConnection)
        {
            CommandTimeout = LongRunningCommandTimeoutSeconds
        };
        command.Parameters.Add(new SqlParameter("@backupPath", System.Data.SqlDbType.NVarChar, 4000)
        {
            Value = backupPath
        });

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        int logicalNameOrdinal = reader.GetOrdinal("LogicalName");
        int physicalNameOrdinal = reader.GetOrdinal("PhysicalName");
        int typeOrdinal = reader.GetOrdinal("Type");

        List<SqlRestoreFile> files = [];
        while (await reader.ReadAsync(cancellationToken))
        {
            files.Add(new SqlRestoreFile(
                reader.GetString(logicalNameOrdinal),
                reader.GetString(physicalNameOrdinal),
                reader.GetString(typeOrdinal)));
        }

        if (files.Count == 0)
            throw new InvalidDataException("SQL backup-ът не съдържа database files.");

        return files;
    }

    /// <summary>
    /// Restores into a database that must not already exist, moving every file to a new name under
    /// the server's default data or log folder. After a restore that ends ONLINE, it runs a
    /// physical-only consistency check.
    /// </summary>
    public async Task<SqlRestoreResult> RestoreAsNewDatabaseAsync(
        SqlConnectionOptions connection,
        string backupPath,
        string targetDatabaseName,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabaseName(targetDatabaseName);
        BackupDatabaseRules.EnsureAllowed(targetDatabaseName);
        await VerifyBackupAsync(connection, backupPath, cancellationToken);
        await EnsureBackupVersionIsCompatibleAsync(connection, backupPath, cancellationToken);
        await EnsureDatabaseDoesNotExistAsync(connection, targetDatabaseName, cancellationToken);

        IReadOnlyList<SqlRestoreFile> restoreFiles = await ReadRestoreFilesAsync(
            connection, backupPath, cancellationToken);
        (string dataDirectory, string logDirectory) =
            await GetDefaultDirectoriesAsync(connection, cancellationToken);
        // BuildRestoreDestinations returns one path per restore file in the same order, so index i
        // in moveClauses pairs logical file i with destination path i.
        IReadOnlyList<string> physicalFiles = BuildRestoreDestinations(
            targetDatabaseName, restoreFiles, dataDirectory, logDirectory);
        string[] moveClauses = restoreFiles
            .Select((file, index) => $"MOVE {SqlText.QuoteLiteral(file.LogicalName)} TO {SqlText.QuoteLiteral(physicalFiles[index])}")
            .ToArray();

        // The MOVE clauses are built as quoted literals, while the backup path stays a parameter
        // and is bound by ExecuteRestoreAsync.
        string restoreStatement = $"""
            RESTORE DATABASE {SqlText.QuoteIdentifier(targetDatabaseName)}
            FROM DISK = @backupPath
            WITH {string.Join(", ", moveClauses)}, RECOVERY;
            """;

        await ExecuteRestoreAsync(connection, restoreStatement, backupPath, cancellationToken);
        SqlRestoreResult result = await GetRestoreResultAsync(
            connection, targetDatabaseName, physicalFiles, cancellationToken);

        // The consistency check runs only on an online result. A restore that leaves the database
        // in another state is returned to the caller without it.
        if (result.IsOnline)
            await CheckPhysicalConsistencyAsync(connection, targetDatabaseName, cancellationToken);

        return result;
    }

    /// <summary>
    /// Replaces an existing online database from the backup, keeping its current file locations.
    /// Other sessions are forced out first so the restore can take exclusive access.
    /// </summary>
    public async Task<SqlRestoreResult> RestoreInPlaceAsync(
        SqlConnectionOptions connection,
        string backupPath,
        string targetDatabaseName,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabaseName(targetDatabaseName);
        BackupDatabaseRules.EnsureAllowed(targetDatabaseName);
        await VerifyBackupAsync(connection, backupPath, cancellationToken);
        await EnsureBackupVersionIsCompatibleAsync(connection, backupPath, cancellationToken);
        await EnsureDatabaseIsOnlineAsync(connection, targetDatabaseName, cancellationToken);

        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        string target = SqlText.QuoteIdentifier(targetDatabaseName);
        // ROLLBACK IMMEDIATE rolls back open transactions in other sessions and disconnects them.
        // This connection stays in master, so it does not hold the target database itself.
        await ExecuteNonQueryAsync(
            sqlConnection,
            $"ALTER DATABASE {target} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;",
            cancellationToken);

        // Съществуващата база се заменя НА МЯСТО (files не се rename-ват).
        string restoreStatement = $"RESTORE DATABASE {target} FROM DISK = @backupPath WITH REPLACE, RECOVERY;";

        try
        {
            await using var restoreCommand = new SqlCommand(restoreStatement, sqlConnection)
            {
                CommandTimeout = LongRunningCommandTimeoutSeconds
            };
            restoreCommand.Parameters.Add(new SqlParameter("@backupPath", System.Data.SqlDbType.NVarChar, 4000)
            {
                Value = backupPath
            });
            await restoreCommand.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            try
            {
                // CancellationToken.None lets the database return to multi-user mode even when the
                // restore was cancelled through the caller's token.
                await ExecuteNonQueryAsync(
                    sqlConnection,
                    $"ALTER DATABASE {target} SET MULTI_USER;",
                    CancellationToken.None);
            }
            catch
            {
                // Предпочитаме оригиналната restore грешка. Инстанцията може
                // да е била неуспешна и MULTI_USER да не е възможен дотогава.
            }
        }

        // An empty file list makes GetRestoreResultAsync read the database's actual file paths
        // from sys.master_files.
        return await GetRestoreResultAsync(
            connection,
            targetDatabaseName,
            Array.Empty<string>(),
            cancellationToken);
    }

    /// <summary>
    /// PHYSICAL_ONLY limits DBCC to page and allocation checks, which is cheaper than a full
    /// logical check. NO_INFOMSGS suppresses informational output, so only real errors come back.
    /// </summary>
    public async Task CheckPhysicalConsistencyAsync(
        SqlConnectionOptions connection,
        string databaseName,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabaseName(databaseName);
        BackupDatabaseRules.EnsureAllowed(databaseName);
        await EnsureDatabaseIsOnlineAsync(connection, databaseName, cancellationToken);

        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        string statement =
            $"DBCC CHECKDB ({SqlText.QuoteLiteral(databaseName)}) WITH PHYSICAL_ONLY, NO_INFOMSGS;";
        await using var command = new SqlCommand(statement, sqlConnection)
        {
            CommandTimeout = LongRunningCommandTimeoutSeconds
        };
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Every connection starts in master with pooling off. Database switches, USE statements and
    /// session settings therefore end when the connection is disposed and never reach a later
    /// caller through a pool.
    /// </summary>
    private static async Task<SqlConnection> OpenConnectionAsync(
        SqlConnectionOptions options,
        CancellationToken cancellationToken)
    {
        options.Validate();

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = options.Server,
            InitialCatalog = "master",
            ApplicationName = "TalsaRio Backup",
            ConnectTimeout = options.ConnectTimeoutSeconds,
            Encrypt = options.Encrypt,
            TrustServerCertificate = options.TrustServerCertificate,
            Pooling = false
        };

        if (options.AuthenticationMode == SqlAuthenticationMode.Windows)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = options.UserName;
            builder.Password = options.Password;
        }

        var connection = new SqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            // If opening fails, the unopened connection is disposed before the exception is
            // rethrown, so the caller never receives or leaks it.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Same online user-database filter as ListDatabasesAsync, but it returns only names, with no
    /// sizes or ordering.
    /// </summary>
    private static async Task<List<string>> LoadProvisioningDatabasesAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(
            """
            SELECT name
            FROM sys.databases
            WHERE database_id > 4
              AND source_database_id IS NULL
              AND state_desc = N'ONLINE'
              AND LOWER(name) <> N'telbebexdatabasescatalog';
            """,
            connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<string> names = [];
        while (await reader.ReadAsync(cancellationToken))
            names.Add(reader.GetString(0));

        return names;
    }

    /// <summary>
    /// Creates a database user for the principal, adds it to db_backupoperator and grants CONNECT,
    /// skipping any step already in place. It also grants SELECT on the two tables that
    /// ReadDatabaseDisplayNameAsync queries.
    /// </summary>
    private static async Task ConfigureDatabasePrincipalAsync(
        SqlConnection connection,
        string databaseName,
        string principal,
        CancellationToken cancellationToken)
    {
        // 128 characters is the sysname limit for SQL Server object names.
        if (string.IsNullOrWhiteSpace(databaseName) || databaseName.Length > 128)
            throw new InvalidOperationException("Невалидно име на база при автоматичната SQL конфигурация.");

        string database = SqlText.QuoteIdentifier(databaseName);
        string principalName = SqlText.QuoteIdentifier(principal);
        string principalLiteral = SqlText.QuoteLiteral(principal);
        // The GRANT text is quoted twice: the principal as an identifier inside it, then the whole
        // statement as a literal for EXEC. This way the GRANT is parsed and run only when the
        // table exists.
        string systemGrantSql = SqlText.QuoteLiteral(
            $"GRANT SELECT ON OBJECT::dbo.[System] TO {principalName};");
        string myCompanyGrantSql = SqlText.QuoteLiteral(
            $"GRANT SELECT ON OBJECT::dbo.[MyCompany] TO {principalName};");
        // USE changes the shared connection's current database for the rest of this session. The
        // next database's batch issues its own USE, so the order of calls does not matter.
        string statement = $"""
            IF DB_ID({SqlText.QuoteLiteral(databaseName)}) IS NULL
                THROW 51000, N'Базата за автоматична TalsaRio конфигурация не съществува.', 1;
            USE {database};
            IF DATABASE_PRINCIPAL_ID({principalLiteral}) IS NULL
                CREATE USER {principalName} FOR LOGIN {principalName};
            IF IS_ROLEMEMBER(N'db_backupoperator', {principalLiteral}) <> 1
                ALTER ROLE [db_backupoperator] ADD MEMBER {principalName};
            GRANT CONNECT TO {principalName};
            IF OBJECT_ID(N'dbo.System', N'U') IS NOT NULL
                EXEC({systemGrantSql});
            IF OBJECT_ID(N'dbo.MyCompany', N'U') IS NOT NULL
                EXEC({myCompanyGrantSql});
            """;
        await ExecuteNonQueryAsync(connection, statement, cancellationToken);
    }

    /// <summary>
    /// ExecuteScalar returns null when no row matches, which is reported as a missing database. Any
    /// state other than ONLINE, such as RESTORING or OFFLINE, is rejected with the state shown.
    /// </summary>
    private static async Task EnsureDatabaseIsOnlineAsync(
        SqlConnectionOptions connection,
        string databaseName,
        CancellationToken cancellationToken)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var command = new SqlCommand(
            "SELECT state_desc FROM sys.databases WHERE name = @databaseName;",
            sqlConnection);
        command.Parameters.Add(new SqlParameter("@databaseName", System.Data.SqlDbType.NVarChar, 128)
        {
            Value = databaseName
        });

        string? state = await command.ExecuteScalarAsync(cancellationToken) as string;
        if (state is null)
            throw new InvalidOperationException($"Базата `{databaseName}` не е намерена в SQL Server.");
        if (!string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Базата `{databaseName}` не е ONLINE. Текущо състояние: `{state}`.");
    }

    /// <summary>
    /// COUNT_BIG returns bigint, hence the Int64 conversion. Any non-zero count stops a restore as
    /// new before any file is touched.
    /// </summary>
    private static async Task EnsureDatabaseDoesNotExistAsync(
        SqlConnectionOptions connection,
        string databaseName,
        CancellationToken cancellationToken)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var command = new SqlCommand(
            "SELECT COUNT_BIG(1) FROM sys.databases WHERE name = @databaseName;",
            sqlConnection);
        command.Parameters.Add(new SqlParameter("@databaseName", System.Data.SqlDbType.NVarChar, 128)
        {
            Value = databaseName
        });

        long count = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken));
        if (count != 0)
        {
            throw new InvalidOperationException(
                $"База с име `{databaseName}` вече съществува. Restore as new никога не я заменя.");
        }
    }

    /// <summary>
    /// Compares the server's major version with the backup's. ProductVersion "15.0.2000.5" gives
    /// 15, and a backup with SoftwareVersionMajor 16 is then rejected, while 15 or lower passes.
    /// </summary>
    private static async Task EnsureBackupVersionIsCompatibleAsync(
        SqlConnectionOptions connection,
        string backupPath,
        CancellationToken cancellationToken)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        string serverVersion = Convert.ToString(await new SqlCommand(
            "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion'));",
            sqlConnection).ExecuteScalarAsync(cancellationToken))
            ?? throw new InvalidOperationException("SQL Server не върна ProductVersion.");

        if (!int.TryParse(serverVersion.Split('.')[0], out int serverMajor))
            throw new InvalidOperationException($"SQL Server върна невалидена ProductVersion `{serverVersion}`.");

        await using var headerCommand = new SqlCommand(
            "RESTORE HEADERONLY FROM DISK = @backupPath;",
            sqlConnection)
        {
            CommandTimeout = LongRunningCommandTimeoutSeconds
        };
        headerCommand.Parameters.Add(new SqlParameter("@backupPath", System.Data.SqlDbType.NVarChar, 4000)
        {
            Value = backupPath
        });

        // SingleRow reads only the first backup set in the file, so only that set's version is
        // checked.
        await using var reader = await headerCommand.ExecuteReaderAsync(
            System.Data.CommandBehavior.SingleRow,
            cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidDataException("SQL Server не върна HEADERONLY информация за backup-а.");

        int backupMajor = Convert.ToInt32(reader.GetValue(
            reader.GetOrdinal("SoftwareVersionMajor")));
        if (backupMajor > serverMajor)
        {
            throw new InvalidOperationException(
                $"Backup-ът е създаден от SQL Server major version {backupMajor}, " +
                $"а target instance-ът е version {serverMajor}. SQL Server не позволява restore към по-стара версия.");
        }
    }

    /// <summary>
    /// Reads the backup's source database name from the first header row and applies the same allow
    /// rules used for live databases.
    /// </summary>
    private static async Task EnsureBackupSourceIsAllowedAsync(
        SqlConnectionOptions connection,
        string backupPath,
        CancellationToken cancellationToken)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var command = new SqlCommand(
            "RESTORE HEADERONLY FROM DISK = @backupPath;",
            sqlConnection)
        {
            CommandTimeout = LongRunningCommandTimeoutSeconds
        };
        command.Parameters.Add(new SqlParameter("@backupPath", System.Data.SqlDbType.NVarChar, 4000)
        {
            Value = backupPath
        });

        await using var reader = await command.ExecuteReaderAsync(
            System.Data.CommandBehavior.SingleRow,
            cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidDataException("SQL Server не върна HEADERONLY информация за backup-а.");

        string sourceDatabase = Convert.ToString(reader.GetValue(
            reader.GetOrdinal("DatabaseName"))) ?? string.Empty;
        // HEADERONLY може да не върне logical DatabaseName за нестандартни
        // backups. Пълният SQL preflight тогава се извършва при Restore.
        if (!string.IsNullOrWhiteSpace(sourceDatabase))
            BackupDatabaseRules.EnsureAllowed(sourceDatabase);
    }

    /// <summary>
    /// Uses the instance default data and log paths when set. Otherwise it takes the folder of
    /// master's first data file or log file. For "C:\Data\master.mdf" (18 characters), the last
    /// backslash is at position 11 from the end, so LEFT keeps 18 - 11 + 1 = 8 characters,
    /// "C:\Data\".
    /// </summary>
    private static async Task<(string DataDirectory, string LogDirectory)> GetDefaultDirectoriesAsync(
        SqlConnectionOptions connection,
        CancellationToken cancellationToken)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var command = new SqlCommand(
            """
            SELECT
                COALESCE(
                    CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultDataPath')),
                    LEFT(physical_name, LEN(physical_name) - CHARINDEX('\', REVERSE(physical_name)) + 1)
                ) AS data_path,
                COALESCE(
                    CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultLogPath')),
                    (SELECT TOP (1) LEFT(physical_name, LEN(physical_name) - CHARINDEX('\', REVERSE(physical_name)) + 1)
                     FROM sys.master_files WHERE database_id = 1 AND type_desc = N'LOG')
                ) AS log_path
            FROM sys.master_files
            WHERE database_id = 1 AND file_id = 1;
            """,
            sqlConnection);
        await using var reader = await command.ExecuteReaderAsync(
            System.Data.CommandBehavior.SingleRow,
            cancellationToken);
        if (!await reader.ReadAsync(cancellationToken) || reader.IsDBNull(0) || reader.IsDBNull(1))
            throw new InvalidOperationException("SQL Server не върна default data/log папки за restore.");

        return (reader.GetString(0), reader.GetString(1));
    }

    /// <summary>
    /// Numbers data and log files separately in backup order. Types D, D, L for "Sales" give
    /// Sales.mdf, Sales_2.ndf and Sales.ldf. Any type other than L is treated as data.
    /// </summary>
    private static IReadOnlyList<string> BuildRestoreDestinations(
        string targetDatabaseName,
        IReadOnlyList<SqlRestoreFile> restoreFiles,
        string dataDirectory,
        string logDirectory)
    {
        string stem = ArchivePackager.SanitizeFileName(targetDatabaseName);
        int dataIndex = 0;
        int logIndex = 0;

        // The counters are captured by the lambda, and ToArray runs the projection exactly once.
        // Enumerating a lazy sequence a second time would keep counting and produce different
        // names.
        return restoreFiles.Select(file =>
        {
            bool isLog = string.Equals(file.Type, "L", StringComparison.OrdinalIgnoreCase);
            int index = isLog ? ++logIndex : ++dataIndex;
            string extension = isLog ? ".ldf" : index == 1 ? ".mdf" : ".ndf";
            string suffix = index == 1 ? string.Empty : "_" + index;
            return Path.Combine(isLog ? logDirectory : dataDirectory, stem + suffix + extension);
        }).ToArray();
    }

    private static async Task ExecuteRestoreAsync(
        SqlConnectionOptions connection,
        string statement,
        string backupPath,
        CancellationToken cancellationToken)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var command = new SqlCommand(statement, sqlConnection)
        {
            CommandTimeout = LongRunningCommandTimeoutSeconds
        };
        command.Parameters.Add(new SqlParameter("@backupPath", System.Data.SqlDbType.NVarChar, 4000)
        {
            Value = backupPath
        });
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A missing database gives a null state and so IsOnline false. Files come from the caller when
    /// known; otherwise they are read from sys.master_files in file_id order.
    /// </summary>
    private static async Task<SqlRestoreResult> GetRestoreResultAsync(
        SqlConnectionOptions connection,
        string databaseName,
        IReadOnlyList<string> knownPhysicalFiles,
        CancellationToken cancellationToken)
    {
        await using var sqlConnection = await OpenConnectionAsync(connection, cancellationToken);
        await using var stateCommand = new SqlCommand(
            "SELECT state_desc FROM sys.databases WHERE name = @databaseName;",
            sqlConnection);
        stateCommand.Parameters.Add(new SqlParameter("@databaseName", System.Data.SqlDbType.NVarChar, 128)
        {
            Value = databaseName
        });

        string? state = await stateCommand.ExecuteScalarAsync(cancellationToken) as string;
        IReadOnlyList<string> physicalFiles = knownPhysicalFiles;
        if (physicalFiles.Count == 0)
        {
            await using var filesCommand = new SqlCommand(
                "SELECT physical_name FROM sys.master_files WHERE database_id = DB_ID(@databaseName) ORDER BY file_id;",
                sqlConnection);
            filesCommand.Parameters.Add(new SqlParameter("@databaseName", System.Data.SqlDbType.NVarChar, 128)
            {
                Value = databaseName
            });
            await using var reader = await filesCommand.ExecuteReaderAsync(cancellationToken);
            List<string> files = [];
            while (await reader.ReadAsync(cancellationToken))
                files.Add(reader.GetString(0));
            physicalFiles = files;
        }

        return new SqlRestoreResult(
            databaseName,
            string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase),
            physicalFiles,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Shared runner for batches on an existing connection, also without a timeout, so provisioning
    /// and ALTER DATABASE steps wait as long as the server needs.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(
        SqlConnection connection,
        string statement,
        CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(statement, connection)
        {
            CommandTimeout = LongRunningCommandTimeoutSeconds
        };
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Rejects blank names, names over the 128-character sysname limit and names containing a NUL
    /// character. Any of the four system databases is refused regardless of letter case.
    /// </summary>
    private static void ValidateDatabaseName(string databaseName)
    {
        if (string.IsNullOrWhiteSpace(databaseName) ||
            databaseName.Length > 128 ||
            databaseName.IndexOf('\0') >= 0)
        {
            throw new ArgumentException("Невалидно име на SQL база.", nameof(databaseName));
        }

        string[] systemDatabases = ["master", "model", "msdb", "tempdb"];
        if (systemDatabases.Contains(databaseName, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Системните SQL Server бази не се управляват от TalsaRio Backup.");
    }

    /// <summary>
    /// IsPathFullyQualified rejects relative paths such as "backups\db.bak" and drive-relative ones
    /// such as "C:db.bak", so the server never resolves the path against its own working folder.
    /// </summary>
    private static void ValidateAbsolutePath(string path, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("SQL backup/restore пътят трябва да е абсолютен.", parameterName);
    }
}
