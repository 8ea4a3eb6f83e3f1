using System.Text.Json.Serialization;

namespace TalsaRio.Backup.Core;

public sealed record CalendarRetentionSettings(
    [property: JsonPropertyName("recentArchiveCount")] int RecentArchiveCount,
    [property: JsonPropertyName("dailyRestorePointCount")] int DailyRestorePointCount,
    [property: JsonPropertyName("weeklyRestorePointCount")] int WeeklyRestorePointCount,
    [property: JsonPropertyName("monthlyRestorePointCount")] int MonthlyRestorePointCount)
{
    /// <summary>
    /// The sum has no overflow check, so very large counts wrap around; for example, 7 recent, 7
    /// daily, 4 weekly and 12 monthly give a cap of 30.
    /// </summary>
    public int MaximumArchiveCount => RecentArchiveCount + DailyRestorePointCount + WeeklyRestorePointCount + MonthlyRestorePointCount;
}

/// <summary>
/// Carries only System.Text.Json's default property names, so its JSON keys follow the C# names
/// unless the serializer options rename them.
/// </summary>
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
