/*
 * AgentHarness builds the job store, audit store, settings store, backup processor and service
 * worker over one temporary folder, with a fake SQL provider and a fake secret protector in place
 * of the real ones. Each test then drives either the whole worker (StartAsync or RunCycleAsync) or
 * BackupJobProcessor directly on a job it enqueued. It checks the outcome through job records,
 * archive files on disk, audit entries and, for the remote tests, what the FenvoRoServer stub
 * received. Settings written through SettingsStore are what RunCycleAsync acts on, so tests save
 * settings before running a cycle. Processor calls get their settings passed in.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TalsaRio.Backup.Agent;
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;
using TalsaRio.Backup.Stubs;

namespace TalsaRio.Backup.Tests;

/// <summary>The agent's classes joined as Program.cs joins them, over a temporary data folder.</summary>
public sealed class AgentHarness : IDisposable
{
    /// <summary>
    /// Database is the only database selected in Settings and the default for EnqueueAsync. Folder
    /// is the per-database subfolder name that ArchiveTests expects BuildDatabaseDirectoryName to
    /// give for this database with company "Acme".
    /// </summary>
    public const string Database = "DeltaPro_1234567890";
    public const string Folder = "Delta Pro - Acme (DeltaPro_1234567890)";

    public AgentHarness()
    {
        // The job store and the audit store open the same state.db file.
        var statePath = Temp.Combine("state.db");
        Jobs = new SqliteBackupJobStore(statePath);
        Audit = new SqliteRemoteAuditStore(statePath);
        SettingsStore = new JsonAgentSettingsStore(Temp.Combine("agent-settings.json"));
        var auditLogger = new RemoteAuditLogger(Audit);
        // Processor and Worker share one RemoteAuditLogger and the same stores, fake SQL and
        // protector, so the tests can check anything either of them does through the harness
        // properties.
        Processor = new BackupJobProcessor(Jobs, Sql, new ArchivePackager(), Protector, auditLogger, NullLogger<BackupJobProcessor>.Instance);
        Worker = new BackupAgentWorker(Jobs, Audit, SettingsStore, Protector, Sql, new LocalDataResetter(Temp.Path),
            auditLogger, Processor, NullLogger<BackupAgentWorker>.Instance, Temp.Path);
        // Both stores are initialized before the constructor returns, so a test can enqueue or
        // read jobs and audit entries right away. The constructor blocks with GetResult because it
        // cannot await.
        Jobs.InitializeAsync().GetAwaiter().GetResult();
        Audit.InitializeAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Temp, Sql and Protector already
    /// exist when the constructor passes them to the stores, processor and worker.
    /// </summary>
    public TempDirectory Temp { get; } = new("TalsaRio Backup");
    public FakeSqlBackupProvider Sql { get; } = new();
    public FakeSecretProtector Protector { get; } = new();
    public SqliteBackupJobStore Jobs { get; }
    public SqliteRemoteAuditStore Audit { get; }
    public JsonAgentSettingsStore SettingsStore { get; }
    public BackupJobProcessor Processor { get; }
    public BackupAgentWorker Worker { get; }
    /// <summary>
    /// The harness does not create these two folders.
    /// Processor_ASecondaryCopyFailureOnlyNotesTheError puts a plain file at the Secondary path so
    /// that the copy there fails.
    /// </summary>
    public string Primary => Path.Combine(Temp.Root, "primary");
    public string Secondary => Path.Combine(Temp.Root, "secondary");

    /// <summary>
    /// Only Database is selected, and local and cloud retention keep one daily restore point and
    /// nothing weekly, monthly or yearly. A week-old archive is therefore already past retention.
    /// Remote and Cloud stay null unless passed, which keeps the backup local only.
    /// </summary>
    public AgentSettings Settings(RemoteAgentSettings? remote = null, CloudAgentSettings? cloud = null) => new()
    {
        Sql = new SqlAgentSettings { Server = "localhost" },
        Remote = remote,
        Cloud = cloud,
        LocalAdministrator = LocalAdministratorPassword.Create("correct horse"),
        Backup = new BackupPolicySettings
        {
            IncludeAllUserDatabases = false,
            SelectedDatabases = [Database],
            StagingDirectory = Temp.Combine("staging"),
            LocalArchiveDirectory = Primary,
            SecondaryArchiveDirectory = Secondary,
            RetentionDay = 1, RetentionWeek = 0, RetentionMonth = 0, RetentionYear = 0,
            CloudRetentionDay = 1, CloudRetentionWeek = 0, CloudRetentionMonth = 0, CloudRetentionYear = 0
        }
    };

    /// <summary>
    /// Each call makes a job with a fresh Id and RunId in the Queued state. The job is stored
    /// before it is returned, so both the processor and the worker can find it by Id.
    /// </summary>
    public async Task<BackupJobRecord> EnqueueAsync(string database = Database)
    {
        var job = new BackupJobRecord
        {
            Id = Guid.NewGuid(), RunId = Guid.NewGuid(), SqlInstance = "localhost", DatabaseName = database,
            Status = BackupJobStatus.Queued, CreatedUtc = DateTimeOffset.UtcNow, UpdatedUtc = DateTimeOffset.UtcNow
        };
        await Jobs.EnqueueAsync(job);
        return job;
    }

    /// <summary>
    /// Adds the account to the stub, then signs in through the real client as device-1. Passing
    /// active false makes the stub report the account as inactive. The device token is kept only in
    /// its protected form; the upload test reverses it with Unprotect to call the stub as this same
    /// device.
    /// </summary>
    public async Task<RemoteAgentSettings> SignInAsync(FenvoRoServer server, bool active = true)
    {
        server.AddAccount("owner@example.com", "password-1", active);
        using var client = new TelbebexServerClient(server.BaseUrl);
        var activation = await client.LoginAsync(new("owner@example.com", "password-1", "agent", "device-1", "HOST", "1.0.0"));
        return new RemoteAgentSettings
        {
            ServerBaseUrl = server.BaseUrl,
            AccountId = activation.Account.Id,
            AccountEmail = "owner@example.com",
            DeviceId = "device-1",
            ProtectedDeviceToken = Protector.Protect(activation.DeviceToken)
        };
    }

    /// <summary>
    /// Only Temp is disposed here.
    /// </summary>
    public void Dispose() => Temp.Dispose();
}

public class AgentTests
{
    /// <summary>
    /// Plants a week-old archive in both archive folders, starts the worker's background loop and
    /// polls for a completed job. The poll runs up to 300 times with a 100 ms pause, about 30
    /// seconds in all.
    /// </summary>
    [Fact]
    public async Task Service_BacksUpADueDatabaseIntoBothFolders_AndExpiresOlderArchives()
    {
        using var agent = new AgentHarness();
        await agent.SettingsStore.SaveAsync(agent.Settings());
        using var oldFiles = new TempDirectory();
        // A start a week back falls outside the single daily restore point that Settings keeps, so
        // both old archives must be gone once the new backup completes.
        var week = DateTimeOffset.UtcNow.AddDays(-7);
        var oldPrimary = await ArchiveTests.CreateArchiveAsync(oldFiles, Path.Combine(agent.Primary, AgentHarness.Folder, "old.zip"), AgentHarness.Database, week);
        var oldSecondary = await ArchiveTests.CreateArchiveAsync(oldFiles, Path.Combine(agent.Secondary, AgentHarness.Folder, "old.zip"), AgentHarness.Database, week);

        await agent.Worker.StartAsync(CancellationToken.None);
        BackupJobRecord? job = null;
        for (var wait = 0; wait < 300 && job is null; wait++)
        {
            await Task.Delay(100);
            job = await agent.Jobs.GetLastCompletedAsync("localhost", AgentHarness.Database);
        }
        await agent.Worker.StopAsync(CancellationToken.None);

        Assert.NotNull(job);
        // Attempt 1 shows that the job succeeded on its first run.
        Assert.Equal(1, job.Attempt);
        // The archive name starts with the product "Delta Pro" and company "Acme", the same
        // pattern ArchiveTests checks for BuildTelbebexArchiveFileName.
        Assert.StartsWith(Path.Combine(agent.Primary, AgentHarness.Folder, "Delta Pro - Acme - "), job.PrimaryArchivePath);
        Assert.True(File.Exists(job.PrimaryArchivePath));
        Assert.True(File.Exists(job.SecondaryArchivePath));
        Assert.Null(job.SecondaryArchiveError);
        Assert.False(File.Exists(oldPrimary.ArchiveFilePath));
        Assert.False(File.Exists(oldSecondary.ArchiveFilePath));
        // The staging folder must be empty after the run; the backup file staged there is not left
        // behind.
        Assert.Empty(Directory.GetFiles(agent.Temp.Combine("staging")));
        var manifest = await new ArchivePackager().ReadManifestAsync(job.PrimaryArchivePath!);
        Assert.Equal(("Delta Pro", "Acme"), (manifest.ProductName, manifest.CompanyName));
        var actions = (await agent.Audit.GetRecentAsync(10)).Select(e => e.Action).ToArray();
        Assert.Contains("agent_started", actions);
        Assert.Contains("backup_completed", actions);
        Assert.Contains("backup_run_summary", actions);
    }

    /// <summary>
    /// A fake SQL failure is followed through a first failure, a retry that exhausts the job, the
    /// two settings that forbid retries, and the worker's handling of a waiting Failed job.
    /// </summary>
    [Fact]
    public async Task Processor_AFailureIsRetriedLater_ThenExhaustedOnTheSameError()
    {
        using var agent = new AgentHarness();
        var settings = agent.Settings();
        await agent.SettingsStore.SaveAsync(settings);
        agent.Sql.BackupFailure = new IOException("disk full");

        var failed = await agent.Processor.ProcessAsync(await agent.EnqueueAsync(), settings);
        // ErrorCode joins the step and the exception type, here BackingUp and IOException. Staging
        // is still emptied after the failure.
        Assert.Equal((BackupJobStatus.Failed, "BackingUp:IOException", 1), (failed.Status, failed.ErrorCode, failed.Attempt));
        Assert.Empty(Directory.GetFiles(settings.Backup.StagingDirectory));

        // The retry interval has not passed, so the service leaves the job alone.
        await agent.Worker.RunCycleAsync(CancellationToken.None);
        Assert.Equal(1, (await agent.Jobs.GetAsync(failed.Id))!.Attempt);

        var again = await agent.Processor.ProcessAsync(failed, settings);
        // The second failure with the same error ends the job as Exhausted at attempt 2 instead of
        // leaving it Failed.
        Assert.Equal((BackupJobStatus.Exhausted, 2), (again.Status, again.Attempt));

        // The with expressions copy the settings records, so the saved settings and the later
        // cases keep the original retry values.
        var noRetries = settings with { Backup = settings.Backup with { RetryEnabled = false } };
        // With RetryEnabled false, or with MaxRetryAttempts 0, the very first failure already
        // gives Exhausted.
        Assert.Equal(BackupJobStatus.Exhausted, (await agent.Processor.ProcessAsync(await agent.EnqueueAsync(), noRetries)).Status);
        var noAttemptsLeft = settings with { Backup = settings.Backup with { MaxRetryAttempts = 0 } };
        Assert.Equal(BackupJobStatus.Exhausted, (await agent.Processor.ProcessAsync(await agent.EnqueueAsync(), noAttemptsLeft)).Status);

        // With retries turned off, the service ends a waiting Failed job instead of running it.
        var waiting = await agent.EnqueueAsync();
        // The job is marked Failed without ever running, so its Attempt stays 0. Finding 0
        // afterwards shows that the worker ended it without running it.
        await agent.Jobs.UpdateAsync(waiting with { Status = BackupJobStatus.Failed });
        await agent.SettingsStore.SaveAsync(noRetries);
        await agent.Worker.RunCycleAsync(CancellationToken.None);
        Assert.Equal((BackupJobStatus.Exhausted, 0), ((await agent.Jobs.GetAsync(waiting.Id))!.Status, (await agent.Jobs.GetAsync(waiting.Id))!.Attempt));
    }

    [Fact]
    public async Task Processor_ASecondaryCopyFailureOnlyNotesTheError()
    {
        using var agent = new AgentHarness();
        var settings = agent.Settings();
        // A file where the secondary folder should be makes the secondary copy fail. The job must
        // still be Completed, with no secondary path and the error noted.
        await File.WriteAllTextAsync(agent.Secondary, "a file where the folder should be");

        var job = await agent.Processor.ProcessAsync(await agent.EnqueueAsync(), settings);

        Assert.Equal(BackupJobStatus.Completed, job.Status);
        Assert.True(File.Exists(job.PrimaryArchivePath));
        Assert.Null(job.SecondaryArchivePath);
        Assert.NotNull(job.SecondaryArchiveError);
    }

    [Fact]
    public async Task Processor_SkipsADatabaseThatIsGoneOrExcluded()
    {
        using var agent = new AgentHarness();
        var settings = agent.Settings();

        // "Gone" is not in the fake's database list. The excluded catalog is added to that list
        // first, so it is skipped by rule even though it exists.
        var gone = await agent.Processor.ProcessAsync(await agent.EnqueueAsync("Gone"), settings);
        agent.Sql.Databases.Add(BackupDatabaseRules.ExcludedTelbebexCatalog);
        var catalog = await agent.Processor.ProcessAsync(await agent.EnqueueAsync(BackupDatabaseRules.ExcludedTelbebexCatalog), settings);

        Assert.Equal(BackupJobStatus.Skipped, gone.Status);
        Assert.Equal(BackupJobStatus.Skipped, catalog.Status);
        // The fake records no backup call for either job.
        Assert.DoesNotContain(agent.Sql.Calls, call => call.StartsWith("backup:"));
    }

    [Fact]
    public async Task Cycle_UploadsToFenvoRo_VerifiesIt_AndDeliversTheAuditTrail()
    {
        using var agent = new AgentHarness();
        using var server = FenvoRoServer.Start();
        await agent.SettingsStore.SaveAsync(agent.Settings(await agent.SignInAsync(server)));

        await agent.Worker.RunCycleAsync(CancellationToken.None);

        var job = await agent.Jobs.GetLastCompletedAsync("localhost", AgentHarness.Database);
        Assert.True(job!.CloudUploaded);
        using var client = new TelbebexServerClient(server.BaseUrl, agent.Protector.Unprotect((await agent.SettingsStore.LoadAsync())!.Remote!.ProtectedDeviceToken));
        var stored = Assert.Single((await client.ListBackupsAsync()).Backups);
        // The job's CloudObjectKey must be the stub's backup Id. The stub hashes the bytes it
        // received, so an equal Sha256 shows that the uploaded file matches the local archive.
        Assert.Equal((stored.Id, stored.Sha256), (job.CloudObjectKey, await ArchivePackager.ComputeSha256Async(job.PrimaryArchivePath!)));
        Assert.Contains(server.Logs, log => log.Action == "backup_run_summary");
        Assert.Contains(server.Logs, log => log.Action == "backup_completed" && log.DatabaseName == AgentHarness.Database);
        // No pending audit entries and no runs awaiting a summary mean that the cycle delivered
        // every event and the run summary to the stub.
        Assert.Empty(await agent.Audit.GetPendingAsync(10));
        Assert.Empty(await agent.Jobs.GetRunsAwaitingSummaryAsync(10));
    }

    [Fact]
    public async Task Processor_UploadsToS3_VerifiesIt_AndExpiresOlderCloudArchives()
    {
        using var agent = new AgentHarness();
        // The S3 client built from options is used by the test itself to plant an object and later
        // to verify and list what the processor left.
        var options = await TestS3.CreateBucketAsync();
        var cloud = new CloudAgentSettings
        {
            ServiceUrl = options.ServiceUrl, Region = options.Region, BucketName = options.BucketName, Prefix = options.Prefix,
            ProtectedAccessKey = agent.Protector.Protect("test"), ProtectedSecretKey = agent.Protector.Protect("test")
        };
        using var storage = new S3CloudStorage(options);
        var oldArchive = agent.Temp.Combine("old.zip");
        await File.WriteAllTextAsync(oldArchive, "old");
        // Plants an older object under the same databases/<name>/ prefix that the processor's own
        // upload uses.
        await storage.UploadAsync(oldArchive, $"databases/{AgentHarness.Database}/old.zip", new string('0', 64));
        // The pause puts more than a second between the planted object's time and the new
        // archive's time.
        await Task.Delay(1100);

        var job = await agent.Processor.ProcessAsync(await agent.EnqueueAsync(), agent.Settings(cloud: cloud));

        Assert.Equal(BackupJobStatus.Completed, job.Status);
        Assert.StartsWith($"databases/{AgentHarness.Database}/Delta Pro - Acme - ", job.CloudObjectKey);
        Assert.True(await storage.VerifyAsync(job.CloudObjectKey!, job.ArchiveSizeBytes, await ArchivePackager.ComputeSha256Async(job.PrimaryArchivePath!)));
        // Only the new key remains under databases/, so with one cloud daily restore point the
        // older object was expired.
        Assert.Equal([job.CloudObjectKey], (await storage.ListAsync("databases/")).Select(o => o.Key));
    }

    /// <summary>
    /// The request is written as a JSON file in the data folder, and the worker answers with a
    /// result file beside it. The request file must be gone afterwards, and the result must carry
    /// the same RequestId, which ties the answer to this request.
    /// </summary>
    private static async Task<ArchiveDirectoryProbeResult> ProbeAsync(AgentHarness agent, params string[] directories)
    {
        var request = new ArchiveDirectoryProbeRequest { RequestId = Guid.NewGuid(), CreatedUtc = DateTimeOffset.UtcNow, Directories = directories };
        await File.WriteAllTextAsync(agent.Temp.Combine("archive-directory-probe-request.json"), JsonSerializer.Serialize(request));
        await agent.Worker.AnswerArchiveDirectoryProbeAsync(CancellationToken.None);
        Assert.False(File.Exists(agent.Temp.Combine("archive-directory-probe-request.json")));
        var result = JsonSerializer.Deserialize<ArchiveDirectoryProbeResult>(
            await File.ReadAllTextAsync(agent.Temp.Combine("archive-directory-probe-result.json")))!;
        Assert.Equal(request.RequestId, result.RequestId);
        return result;
    }

    [Fact]
    public async Task Probe_AnswersTheWizardForWritableAndUnwritableFolders()
    {
        using var agent = new AgentHarness();
        var writable = await ProbeAsync(agent, agent.Primary, agent.Secondary);
        Assert.True(writable.Success);
        // The probe leaves no files behind in the folder it tested.
        Assert.Empty(Directory.GetFiles(agent.Primary));

        var blocker = agent.Temp.Combine("a-file");
        await File.WriteAllTextAsync(blocker, "x");
        // A folder cannot be created beneath a plain file, so the probe fails and its message
        // names that path.
        var unwritable = await ProbeAsync(agent, agent.Primary, Path.Combine(blocker, "archives"));
        Assert.False(unwritable.Success);
        Assert.Contains(Path.Combine(blocker, "archives"), unwritable.Message);
    }

    [Fact]
    public async Task Cycle_AnInactiveAccountQueuesNothing_AndARemoteResetWipesTheDataFolder()
    {
        using var agent = new AgentHarness();
        using var server = FenvoRoServer.Start();
        // The account is registered inactive, so the first cycle must record that and queue no
        // backup, making no SQL calls at all.
        await agent.SettingsStore.SaveAsync(agent.Settings(await agent.SignInAsync(server, active: false)));

        await agent.Worker.RunCycleAsync(CancellationToken.None);
        Assert.False((await agent.SettingsStore.LoadAsync())!.Remote!.IsActive);
        Assert.Empty(agent.Sql.Calls);

        // The staging folder is created so that its removal by the reset can be seen.
        Directory.CreateDirectory(agent.Temp.Combine("staging"));
        // The stub hands this command to device-1 with the next heartbeat, which the following
        // cycle makes.
        server.QueueRemoteCommand("device-1", "reset");
        await agent.Worker.RunCycleAsync(CancellationToken.None);

        // After the reset, the settings file, the staging folder and the audit history are all
        // gone.
        Assert.Null(await agent.SettingsStore.LoadAsync());
        Assert.False(Directory.Exists(agent.Temp.Combine("staging")));
        Assert.Empty(await agent.Audit.GetRecentAsync(10));
    }
}
