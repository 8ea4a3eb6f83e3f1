/*
 * Checks `BackupScheduleSettings` across its daily, weekly, monthly, startup and manual modes.
 * `IsDue` takes the last backup time (or null), the current time and two further instants; these
 * tests pass the agent start time for both of the last two. `GetNextOccurrenceUtc` gives the next
 * slot after a time, and optionally after a last backup. The tests also check the text from
 * `Describe` and the failures from `Validate`.
 */
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.Tests;

public class ScheduleTests
{
    // 3 March 2025 is a Monday.
    private static DateTimeOffset At(int month, int day, int hour, int minute = 0) =>
        new(2025, month, day, hour, minute, 0, TimeSpan.Zero);

    /// <summary>
    /// Pins the time zone to UTC so that schedule times such as "01:00" equal the UTC instants
    /// built by `At`.
    /// </summary>
    private static BackupScheduleSettings Utc(BackupScheduleSettings schedule) => schedule with { TimeZoneId = "UTC" };

    [Fact]
    public void DailyOnce_IsDueAfterItsSlotUntilABackupCompletes_AndMissedSlotsWaitForTheStartupDelay()
    {
        // A single daily time at 01:00, with a 5-minute delay before a missed slot is caught up.
        var schedule = Utc(new BackupScheduleSettings { Times = ["01:00"], MissedStartupDelayMinutes = 5 });
        var start = At(3, 3, 0);

        // The agent was already running when 01:00 passed and there is no backup yet, so it is due
        // at 01:05 without any startup delay.
        Assert.True(schedule.IsDue(null, At(3, 3, 1, 5), start, start));
        // A backup at 01:01 covers today's slot. The next slot is 01:00 on 4 March.
        Assert.False(schedule.IsDue(At(3, 3, 1, 1), At(3, 3, 2), start, start));
        Assert.Equal(At(3, 4, 1), schedule.GetNextOccurrenceUtc(At(3, 3, 2)));

        // The slot passed before this agent started: a missed backup after the delay only.
        var lateStart = At(3, 3, 10);
        // Started at 10:00 after the slot had passed: not due at 10:01, inside the 5-minute delay,
        // but due at 10:06. With `RunMissedAtStartup` off, the missed slot is never caught up.
        Assert.False(schedule.IsDue(null, lateStart.AddMinutes(1), lateStart, lateStart));
        Assert.True(schedule.IsDue(null, lateStart.AddMinutes(6), lateStart, lateStart));
        Assert.False((schedule with { RunMissedAtStartup = false })
            .IsDue(null, lateStart.AddMinutes(6), lateStart, lateStart));
    }

    [Fact]
    public void MultipleTimes_UseTheNextTimeOfTheDay()
    {
        var schedule = Utc(new BackupScheduleSettings
        {
            DailyKind = DailyScheduleKind.MultipleTimes,
            Times = ["13:00", "09:00"]
        });

        // Times are given out of order. From 10:00 the next slot is still 13:00.
        Assert.Equal(At(3, 3, 13), schedule.GetNextOccurrenceUtc(At(3, 3, 10)));
        // The last backup at 09:01 covered the 09:00 slot, but the 13:00 slot has passed since, so
        // it is due at 13:05.
        Assert.True(schedule.IsDue(At(3, 3, 9, 1), At(3, 3, 13, 5), At(3, 3, 0), At(3, 3, 0)));
        // The description lists the times sorted, not in the order given.
        Assert.Equal("Всеки ден в 09:00, 13:00 ч.", schedule.Describe());
    }

    [Fact]
    public void Interval_CountsFromTheLastBackup_OrFromTheAgentStart()
    {
        // Backups every 60 minutes, and missed runs are not caught up at startup.
        var schedule = Utc(new BackupScheduleSettings
        {
            DailyKind = DailyScheduleKind.Interval,
            IntervalMinutes = 60,
            RunMissedAtStartup = false
        });
        var start = At(3, 3, 8);

        // With a last backup at 10:00, the schedule is not due at 10:59 but is due at exactly
        // 11:00.
        Assert.False(schedule.IsDue(At(3, 3, 10), At(3, 3, 10, 59), start, start));
        Assert.True(schedule.IsDue(At(3, 3, 10), At(3, 3, 11), start, start));
        // With no backup yet, the interval counts from the agent start at 08:00, so it becomes due
        // at 09:00.
        Assert.False(schedule.IsDue(null, At(3, 3, 8, 30), start, start));
        Assert.True(schedule.IsDue(null, At(3, 3, 9), start, start));
        // The next occurrence comes from the last backup (10:00 plus 60 minutes = 11:00), not from
        // the 10:30 "now".
        Assert.Equal(At(3, 3, 11), schedule.GetNextOccurrenceUtc(At(3, 3, 10, 30), At(3, 3, 10)));
        Assert.Equal("На всеки 1 час след последния успешен архив.", schedule.Describe());
    }

    [Fact]
    public void Weekly_RunsOnTheChosenDays()
    {
        var schedule = Utc(new BackupScheduleSettings
        {
            Mode = BackupScheduleMode.Weekly,
            WeekDays = [DayOfWeek.Sunday, DayOfWeek.Wednesday],
            Time = "02:30"
        });

        // From Monday 3 March at 12:00, the next chosen day is Wednesday 5 March at 02:30. Sunday
        // 9 March comes later.
        Assert.Equal(new DateTimeOffset(2025, 3, 5, 2, 30, 0, TimeSpan.Zero), schedule.GetNextOccurrenceUtc(At(3, 3, 12)));
        // The description orders the days Wednesday then Sunday, not as they were given.
        Assert.Equal("Всяка седмица: сряда, неделя, в 02:30 ч.", schedule.Describe());
    }

    [Fact]
    public void MonthlyByDay_CapsToTheMonthLength_AndZeroMeansTheLastDay()
    {
        // With no time set, monthly slots fall at 01:00.
        var day31 = Utc(new BackupScheduleSettings { Mode = BackupScheduleMode.Monthly, MonthDay = 31 });
        var lastDay = day31 with { MonthDay = 0 };

        // Day 31 in February 2025 is capped to the 28th.
        Assert.Equal(At(2, 28, 1), day31.GetNextOccurrenceUtc(At(2, 1, 0)));
        // A `MonthDay` of 0 means the last day of the month, which is 31 March here.
        Assert.Equal(At(3, 31, 1), lastDay.GetNextOccurrenceUtc(At(3, 1, 0)));
        Assert.Equal("В последния ден на всеки месец в 01:00 ч.", lastDay.Describe());
    }

    [Fact]
    public void MonthlyByWeekday_FindsTheNthAndTheLastWeekday()
    {
        var secondMonday = Utc(new BackupScheduleSettings
        {
            Mode = BackupScheduleMode.Monthly,
            MonthlyKind = MonthlyScheduleKind.WeekdayOfMonth,
            WeekOfMonth = 2,
            MonthWeekDay = DayOfWeek.Monday
        });
        var lastFriday = secondMonday with { WeekOfMonth = -1, MonthWeekDay = DayOfWeek.Friday };

        // 3 March is the first Monday, so the second Monday is the 10th.
        Assert.Equal(At(3, 10, 1), secondMonday.GetNextOccurrenceUtc(At(3, 1, 0)));
        // `WeekOfMonth` -1 picks the last matching weekday. 31 March is a Monday, so the last
        // Friday is the 28th.
        Assert.Equal(At(3, 28, 1), lastFriday.GetNextOccurrenceUtc(At(3, 1, 0)));
        Assert.True(lastFriday.IsDue(null, At(3, 28, 2), At(3, 1, 0), At(3, 1, 0)));
        Assert.Equal("Всеки последен петък от месеца в 01:00 ч.", lastFriday.Describe());
    }

    [Fact]
    public void OnStartup_IsDueOncePerBootAfterTheDelay_AndManualNever()
    {
        // Startup mode with a 5-minute delay after the agent starts.
        var schedule = Utc(new BackupScheduleSettings { Mode = BackupScheduleMode.OnStartup, StartupDelayMinutes = 5 });
        var boot = At(3, 3, 8);

        Assert.False(schedule.IsDue(null, boot.AddMinutes(4), boot, boot));
        // A backup from before this boot does not count. The schedule becomes due once the full 5
        // minutes have passed.
        Assert.True(schedule.IsDue(At(3, 2, 8), boot.AddMinutes(5), boot, boot));
        // A backup taken after this boot means it is not due again until the next boot.
        Assert.False(schedule.IsDue(boot.AddMinutes(6), boot.AddMinutes(30), boot, boot));

        var manual = schedule with { Mode = BackupScheduleMode.Manual };
        // Manual mode is never due and has no next occurrence.
        Assert.False(manual.IsDue(null, boot.AddDays(30), boot, boot));
        Assert.Null(manual.GetNextOccurrenceUtc(boot));
    }

    [Fact]
    public void Validate_RejectsBrokenSchedules()
    {
        // `MultipleTimes` with just one time is rejected.
        Assert.Throws<InvalidDataException>(() => new BackupScheduleSettings
        { DailyKind = DailyScheduleKind.MultipleTimes, Times = ["01:00"] }.Validate());
        // An interval of 10 minutes is rejected.
        Assert.Throws<InvalidDataException>(() => new BackupScheduleSettings
        { DailyKind = DailyScheduleKind.Interval, IntervalMinutes = 10 }.Validate());
        // The default daily kind rejects two times, and "25:00" is not a valid hour.
        Assert.Throws<InvalidDataException>(() => new BackupScheduleSettings { Times = ["01:00", "13:00"] }.Validate());
        Assert.Throws<InvalidDataException>(() => new BackupScheduleSettings { Times = ["25:00"] }.Validate());
        // Weekly mode needs at least one day.
        Assert.Throws<InvalidDataException>(() => new BackupScheduleSettings
        { Mode = BackupScheduleMode.Weekly, WeekDays = [] }.Validate());
        // `WeekOfMonth` 5 is rejected, while the values 2 and -1 used above are accepted.
        Assert.Throws<InvalidDataException>(() => new BackupScheduleSettings
        {
            Mode = BackupScheduleMode.Monthly,
            MonthlyKind = MonthlyScheduleKind.WeekdayOfMonth,
            WeekOfMonth = 5
        }.Validate());
    }
}
