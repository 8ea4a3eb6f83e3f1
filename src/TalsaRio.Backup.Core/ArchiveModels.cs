/*
 * Holds the calendar retention rule that picks which of one database's archives to expire, and the
 * record describing a newly created archive.
 */
using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

public sealed record CalendarRetentionSettings(
    [property: JsonPropertyName("recentArchiveCount")] int RecentArchiveCount,
    [property: JsonPropertyName("dailyRestorePointCount")] int DailyRestorePointCount,
    [property: JsonPropertyName("weeklyRestorePointCount")] int WeeklyRestorePointCount,
    [property: JsonPropertyName("monthlyRestorePointCount")] int MonthlyRestorePointCount)
{
    /// <summary>
    /// Sum of the four counts, for example 3 + 7 + 4 + 12 = 26.
    /// </summary>
    public int MaximumArchiveCount => RecentArchiveCount + DailyRestorePointCount + WeeklyRestorePointCount + MonthlyRestorePointCount;

    /// <summary>
    /// Takes one database's archives and returns those that no count keeps: the newest
    /// RecentArchiveCount, and the newest archive of each of the last DailyRestorePointCount days,
    /// WeeklyRestorePointCount ISO weeks and MonthlyRestorePointCount months (UTC) that hold one.
    /// </summary>
    public IReadOnlyList<T> SelectExpired<T>(IEnumerable<T> archives, Func<T, DateTimeOffset> createdUtc)
    {
        // Newest first, so Take and group.First pick the newest items, and GroupBy yields the
        // newest periods first.
        T[] newestFirst = archives.OrderByDescending(createdUtc).ToArray();
        // Math.Max turns negative counts into zero.
        HashSet<T> kept = [.. newestFirst.Take(Math.Max(0, RecentArchiveCount))];
        // Adds the first archive of each of the newest count periods; an archive already kept
        // still uses up its period's slot.
        void KeepNewestPerPeriod(int count, Func<DateTime, string> period) =>
            kept.UnionWith(newestFirst
                .GroupBy(archive => period(createdUtc(archive).UtcDateTime))
                .Take(Math.Max(0, count))
                .Select(group => group.First()));
        KeepNewestPerPeriod(DailyRestorePointCount, date => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // Pairs the ISO week with the ISO year, so a late-December date in week 1 gets the next
        // year's key.
        KeepNewestPerPeriod(WeeklyRestorePointCount, date => $"{System.Globalization.ISOWeek.GetYear(date)}-W{System.Globalization.ISOWeek.GetWeekOfYear(date)}");
        KeepNewestPerPeriod(MonthlyRestorePointCount, date => date.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
        // Example: with RecentArchiveCount 2 and DailyRestorePointCount 1, archives at 10:00 and
        // 08:00 today and 09:00 yesterday keep both of today's, so yesterday's is expired.
        return newestFirst.Where(archive => !kept.Contains(archive)).ToArray();
    }
}

public sealed record CreateArchiveRequest(
    string SqlInstance,
    string DatabaseName,
    string SqlServerVersion,
    string BackupFilePath,
    DateTimeOffset BackupStartedUtc,
    DateTimeOffset BackupCompletedUtc,
    bool VerificationSucceeded,
    string VerificationMethod = "RESTORE VERIFYONLY",
    string? ProductName = null,
    string? CompanyName = null,
    string? DatabaseDisplayName = null);
