/*
 * Runs the agent as a hosted background service. After the job and audit stores are initialised
 * and interrupted jobs are recovered, a loop wakes every five seconds to answer a pending
 * archive-folder probe request, and at most once a minute it runs a full cycle. A cycle loads the
 * settings and, when a remote server is configured, syncs the policy through a heartbeat; a
 * confirmed remote reset wipes local data and ends the cycle early. Otherwise the cycle queues due
 * backups into one run, hands runnable jobs to BackupJobProcessor, records one summary event per
 * finished run and pushes queued audit events to the server. The job, audit and settings stores
 * carry all state from one cycle to the next, while the server client lives only for the cycle
 * that creates it.
 */
using System.Text.Json;
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;

namespace TalsaRio.Backup.Agent;

/// <summary>
/// The agent service loop: every 5 seconds it answers the setup wizard's archive-folder probe, and
/// once a minute it runs a cycle (policy heartbeat and remote commands, scheduling, the job
/// pipeline, run summaries and the delivery of audit events).
/// </summary>
public sealed class BackupAgentWorker : BackgroundService
{
    /// <summary>
    /// Loop wake-up period: a probe request file waits at most about this long before it is
    /// answered, and the cycle check below is only evaluated on these ticks.
    /// </summary>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Minimum spacing between cycle starts; because it is only checked on probe ticks, a cycle can
    /// start up to one probe interval late.
    /// </summary>
    private static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(1);
    private readonly IBackupJobStore _jobStore;
    private readonly IRemoteAuditStore _auditStore;
    private readonly IAgentSettingsStore _settingsStore;
    private readonly ISecretProtector _protector;
    private readonly ISqlBackupProvider _sqlProvider;
    private readonly LocalDataResetter _resetter;
    private readonly RemoteAuditLogger _auditLogger;
    private readonly BackupJobProcessor _processor;
    private readonly ILogger<BackupAgentWorker> _logger;
    private readonly string _dataDirectory;
    /// <summary>
    /// Captured once when the worker is constructed and passed to the schedule's due check on every
    /// cycle, next to the machine start time computed there.
    /// </summary>
    private readonly DateTimeOffset _agentStartedUtc = DateTimeOffset.UtcNow;

    public BackupAgentWorker(
        IBackupJobStore jobStore,
        IRemoteAuditStore auditStore,
        IAgentSettingsStore settingsStore,
        ISecretProtector protector,
        ISqlBackupProvider sqlProvider,
        LocalDataResetter resetter,
        RemoteAuditLogger auditLogger,
        BackupJobProcessor processor,
        ILogger<BackupAgentWorker> logger,
        string? dataDirectory = null)
    {
        _jobStore = jobStore;
        _auditStore = auditStore;
        _settingsStore = settingsStore;
        _protector = protector;
        _sqlProvider = sqlProvider;
        _resetter = resetter;
        _auditLogger = auditLogger;
        _processor = processor;
        _logger = logger;
        // A caller may pass another directory; otherwise the shared application-data folder is
        // used, and the probe request and result files are looked for there.
        _dataDirectory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TalsaRio Backup");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both stores are initialised before recovery and before the first audit record, because
        // RecordAsync enqueues into the audit store.
        await _jobStore.InitializeAsync(stoppingToken);
        await _auditStore.InitializeAsync(stoppingToken);
        // The recovered count is both logged and recorded as the details of the agent_started
        // audit event.
        var recovered = await _jobStore.RecoverInterruptedJobsAsync(stoppingToken);
        _logger.LogInformation("TalsaRio Backup Agent started; {Recovered} interrupted jobs recovered.", recovered);
        await _auditLogger.RecordAsync(
            "agent",
            "agent_started",
            "TalsaRio Backup Agent е стартиран.",
            details: new Dictionary<string, string> { ["recovered_jobs"] = recovered.ToString() });

        // MinValue makes the first loop iteration run a cycle immediately instead of waiting a
        // minute.
        var nextCycleUtc = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await AnswerArchiveDirectoryProbeAsync(stoppingToken);
                if (DateTimeOffset.UtcNow >= nextCycleUtc)
                {
                    // The next start is fixed before the cycle runs, so a cycle that throws is not
                    // retried on every 5-second tick; e.g. a cycle that starts at t=0 and fails at
                    // t=10 s runs again on the first tick at or after t=60 s.
                    nextCycleUtc = DateTimeOffset.UtcNow + CycleInterval;
                    await RunCycleAsync(stoppingToken);
                }
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // Only reached while the service is not stopping, since the filter lets exceptions
                // raised during shutdown propagate; a failed cycle is logged, audited, and the
                // loop carries on.
                _logger.LogError(exception, "Agent cycle failed.");
                await _auditLogger.RecordAsync("agent", "agent_cycle_failed", exception.Message, "error", success: false);
            }

            try
            {
                // Cancelling the delay is the normal way out of the loop when the service stops.
                await Task.Delay(ProbeInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Without saved settings nothing runs, not even audit delivery.
    /// </summary>
    internal async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.LoadAsync(cancellationToken);
        if (settings is null)
        {
            return;
        }

        // One client serves the heartbeat, the reset confirmation and the audit delivery.
        using var server = settings.Remote is null
            ? null
            : new TelbebexServerClient(settings.Remote.ServerBaseUrl, _protector.Unprotect(settings.Remote.ProtectedDeviceToken));
        // Any exception from the heartbeat or the reset call propagates out of the cycle to the
        // loop's catch, so scheduling, processing and delivery are all skipped until the next
        // cycle.
        if (server is not null)
        {
            var heartbeat = await server.GetHeartbeatAsync(cancellationToken);
            // Settings are replaced with the synced copy, so the active flag and storage limit
            // from this heartbeat already apply to the rest of the cycle.
            settings = await SaveSynchronizedSettingsAsync(settings, heartbeat, cancellationToken);
            // Only a command whose action is "reset" is acted on; any other command is ignored.
            if (heartbeat.RemoteCommand is { Action: "reset" } command)
            {
                var reset = await server.ConfirmRemoteResetAsync(command.Id, cancellationToken);
                // Local data is deleted only when the server reports both Ok and Deleted; any
                // other answer lets the cycle continue as usual.
                if (reset.Ok && reset.Deleted)
                {
                    _logger.LogWarning("Remote reset {CommandId} confirmed; deleting local agent data.", command.Id);
                    await _resetter.ResetAsync(cancellationToken);
                    // The stores start over with an empty state.db for a later setup.
                    await _jobStore.InitializeAsync(cancellationToken);
                    await _auditStore.InitializeAsync(cancellationToken);
                    // Ending here keeps the settings loaded before the reset from being used to
                    // schedule work or deliver events.
                    return;
                }
            }
        }

        // True when there is no remote section (null is not false) or when the account is active,
        // so a local-only agent always schedules while a remote one stops while its account is
        // inactive.
        if (settings.Remote?.IsActive != false)
        {
            await ScheduleDueBackupsAsync(settings, cancellationToken);
            await ProcessRunnableJobsAsync(settings, cancellationToken);
        }

        // Summaries are queued even for an inactive account, so runs that finish still get their
        // summary event.
        await QueueRunSummariesAsync(settings, cancellationToken);
        if (server is not null)
        {
            // Delivery comes last so events recorded earlier in this cycle, summaries included,
            // can leave in the same cycle.
            await _auditLogger.DeliverPendingAsync(server, cancellationToken);
        }
    }

    /// <summary>
    /// Checks each folder of the wizard's request under this service's account: connect the share,
    /// create the folder, write, read back and delete a small file. The answer is written to a
    /// .tmp file and moved into place, and the request is removed.
    /// </summary>
    internal async Task AnswerArchiveDirectoryProbeAsync(CancellationToken cancellationToken)
    {
        var requestPath = Path.Combine(_dataDirectory, "archive-directory-probe-request.json");
        var resultPath = Path.Combine(_dataDirectory, "archive-directory-probe-result.json");
        // This runs every 5 seconds, so without a request file it only costs one existence check.
        if (!File.Exists(requestPath))
        {
            return;
        }

        ArchiveDirectoryProbeRequest? request;
        try
        {
            // A file holding malformed JSON, or the JSON literal null, both end up as a null
            // request.
            request = JsonSerializer.Deserialize<ArchiveDirectoryProbeRequest>(
                await File.ReadAllTextAsync(requestPath, cancellationToken));
        }
        catch (JsonException)
        {
            request = null;
        }

        if (request is null)
        {
            // An unreadable request is removed without writing any result file.
            File.Delete(requestPath);
            return;
        }

        // The success message lists every folder up front and is replaced wholesale if any check
        // fails.
        var success = true;
        var message = "Windows услугата има достъп за запис до: " + string.Join(", ", request.Directories) + ".";
        // Tracks the folder under test so the failure message can name it; it stays empty when
        // unprotecting the password fails before the loop starts.
        var current = string.Empty;
        try
        {
            // The password is unprotected once and reused for every folder of the request.
            var password = request.ProtectedNetworkSharePassword is null
                ? null
                : _protector.Unprotect(request.ProtectedNetworkSharePassword);
            foreach (var directory in request.Directories)
            {
                current = directory;
                // Each folder gets its own share connection, disposed before the next folder is
                // checked.
                using (WindowsNetworkShareConnection.Connect(directory, request.NetworkUserName, password))
                {
                    Directory.CreateDirectory(directory);
                    // The request id in N format makes the probe file name unique per request.
                    var probePath = Path.Combine(directory, $".talsario-probe-{request.RequestId:N}.tmp");
                    var content = request.RequestId.ToString("D");
                    await File.WriteAllTextAsync(probePath, content, cancellationToken);
                    var readBack = await File.ReadAllTextAsync(probePath, cancellationToken);
                    // The probe file is deleted before the contents are compared, so a mismatch
                    // does not leave it behind.
                    File.Delete(probePath);
                    if (readBack != content)
                    {
                        throw new IOException("Записаният пробен файл не се прочете обратно.");
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The first failing folder stops the loop, so later folders in the request are not
            // checked.
            success = false;
            message = $"Windows услугата няма достъп до папката `{current}`: {exception.Message}";
        }

        var result = new ArchiveDirectoryProbeResult
        {
            RequestId = request.RequestId,
            CompletedUtc = DateTimeOffset.UtcNow,
            Success = success,
            Message = message
        };
        // The result is written to a .tmp file and then moved over the final name, so a reader
        // never sees a half-written result.
        await File.WriteAllTextAsync(resultPath + ".tmp", JsonSerializer.Serialize(result), cancellationToken);
        File.Move(resultPath + ".tmp", resultPath, overwrite: true);
        // The request is deleted last; if the process stops before this line, the request is
        // answered again on a later tick.
        File.Delete(requestPath);
    }

    /// <summary>
    /// Copies account and policy values from the heartbeat into the remote and backup sections,
    /// stamps the settings format, validates them and persists them before returning the new copy.
    /// </summary>
    private async Task<AgentSettings> SaveSynchronizedSettingsAsync(
        AgentSettings settings,
        TelbebexPolicyResponse heartbeat,
        CancellationToken cancellationToken)
    {
        // One timestamp serves both as the sync time and as the base of the heartbeat validity
        // window.
        var now = DateTimeOffset.UtcNow;
        // The null-forgiving Remote access holds because this method is only called when a server
        // client exists, and one is only created when Remote is set.
        var updated = settings with
        {
            FormatVersion = 10,
            Remote = settings.Remote! with
            {
                // These values come straight from the heartbeat; the heartbeat timeout is clamped
                // to 30–600 seconds, so 5 gives 30, 3600 gives 600 and 120 stays 120.
                AccountId = heartbeat.Account.Id,
                AccountEmail = heartbeat.Account.Email,
                PolicyVersion = heartbeat.Policy.Version,
                IsActive = heartbeat.Account.Status,
                CloudStorageUsedBytes = heartbeat.Policy.UsedBytes,
                LastPolicySyncUtc = now,
                HeartbeatValidUntilUtc = now.AddSeconds(
                    Math.Clamp(heartbeat.Policy.HeartbeatTimeoutSeconds, 30, 600)),
            },
            Backup = settings.Backup with
            {
                StorageLimitBytes = heartbeat.Policy.StorageLimitBytes,
            },
        };
        updated.Validate();
        await _settingsStore.SaveAsync(updated, cancellationToken);
        return updated;
    }

    private async Task ScheduleDueBackupsAsync(AgentSettings settings, CancellationToken cancellationToken)
    {
        var server = settings.Sql.Server;
        // With IncludeAllUserDatabases the names are queried live from SQL Server on every cycle;
        // otherwise the configured list is used as it stands.
        IEnumerable<string> databases = settings.Backup.IncludeAllUserDatabases
            ? (await _sqlProvider.ListDatabasesAsync(settings.Sql.CreateConnection(_protector), cancellationToken))
                .Select(database => database.Name)
            : settings.Backup.SelectedDatabases;
        var now = DateTimeOffset.UtcNow;
        // Estimates machine start as now minus the system tick counter; e.g. 3,600,000 ms of
        // uptime gives a start one hour before now.
        var machineStartedUtc = now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        Guid? runId = null;
        // Excluded names are filtered here and checked again in the processor when the job runs.
        foreach (var database in databases.Where(name => !BackupDatabaseRules.IsExcluded(name)))
        {
            // At most one active job per server and database: while one exists, nothing new is
            // queued for that pair.
            if (await _jobStore.HasActiveAsync(server, database, cancellationToken))
            {
                continue;
            }

            // The UpdatedUtc of the last handled job (null when there is none) is what the due
            // check measures the schedule from.
            var lastHandled = await _jobStore.GetLastHandledAsync(server, database, cancellationToken);
            if (!settings.Backup.IsDue(lastHandled?.UpdatedUtc, now, _agentStartedUtc, machineStartedUtc))
            {
                continue;
            }

            // Every job queued in one cycle shares a run, which later gets one summary.
            runId ??= Guid.NewGuid();
            // A new job starts Queued with equal created and updated times; its run id ties it to
            // the other jobs queued in this cycle.
            await _jobStore.EnqueueAsync(new BackupJobRecord
            {
                Id = Guid.NewGuid(),
                RunId = runId,
                SqlInstance = server,
                DatabaseName = database,
                Status = BackupJobStatus.Queued,
                CreatedUtc = now,
                UpdatedUtc = now
            }, cancellationToken);
        }
    }

    private async Task ProcessRunnableJobsAsync(AgentSettings settings, CancellationToken cancellationToken)
    {
        // At most 100 jobs are taken per cycle, and they are processed one after another on this
        // cycle.
        foreach (var job in await _jobStore.GetRunnableAsync(100, cancellationToken))
        {
            // A Failed job becomes Exhausted without being run when retries are off, and it is
            // left Failed for a later cycle while its retry is not yet due; jobs in any other
            // status go straight to the processor.
            if (job.Status == BackupJobStatus.Failed)
            {
                if (!settings.Backup.RetryEnabled)
                {
                    await _jobStore.UpdateAsync(
                        job with { Status = BackupJobStatus.Exhausted, UpdatedUtc = DateTimeOffset.UtcNow },
                        cancellationToken);
                    continue;
                }

                if (!settings.Backup.IsRetryDue(job.UpdatedUtc, DateTimeOffset.UtcNow))
                {
                    continue;
                }
            }

            await _processor.ProcessAsync(job, settings, cancellationToken);
        }
    }

    private async Task QueueRunSummariesAsync(AgentSettings settings, CancellationToken cancellationToken)
    {
        // At most 100 runs are summarised per cycle; any remaining ones are picked up by later
        // cycles.
        foreach (var runId in await _jobStore.GetRunsAwaitingSummaryAsync(100, cancellationToken))
        {
            var jobs = await _jobStore.GetRunAsync(runId, cancellationToken);
            // Only Completed, Skipped and Exhausted get their own counts; a job in any other
            // status counts only toward the total.
            var completed = jobs.Count(job => job.Status == BackupJobStatus.Completed);
            var details = new Dictionary<string, string>
            {
                ["run_id"] = runId.ToString("D"),
                ["total"] = jobs.Count.ToString(),
                ["completed"] = completed.ToString(),
                ["skipped"] = jobs.Count(job => job.Status == BackupJobStatus.Skipped).ToString(),
                ["exhausted"] = jobs.Count(job => job.Status == BackupJobStatus.Exhausted).ToString()
            };
            // Notification addresses travel inside the event details and are added only when email
            // notifications are enabled.
            if (settings.Backup.EmailNotificationsEnabled)
            {
                details["notification_emails"] = string.Join(",", settings.Backup.NotificationEmails);
            }

            // E.g. 3 jobs with 2 completed gives an error-level event with success false; a run
            // with no jobs has 0 == 0 and counts as all completed.
            var allCompleted = completed == jobs.Count;
            await _auditLogger.RecordAsync(
                "backup_run",
                "backup_run_summary",
                allCompleted
                    ? $"Всички {jobs.Count} архива от цикъла са успешни."
                    : $"Успешни архиви: {completed} от {jobs.Count}.",
                allCompleted ? "information" : "error",
                success: allCompleted,
                details: details);
            // Marking the run comes after the event is recorded and keeps it from being summarised
            // again in a later cycle.
            await _jobStore.MarkRunSummaryQueuedAsync(runId, cancellationToken);
        }
    }
}
