/*
 * Checks the SQLite job and audit stores, which share one "state.db" file. The tests cover queue
 * order, status queries, run summaries and recovery of interrupted jobs. They also cover the JSON
 * settings store with its missing-file and validation behaviour, and `LocalDataResetter`, which
 * empties a data folder and refuses other folders.
 */
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;

namespace TalsaRio.Backup.Tests;

public class StoreTests
{
    /// <summary>
    /// A fixed base time. Each helper offsets it by minutes, so creation order is set explicitly.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 3, 3, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Creates and updates at the same instant. `runId` groups jobs into a run and stays null when
    /// it is left out.
    /// </summary>
    private static BackupJobRecord Job(string database, BackupJobStatus status, int minutes, Guid? runId = null) => new()
    {
        Id = Guid.NewGuid(),
        RunId = runId,
        SqlInstance = "localhost",
        DatabaseName = database,
        Status = status,
        CreatedUtc = T0.AddMinutes(minutes),
        UpdatedUtc = T0.AddMinutes(minutes)
    };

    private static async Task<SqliteBackupJobStore> JobStoreAsync(TempDirectory temp, params BackupJobRecord[] jobs)
    {
        var store = new SqliteBackupJobStore(temp.Combine("state.db"));
        await store.InitializeAsync();
        // Running `InitializeAsync` a second time on the same file must succeed.
        await store.InitializeAsync();
        foreach (var job in jobs) await store.EnqueueAsync(job);
        return store;
    }

    [Fact]
    public async Task JobStore_RunnableGivesQueuedBeforeFailedOldestFirst_AndSkipsWorkingJobs()
    {
        using var temp = new TempDirectory();
        var failed = Job("a", BackupJobStatus.Failed, 0);
        var queuedLate = Job("b", BackupJobStatus.Queued, 5);
        var queuedEarly = Job("c", BackupJobStatus.Queued, 1);
        var store = await JobStoreAsync(temp, failed, queuedLate, queuedEarly, Job("d", BackupJobStatus.BackingUp, 0));

        // Queued jobs come before Failed ones, each oldest first, so the order is c (+1), b (+5),
        // then a. The job still in `BackingUp` is not returned.
        var runnable = await store.GetRunnableAsync(10);

        Assert.Equal([queuedEarly.Id, queuedLate.Id, failed.Id], runnable.Select(job => job.Id));
        // The limit caps the count. A limit of 0 is rejected.
        Assert.Single(await store.GetRunnableAsync(1));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.GetRunnableAsync(0));
    }

    [Fact]
    public async Task JobStore_ActiveAndLastHandled_FollowTheStatuses()
    {
        using var temp = new TempDirectory();
        var completed = Job("a", BackupJobStatus.Completed, 0);
        var skipped = Job("a", BackupJobStatus.Skipped, 10);
        var store = await JobStoreAsync(temp, completed, skipped, Job("b", BackupJobStatus.Failed, 0));

        // Completed and Skipped jobs are not active, but a Failed job still is.
        Assert.False(await store.HasActiveAsync("localhost", "a"));
        Assert.True(await store.HasActiveAsync("localhost", "b"));
        // The last handled job is the newest Completed or Skipped one (the Skipped one at +10).
        // The last completed job ignores Skipped. A database with only a Failed job has no handled
        // job.
        Assert.Equal(skipped.Id, (await store.GetLastHandledAsync("localhost", "a"))!.Id);
        Assert.Equal(completed.Id, (await store.GetLastCompletedAsync("localhost", "a"))!.Id);
        Assert.Null(await store.GetLastHandledAsync("localhost", "b"));

        // An update replaces the stored fields of the row with the same Id. An Id that was never
        // enqueued throws.
        await store.UpdateAsync(completed with { Status = BackupJobStatus.Exhausted, UpdatedUtc = T0.AddHours(1), ErrorCode = "x" });
        var reread = await store.GetAsync(completed.Id);
        Assert.Equal((BackupJobStatus.Exhausted, "x"), (reread!.Status, reread.ErrorCode));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.UpdateAsync(Job("z", BackupJobStatus.Queued, 0)));
    }

    [Fact]
    public async Task JobStore_SummarisesOnlyFinishedRunsOnce()
    {
        using var temp = new TempDirectory();
        var finishedRun = Guid.NewGuid();
        var retryingRun = Guid.NewGuid();
        var store = await JobStoreAsync(temp,
            Job("a", BackupJobStatus.Completed, 0, finishedRun),
            Job("b", BackupJobStatus.Exhausted, 1, finishedRun),
            Job("a", BackupJobStatus.Completed, 2, retryingRun),
            Job("b", BackupJobStatus.Failed, 3, retryingRun),
            Job("c", BackupJobStatus.Completed, 4));

        // A run awaits a summary only when every job in it has finished as Completed or Exhausted.
        // The run with a Failed job is left out, and so is the job without a run id.
        Assert.Equal([finishedRun], await store.GetRunsAwaitingSummaryAsync(10));
        Assert.Equal(2, (await store.GetRunAsync(finishedRun)).Count);

        // Marking the summary as queued flags every job in the run and takes the run off the
        // awaiting list.
        await store.MarkRunSummaryQueuedAsync(finishedRun);
        Assert.Empty(await store.GetRunsAwaitingSummaryAsync(10));
        Assert.All(await store.GetRunAsync(finishedRun), job => Assert.True(job.RunSummaryQueued));
    }

    [Fact]
    public async Task JobStore_RecoveryFailsInterruptedJobsAndLeavesQueuedOnes()
    {
        using var temp = new TempDirectory();
        var interrupted = Job("a", BackupJobStatus.Uploading, 0);
        var queued = Job("b", BackupJobStatus.Queued, 0);
        var store = await JobStoreAsync(temp, interrupted, queued);

        // Returns how many jobs it changed. The `Uploading` job becomes Failed with
        // "agent_interrupted", and the Queued job is left untouched.
        Assert.Equal(1, await store.RecoverInterruptedJobsAsync());

        var recovered = await store.GetAsync(interrupted.Id);
        Assert.Equal((BackupJobStatus.Failed, "agent_interrupted"), (recovered!.Status, recovered.ErrorCode));
        Assert.Equal(BackupJobStatus.Queued, (await store.GetAsync(queued.Id))!.Status);
    }

    private static RemoteAuditEvent AuditEvent(int minutes, bool? success = null) => new()
    {
        Id = Guid.NewGuid(),
        OccurredUtc = T0.AddMinutes(minutes),
        Level = "information",
        EventType = "backup",
        Action = "backup_completed",
        Message = "m" + minutes,
        Success = success,
        Details = new Dictionary<string, string> { ["minutes"] = minutes.ToString() },
        ApplicationVersion = "1.0.0"
    };

    [Fact]
    public async Task AuditStore_QueuesPendingOldestFirst_MarksSentAndCountsFailures()
    {
        using var temp = new TempDirectory();
        var jobs = await JobStoreAsync(temp, Job("a", BackupJobStatus.Queued, 0));
        var store = new SqliteRemoteAuditStore(temp.Combine("state.db"));
        await store.InitializeAsync();
        var first = AuditEvent(0, true);
        var second = AuditEvent(5);
        var third = AuditEvent(10, false);
        // Enqueued out of time order, to show that reads sort by `OccurredUtc`: pending oldest
        // first and recent newest first.
        foreach (var auditEvent in new[] { second, third, first }) await store.EnqueueAsync(auditEvent);

        Assert.Equal([first.Id, second.Id, third.Id], (await store.GetPendingAsync(10)).Select(e => e.Id));
        Assert.Equal([third.Id, second.Id, first.Id], (await store.GetRecentAsync(10)).Select(e => e.Id));

        // A sent event leaves the pending list and gets a `SentUtc`. Each failed delivery raises
        // the attempt count and keeps the latest error.
        await store.MarkSentAsync([first.Id]);
        await store.MarkDeliveryFailedAsync([second.Id], "timeout");
        await store.MarkDeliveryFailedAsync([second.Id], "refused");

        var pending = await store.GetPendingAsync(10);
        Assert.Equal([second.Id, third.Id], pending.Select(e => e.Id));
        Assert.Equal((2, "refused"), (pending[0].DeliveryAttempt, pending[0].LastDeliveryError));
        // `Success` and the `Details` dictionary survive the round trip through the store.
        Assert.Equal((false, "10"), (pending[1].Success!.Value, pending[1].Details!["minutes"]));
        Assert.NotNull((await store.GetRecentAsync(10)).Single(e => e.Id == first.Id).SentUtc);
        // Setting up the audit store in the same database file leaves the job table intact.
        Assert.Single(await jobs.GetRunnableAsync(10));
        // A pending limit of 1001 is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.GetPendingAsync(1001));
    }

    /// <summary>
    /// The smallest settings that pass validation: a local administrator password, an absolute
    /// staging folder and one selected database.
    /// </summary>
    internal static AgentSettings Settings(string staging) => new()
    {
        Sql = new SqlAgentSettings { Server = "localhost" },
        LocalAdministrator = LocalAdministratorPassword.Create("correct horse"),
        Backup = new BackupPolicySettings { StagingDirectory = staging, SelectedDatabases = ["a"] }
    };

    [Fact]
    public async Task JsonSettingsStore_SavesAndLoads_AndAMissingFileIsNull()
    {
        using var temp = new TempDirectory();
        // The "data" folder does not exist yet. Loading a file that is missing returns null
        // instead of throwing.
        var store = new JsonAgentSettingsStore(temp.Combine("data", "agent-settings.json"));
        Assert.Null(await store.LoadAsync());

        var settings = Settings(temp.Path);
        await store.SaveAsync(settings);
        var loaded = await store.LoadAsync();

        Assert.Equal(settings.Sql, loaded!.Sql);
        Assert.Equal(["a"], loaded.Backup.SelectedDatabases);
        Assert.Equal(settings.LocalAdministrator, loaded.LocalAdministrator);
        // No ".partial" file is left next to the settings file after a save.
        Assert.False(File.Exists(temp.Combine("data", "agent-settings.json.partial")));
        // Saving settings that fail validation, here with no local administrator and no remote
        // settings, throws `InvalidDataException`.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(settings with { LocalAdministrator = null }));
    }

    [Fact]
    public async Task LocalDataResetter_DeletesEverythingSettingsLast_AndRefusesOtherFolders()
    {
        // The data folder is named "TalsaRio Backup". It holds a settings file, the SQLite state
        // database and a nested archive tree.
        using var temp = new TempDirectory("TalsaRio Backup");
        await File.WriteAllTextAsync(temp.Combine("agent-settings.json"), "{}");
        var jobs = await JobStoreAsync(temp, Job("a", BackupJobStatus.Queued, 0));
        Directory.CreateDirectory(temp.Combine("archives", "db"));
        await File.WriteAllTextAsync(temp.Combine("archives", "db", "a.zip"), "zip");

        await new LocalDataResetter(temp.Path).ResetAsync();

        // The reset leaves the folder itself in place but completely empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp.Path));
        // Its parent folder and the drive root are both refused when the resetter is constructed.
        Assert.Throws<ArgumentException>(() => new LocalDataResetter(temp.Root));
        Assert.Throws<ArgumentException>(() => new LocalDataResetter(Path.GetPathRoot(temp.Root)!));
    }
}
