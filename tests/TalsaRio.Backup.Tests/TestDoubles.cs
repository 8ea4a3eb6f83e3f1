/*
 * Provides test helpers: a per-test temporary folder, a SQL Server backup double that records its
 * calls in order, a factory for fresh buckets on the test S3 endpoint named by an environment
 * variable, and a reversible secret protector. Tests read FakeSqlBackupProvider.Calls to check
 * which operations ran and in what order. They set BackupFailure or UnverifiablePaths beforehand
 * to force failures. TempDirectory must be disposed so that SQLite pools are cleared and the
 * folder is deleted.
 */
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Tests;

/// <summary>A folder under the temp path that is removed with the test.</summary>
public sealed class TempDirectory : IDisposable
{
    public TempDirectory(string? leafName = null)
    {
        // Each instance gets its own GUID-named folder under talsario-tests, so tests running in
        // parallel never share a directory; the "N" format gives 32 hex digits with no dashes.
        Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "talsario-tests", Guid.NewGuid().ToString("N"));
        // With a leafName such as "data", Path becomes Root/<guid>/data while Dispose still
        // deletes Root, so the whole tree is removed.
        Path = leafName is null ? Root : System.IO.Path.Combine(Root, leafName);
        Directory.CreateDirectory(Path);
    }

    public string Root { get; }
    public string Path { get; }
    /// <summary>
    /// The collection expression puts Path in front of the parts, so Combine("a", "b") yields
    /// Path/a/b.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public void Dispose()
    {
        // Pooled SQLite connections can keep database files open, which would make the recursive
        // delete below fail, so the pools are cleared first.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
    }
}

/// <summary>Test double for SQL Server: a backup is a small file that names its database.</summary>
public sealed class FakeSqlBackupProvider : ISqlBackupProvider
{
    public List<string> Calls { get; } = [];
    public List<string> Databases { get; } = ["DeltaPro_1234567890"];
    /// <summary>
    /// Matched case-insensitively against the full backup path, so a listed path fails verification
    /// even when its file exists.
    /// </summary>
    public HashSet<string> UnverifiablePaths { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When set, CreateFullBackupAsync records the call and then throws this exception without
    /// writing a file.
    /// </summary>
    public Exception? BackupFailure { get; set; }

    public Task<SqlServerDetails> GetServerDetailsAsync(SqlConnectionOptions connection, CancellationToken cancellationToken = default)
    {
        Calls.Add("details");
        return Task.FromResult(new SqlServerDetails("16.0.1000.6", "RTM", "Express", "localhost", "HOST"));
    }

    public Task<IReadOnlyList<SqlDatabaseInfo>> ListDatabasesAsync(SqlConnectionOptions connection, CancellationToken cancellationToken = default)
    {
        Calls.Add("list");
        return Task.FromResult<IReadOnlyList<SqlDatabaseInfo>>(
            Databases.Select(name => new SqlDatabaseInfo(name, "ONLINE", "FULL", 1024, null)).ToArray());
    }

    public Task<string> GetDatabaseDisplayNameAsync(SqlConnectionOptions connection, string databaseName, CancellationToken cancellationToken = default)
        => Task.FromResult("Acme");

    public async Task CreateFullBackupAsync(SqlConnectionOptions connection, string databaseName, string destinationPath, CancellationToken cancellationToken = default)
    {
        Calls.Add("backup:" + databaseName);
        if (BackupFailure is not null) throw BackupFailure;
        // The GUID gives every backup different content, so two backups of the same database
        // produce distinct files.
        await File.WriteAllTextAsync(destinationPath, "backup of " + databaseName + " " + Guid.NewGuid(), cancellationToken);
    }

    public Task VerifyBackupAsync(SqlConnectionOptions connection, string backupPath, CancellationToken cancellationToken = default)
    {
        // Only the file name is recorded, so assertions do not depend on the temporary folder's
        // path.
        Calls.Add("verify:" + Path.GetFileName(backupPath));
        if (!File.Exists(backupPath) || UnverifiablePaths.Contains(backupPath))
            throw new InvalidDataException("RESTORE VERIFYONLY failed.");
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SqlRestoreFile>> ReadRestoreFilesAsync(SqlConnectionOptions connection, string backupPath, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<SqlRestoreFile>>([]);

    public Task<SqlRestoreResult> RestoreAsNewDatabaseAsync(SqlConnectionOptions connection, string backupPath, string targetDatabaseName, CancellationToken cancellationToken = default)
        => RestoreInPlaceAsync(connection, backupPath, targetDatabaseName, cancellationToken);

    public Task<SqlRestoreResult> RestoreInPlaceAsync(SqlConnectionOptions connection, string backupPath, string targetDatabaseName, CancellationToken cancellationToken = default)
    {
        Calls.Add("restore:" + targetDatabaseName);
        return Task.FromResult(new SqlRestoreResult(targetDatabaseName, true, [], DateTimeOffset.UtcNow));
    }

    public Task CheckPhysicalConsistencyAsync(SqlConnectionOptions connection, string databaseName, CancellationToken cancellationToken = default)
    {
        Calls.Add("checkdb:" + databaseName);
        return Task.CompletedTask;
    }
}

/// <summary>The moto S3 server that .ci/run starts, with a fresh bucket for each test.</summary>
public static class TestS3
{
    public static async Task<TalsaRio.Backup.Cloud.S3CloudStorageOptions> CreateBucketAsync(string prefix = "customer-1")
    {
        var url = Environment.GetEnvironmentVariable("TALSARIO_TEST_S3_URL")
            ?? throw new InvalidOperationException("TALSARIO_TEST_S3_URL is not set: run the tests through .ci/run.");
        // The GUID makes the bucket name new for each call; the "test" credentials match those the
        // client below signs with.
        var options = new TalsaRio.Backup.Cloud.S3CloudStorageOptions(url, "us-east-1", "bucket-" + Guid.NewGuid().ToString("N"), "test", "test", prefix);
        using var client = new Amazon.S3.AmazonS3Client(
            new Amazon.Runtime.BasicAWSCredentials("test", "test"),
            new Amazon.S3.AmazonS3Config { ServiceURL = url, AuthenticationRegion = "us-east-1", ForcePathStyle = true });
        await client.PutBucketAsync(options.BucketName);
        return options;
    }
}

/// <summary>Test double for DPAPI: a reversible marker instead of Windows protection.</summary>
public sealed class FakeSecretProtector : ISecretProtector
{
    public string Protect(string plaintext) => "protected:" + plaintext;
    /// <summary>
    /// Slices off the 10-character "protected:" prefix, so Unprotect(Protect(x)) returns x.
    /// </summary>
    public string Unprotect(string protectedValue) => protectedValue["protected:".Length..];
}
