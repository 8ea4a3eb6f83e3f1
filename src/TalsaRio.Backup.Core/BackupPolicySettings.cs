/*
 * Holds a backup policy as an immutable record with defaults: which databases to back up,
 * scheduling and retry timing, local and cloud calendar retention counts, storage limits, archive
 * folders, network share credentials and email notifications. Validate checks ranges and
 * cross-field rules and throws InvalidDataException with a Bulgarian message at the first
 * violation, including validation of the effective schedule. GetEffectiveSchedule picks one
 * schedule from three possible sources, and IsDue delegates to it. Retry timing is judged
 * separately by IsRetryDue.
 */
using System.Net.Mail;

using Path = System.IO.Path;

namespace TalsaRio.Backup.Core;

public sealed record BackupPolicySettings
{
    public bool IncludeAllUserDatabases { get; init; } = true;

    public IReadOnlyList<string> SelectedDatabases { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Default 1440 minutes, one day. It only drives scheduling when neither Schedule nor
    /// ScheduleTimes is set.
    /// </summary>
    public int IntervalMinutes { get; init; } = 24 * 60;

    public int RetryIntervalMinutes { get; init; } = 30;

    public bool RetryEnabled { get; init; } = true;

    /// <summary>
    /// Validate limits this to 0–20. IsRetryDue does not read it.
    /// </summary>
    public int MaxRetryAttempts { get; init; } = 3;

    public int RetentionPerDatabase { get; init; } = 7;

    /// <summary>
    /// Used only when Schedule is null. One entry yields a Once daily schedule, and two or more
    /// yield MultipleTimes.
    /// </summary>
    public IReadOnlyList<string> ScheduleTimes { get; init; } =
        Array.Empty<string>();

    /// <summary>
    /// Takes precedence over ScheduleTimes and IntervalMinutes. Its own TimeZoneId is replaced by
    /// this record's value.
    /// </summary>
    public BackupScheduleSettings? Schedule { get; init; }

    public string TimeZoneId { get; init; } = "Europe/Sofia";

    /// <summary>
    /// Local calendar buckets. Each must be 0–1000, and the four must sum to at least 1.
    /// </summary>
    public int RetentionDay { get; init; } = 4;

    public int RetentionWeek { get; init; } = 7;

    public int RetentionMonth { get; init; } = 4;

    public int RetentionYear { get; init; } = 12;

    public int CloudRetentionDay { get; init; } = 4;

    public int CloudRetentionWeek { get; init; } = 7;

    public int CloudRetentionMonth { get; init; } = 4;

    public int CloudRetentionYear { get; init; } = 12;

    /// <summary>
    /// Cloud limit defaults to 500 MiB and local to 50 GiB. Both must fall within 50 MiB–1 TiB
    /// inclusive.
    /// </summary>
    public long StorageLimitBytes { get; init; } = 500L * 1024L * 1024L;

    public long LocalStorageLimitBytes { get; init; } = 50L * 1024L * 1024L * 1024L;

    public string? LocalArchiveDirectory { get; init; }

    public string? SecondaryArchiveDirectory { get; init; }

    public string? NetworkShareUserName { get; init; }

    public string? ProtectedNetworkSharePassword { get; init; }

    /// <summary>
    /// When true, NetworkShareUserName must be "Everyone" in any casing. Because the user name and
    /// password must be set together, a password is then required as well.
    /// </summary>
    public bool UseEveryoneNetworkShareCompatibility { get; init; }

    public bool EmailNotificationsEnabled { get; init; }

    public IReadOnlyList<string> NotificationEmails { get; init; } =
        Array.Empty<string>();

    public required string StagingDirectory { get; init; }

    /// <summary>
    /// Checks run in a fixed order, so only the first failing rule is reported. A valid record
    /// returns without side effects.
    /// </summary>
    public void Validate()
    {
        if (!IncludeAllUserDatabases && SelectedDatabases.Count == 0)
        {
            throw new InvalidDataException(
                "Трябва да е избрана поне една база.");
        }

        // Accepts 15 to 10080 minutes, i.e. up to 7 days.
        if (IntervalMinutes is < 15 or > 7 * 24 * 60)
        {
            throw new InvalidDataException(
                "Backup interval-ът трябва да е между 15 минути и 7 дни.");
        }

        if (RetryIntervalMinutes is < 15 or > 24 * 60)
        {
            throw new InvalidDataException(
                "Повторният опит трябва да е между 15 минути и 24 часа.");
        }

        if (MaxRetryAttempts is < 0 or > 20)
        {
            throw new InvalidDataException(
                "Максималният брой повторни опити трябва да е между 0 и 20.");
        }

        if (RetentionPerDatabase is < 1 or > 1000)
        {
            throw new InvalidDataException(
                "Retention броят трябва да е между 1 и 1000.");
        }

        // Validates whichever schedule GetEffectiveSchedule would actually use. In the interval
        // case, IntervalMinutes is checked again by the schedule's own rules.
        GetEffectiveSchedule().Validate();

        // Example: all four counts at 0 passes the per-value check but fails the sum check. Day=1
        // with the rest at 0 is accepted.
        if ((new[]
            {
                RetentionDay, RetentionWeek, RetentionMonth, RetentionYear
            }).Any(value => value is < 0 or > 1000) ||
            RetentionDay + RetentionWeek + RetentionMonth + RetentionYear < 1)
        {
            throw new InvalidDataException("Невалидна локална retention политика.");
        }

        if ((new[]
            {
                CloudRetentionDay, CloudRetentionWeek, CloudRetentionMonth,
                CloudRetentionYear
            }).Any(value => value is < 0 or > 1000) ||
            CloudRetentionDay + CloudRetentionWeek + CloudRetentionMonth +
                CloudRetentionYear < 1)
        {
            throw new InvalidDataException("Невалидна cloud retention политика.");
        }

        // IsPathFullyQualified rejects relative paths, and on Windows also drive-relative ones
        // such as "C:data".
        if (string.IsNullOrWhiteSpace(StagingDirectory) ||
            !Path.IsPathFullyQualified(StagingDirectory))
        {
            throw new InvalidDataException(
                "Staging папката трябва да е абсолютен път.");
        }

        if (StorageLimitBytes is < 50L * 1024L * 1024L or
            > 1024L * 1024L * 1024L * 1024L)
        {
            throw new InvalidDataException(
                "Cloud storage лимитът трябва да е между 50 MB и 1 TB.");
        }

        if (LocalStorageLimitBytes is < 50L * 1024L * 1024L or
            > 1024L * 1024L * 1024L * 1024L)
        {
            throw new InvalidDataException(
                "Локалният storage лимит трябва да е между 50 MB и 1 TB.");
        }

        // An empty or whitespace archive folder is allowed and skips this check.
        if (!string.IsNullOrWhiteSpace(LocalArchiveDirectory) &&
            !Path.IsPathFullyQualified(LocalArchiveDirectory))
        {
            throw new InvalidDataException(
                "Основната локална папка за архиви трябва да е абсолютен път.");
        }

        if (!string.IsNullOrWhiteSpace(SecondaryArchiveDirectory) &&
            !Path.IsPathFullyQualified(SecondaryArchiveDirectory))
        {
            throw new InvalidDataException(
                "Допълнителната локална папка за архиви трябва да е абсолютен път.");
        }

        // Both paths are normalised with GetFullPath and compared case-insensitively, so
        // "D:\x\..\arch" and "d:\arch" count as the same folder.
        if (!string.IsNullOrWhiteSpace(LocalArchiveDirectory) &&
            !string.IsNullOrWhiteSpace(SecondaryArchiveDirectory) &&
            string.Equals(
                Path.GetFullPath(LocalArchiveDirectory),
                Path.GetFullPath(SecondaryArchiveDirectory),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Основната и допълнителната локална папка трябва да са различни.");
        }

        // The != on the two booleans acts as exclusive-or: it fails when exactly one of the user
        // name and password is blank.
        if (string.IsNullOrWhiteSpace(NetworkShareUserName) !=
            string.IsNullOrWhiteSpace(ProtectedNetworkSharePassword))
        {
            throw new InvalidDataException(
                "Потребителят и паролата за мрежовата папка трябва да са попълнени заедно.");
        }

        if (UseEveryoneNetworkShareCompatibility &&
            !string.Equals(
                NetworkShareUserName,
                "Everyone",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Режимът за съвместимост изисква Everyone достъп за мрежовата папка.");
        }
        // The addresses are only checked when notifications are enabled. Each one must parse with
        // MailAddress.TryCreate, and the list must hold 1–10 entries.
        if (EmailNotificationsEnabled &&
            (NotificationEmails.Count is < 1 or > 10 ||
                NotificationEmails.Any(
                    email => !MailAddress.TryCreate(email, out _))))
        {
            throw new InvalidDataException(
                "Email известията изискват между 1 и 10 валидни адреса.");
        }
    }

    public CalendarRetentionSettings GetLocalRetention() =>
        new(RetentionDay, RetentionWeek, RetentionMonth, RetentionYear);

    public CalendarRetentionSettings GetCloudRetention() =>
        new(
            CloudRetentionDay,
            CloudRetentionWeek,
            CloudRetentionMonth,
            CloudRetentionYear);

    /// <summary>
    /// Start times that are not supplied fall back to nowUtc before the call is handed to the
    /// effective schedule.
    /// </summary>
    public bool IsDue(
        DateTimeOffset? lastCompletedUtc,
        DateTimeOffset nowUtc,
        DateTimeOffset? schedulerStartedUtc = null,
        DateTimeOffset? machineStartedUtc = null)
    {
        return GetEffectiveSchedule().IsDue(
            lastCompletedUtc,
            nowUtc,
            schedulerStartedUtc ?? nowUtc,
            machineStartedUtc ?? nowUtc);
    }

    /// <summary>
    /// Example: failed at 10:00 with a 30-minute interval returns true from 10:30 inclusive. It
    /// always returns false when retries are disabled.
    /// </summary>
    public bool IsRetryDue(DateTimeOffset failedUtc, DateTimeOffset nowUtc)
    {
        return RetryEnabled &&
            nowUtc - failedUtc >= TimeSpan.FromMinutes(RetryIntervalMinutes);
    }

    /// <summary>
    /// Precedence is Schedule, then a non-empty ScheduleTimes, then IntervalMinutes. Every result
    /// carries this record's TimeZoneId.
    /// </summary>
    public BackupScheduleSettings GetEffectiveSchedule()
    {
        if (Schedule is not null)
        {
            // The with-expression returns a modified copy, leaving the stored Schedule untouched.
            return Schedule with { TimeZoneId = TimeZoneId };
        }

        if (ScheduleTimes.Count > 0)
        {
            return new BackupScheduleSettings
            {
                Mode = BackupScheduleMode.Daily,
                DailyKind = ScheduleTimes.Count == 1
                    ? DailyScheduleKind.Once
                    : DailyScheduleKind.MultipleTimes,
                Times = ScheduleTimes,
                TimeZoneId = TimeZoneId,
                RunMissedAtStartup = true,
                MissedStartupDelayMinutes = 0
            };
        }

        return new BackupScheduleSettings
        {
            Mode = BackupScheduleMode.Daily,
            DailyKind = DailyScheduleKind.Interval,
            IntervalMinutes = IntervalMinutes,
            TimeZoneId = TimeZoneId,
            RunMissedAtStartup = true,
            MissedStartupDelayMinutes = 0
        };
    }
}
