using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

/// <summary>
/// The pipeline stages a backup passes through. Ordered so a later value
/// means the job has progressed further.
/// </summary>
public enum BackupJobStatus
{
    /// <summary>Waiting for the worker to pick it up.</summary>
    Queued = 0,
    /// <summary>The SQL Native or SQL Compact backup is running.</summary>
    BackingUp,
    /// <summary>RESTORE VERIFYONLY is checking the fresh backup.</summary>
    Verifying,
    /// <summary>The verified backup is being buffered to a local ZIP before upload.</summary>
    Compressing,
    /// <summary>The archive set is being uploaded to the cloud destination.</summary>
    Uploading,
    /// <summary>Reconciling cloud copy counts against the retention policy.</summary>
    CloudCheck,
    /// <summary>Everything finished successfully.</summary>
    Completed,
    /// <summary>The final attempt failed and will not be retried.</summary>
    Failed,

    /// <summary>An automatic retry was denied because this exact failure signature has failed twice in succession.</summary>
    Exhausted,

    /// <summary>The failure was classified <c>Permanent</c> — the backup could not possibly succeed on a retry (e.g. the source database no longer exists on the SQL instance).</summary>
    Skipped
}

/// <summary>How a job's schedule decides when it runs.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BackupScheduleMode
{
    /// <summary>Runs on a daily clock time.</summary>
    Daily,
    /// <summary>Runs on a clock time on the selected weekdays.</summary>
    Weekly,
    /// <summary>Runs on a clock time on the selected day(s) of the month.</summary>
    Monthly,
    /// <summary>Runs once when the agent service starts.</summary>
    OnStartup,
    /// <summary>Never runs automatically; only started from the agent UI.</summary>
    Manual
}

/// <summary>
/// How the daily schedule interacts with the rest of the day after the first run.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DailyScheduleKind
{
    /// <summary>Run once per day at <see cref="ScheduleSettings.DailyTimeOfDay"/>.</summary>
    Once,

    /// <summary>
    /// Run at every time in <see cref="ScheduleSettings.DailyTimes"/> (comma-separated
    /// "HH:mm"). For example <c>"09:00, 13:00, 17:00"</c> backs up three times a day.
    /// </summary>
    MultipleTimes,

    /// <summary>
    /// Run once at <see cref="ScheduleSettings.DailyTimeOfDay"/>, then again every
    /// <see cref="ScheduleSettings.DailyInterval"/> for the rest of the day.
    /// </summary>
    Interval
}
