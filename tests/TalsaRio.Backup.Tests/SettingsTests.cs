/*
 * Covers the policy and agent settings rules. It checks how `BackupPolicySettings` derives its
 * effective schedule, the due and retry checks, and `Validate` for policy and agent settings. It
 * also covers the local administrator password, the lenient UTC timestamp parser and the rule that
 * keeps the catalog database out of backups.
 */
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Tests;

public class SettingsTests
{
    /// <summary>
    /// An absolute path under the temp folder, because `Validate` rejects a relative staging
    /// directory.
    /// </summary>
    private static readonly string Staging = Path.Combine(Path.GetTempPath(), "staging");

    private static BackupPolicySettings Policy() => new() { StagingDirectory = Staging };

    [Fact]
    public void GetEffectiveSchedule_PrefersSchedule_ThenScheduleTimes_ThenTheIntervalAsSet()
    {
        // An explicit `Schedule` wins over `ScheduleTimes`. Its "UTC" time zone still comes back
        // replaced with "Europe/Sofia" in the effective schedule.
        var explicitSchedule = Policy() with
        {
            Schedule = new BackupScheduleSettings { Mode = BackupScheduleMode.Weekly, TimeZoneId = "UTC" },
            ScheduleTimes = ["01:00"]
        };
        Assert.Equal(BackupScheduleMode.Weekly, explicitSchedule.GetEffectiveSchedule().Mode);
        Assert.Equal("Europe/Sofia", explicitSchedule.GetEffectiveSchedule().TimeZoneId);

        // Two legacy times become `MultipleTimes`, and one becomes `Once`.
        var times = (Policy() with { ScheduleTimes = ["01:00", "13:00"] }).GetEffectiveSchedule();
        Assert.Equal(DailyScheduleKind.MultipleTimes, times.DailyKind);
        Assert.Equal(DailyScheduleKind.Once, (Policy() with { ScheduleTimes = ["01:00"] }).GetEffectiveSchedule().DailyKind);

        // Without any schedule or times, the policy falls back to an interval schedule of 1440
        // minutes.
        var interval = Policy().GetEffectiveSchedule();
        Assert.Equal(DailyScheduleKind.Interval, interval.DailyKind);
        Assert.Equal(1440, interval.IntervalMinutes);
        var last = new DateTimeOffset(2025, 3, 3, 1, 0, 0, TimeSpan.Zero);
        // With the default 1440-minute interval, 13 hours after the last backup is not yet due.
        // With `IntervalMinutes` set to 15, 20 minutes after it is due.
        Assert.False(Policy().IsDue(last, last.AddHours(13)));
        Assert.True((Policy() with { IntervalMinutes = 15 }).IsDue(last, last.AddMinutes(20)));
    }

    [Fact]
    public void PolicyValidate_AcceptsDefaults_AndRejectsEachBrokenRule()
    {
        // The defaults pass once the staging path is absolute. Each line below breaks one rule and
        // expects `InvalidDataException`.
        Policy().Validate();
        Assert.Throws<InvalidDataException>(() => (Policy() with { StagingDirectory = "staging" }).Validate());
        Assert.Throws<InvalidDataException>(() => (Policy() with { IncludeAllUserDatabases = false }).Validate());
        Assert.Throws<InvalidDataException>(() => (Policy() with
        { RetentionDay = 0, RetentionWeek = 0, RetentionMonth = 0, RetentionYear = 0 }).Validate());
        // Archive folders that differ only in letter case count as the same folder.
        Assert.Throws<InvalidDataException>(() => (Policy() with
        { LocalArchiveDirectory = Staging + "/a", SecondaryArchiveDirectory = Staging + "/A" }).Validate());
        // A network share user name on its own is rejected.
        Assert.Throws<InvalidDataException>(() => (Policy() with { NetworkShareUserName = "user" }).Validate());
        Assert.Throws<InvalidDataException>(() => (Policy() with
        { EmailNotificationsEnabled = true, NotificationEmails = ["not an address"] }).Validate());
        // A 1024-byte storage limit is rejected.
        Assert.Throws<InvalidDataException>(() => (Policy() with { StorageLimitBytes = 1024 }).Validate());
    }

    [Fact]
    public void RetryIsDue_OnlyWithRetriesOnAndAfterTheInterval()
    {
        var failed = new DateTimeOffset(2025, 3, 3, 10, 0, 0, TimeSpan.Zero);
        // The default retry wait is 30 minutes: 29 minutes after a failure is too early, and 30 is
        // due. With retries off, it is never due.
        Assert.False(Policy().IsRetryDue(failed, failed.AddMinutes(29)));
        Assert.True(Policy().IsRetryDue(failed, failed.AddMinutes(30)));
        Assert.False((Policy() with { RetryEnabled = false }).IsRetryDue(failed, failed.AddDays(1)));
    }

    [Fact]
    public void AgentSettingsValidate_NeedsAProtectionAndAcceptsHttpOnlyOnLoopback()
    {
        var sql = new SqlAgentSettings { Server = "localhost" };
        var bare = new AgentSettings { Sql = sql, Backup = Policy() };
        // A bare agent with neither a local administrator password nor remote settings fails
        // validation.
        Assert.Throws<InvalidDataException>(bare.Validate);

        (bare with { LocalAdministrator = LocalAdministratorPassword.Create("correct horse") }).Validate();

        // Builds remote settings that differ only in the server URL.
        RemoteAgentSettings Remote(string url) => new()
        {
            ServerBaseUrl = url,
            AccountId = "1",
            AccountEmail = "owner@example.com",
            DeviceId = "device",
            ProtectedDeviceToken = "token"
        };
        (bare with { Remote = Remote("http://127.0.0.1:8080/api/") }).Validate();
        Assert.Throws<InvalidDataException>((bare with { Remote = Remote("http://fenvoro.example/api/") }).Validate);
        // SQL password authentication with no further SQL settings fails even when a local
        // password is present.
        Assert.Throws<InvalidDataException>((bare with
        {
            LocalAdministrator = LocalAdministratorPassword.Create("correct horse"),
            Sql = sql with { AuthenticationMode = SqlAuthenticationMode.SqlPassword }
        }).Validate);
    }

    [Fact]
    public void LocalAdministratorPassword_VerifiesOnlyTheRightPassword_AndRejectsShortOnes()
    {
        var stored = LocalAdministratorPassword.Create("correct horse");
        // A single changed character fails verification. The 5-character "short" is refused at
        // creation, while the 13-character "correct horse" is accepted.
        Assert.True(LocalAdministratorPassword.Verify("correct horse", stored));
        Assert.False(LocalAdministratorPassword.Verify("correct hors3", stored));
        Assert.Throws<ArgumentException>(() => LocalAdministratorPassword.Create("short"));
    }

    [Fact]
    public void UtcTimestampParser_ReadsOffsetsAsUtc_AndBadTextAsMinimum()
    {
        // An offset of +02:00 is converted, so 10:00 becomes 08:00 UTC. Text without an offset is
        // taken as UTC already.
        Assert.Equal(new DateTimeOffset(2025, 3, 3, 8, 0, 0, TimeSpan.Zero), UtcTimestampParser.ParseOrMinimum("2025-03-03T10:00:00+02:00"));
        Assert.Equal(new DateTimeOffset(2025, 3, 3, 10, 0, 0, TimeSpan.Zero), UtcTimestampParser.ParseOrMinimum("2025-03-03 10:00:00"));
        // Unparseable text and null both give `DateTimeOffset.MinValue` instead of throwing.
        Assert.Equal(DateTimeOffset.MinValue, UtcTimestampParser.ParseOrMinimum("yesterday"));
        Assert.Equal(DateTimeOffset.MinValue, UtcTimestampParser.ParseOrMinimum(null));
    }

    [Fact]
    public void BackupDatabaseRules_ExcludeTheCatalogInAnyCase()
    {
        // The catalog name is matched regardless of letter case and surrounding spaces. Null is
        // not excluded. `EnsureAllowed` throws `InvalidOperationException` only for the excluded
        // name.
        Assert.True(BackupDatabaseRules.IsExcluded(" telbebexdatabasescatalog "));
        Assert.False(BackupDatabaseRules.IsExcluded(null));
        Assert.Throws<InvalidOperationException>(() => BackupDatabaseRules.EnsureAllowed("TelbebexDatabasesCatalog"));
        BackupDatabaseRules.EnsureAllowed("DeltaPro_1");
    }
}
