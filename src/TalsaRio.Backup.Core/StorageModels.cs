/*
 * Estimates whether a cloud storage quota can hold the configured number of restore points for
 * every database. Estimate takes each database's newest observed archive size and falls back to
 * conservative sizes for databases with no valid samples. It then multiplies the archive set by
 * the retention count and projects daily growth from the oldest-to-newest size change.
 * DetermineStatus grades the result, and saturating arithmetic caps sums and products at
 * long.MaxValue instead of wrapping.
 */
namespace TalsaRio.Backup.Core;

public sealed record ArchiveCapacitySample(
    string DatabaseName,
    long SizeBytes,
    DateTimeOffset CreatedUtc);

public sealed record DatabaseCapacityInput(
    string DatabaseName,
    long ConservativeArchiveSizeBytes);

public sealed record StorageCapacityEstimate(
    StorageCapacityStatus Status,
    long UsedBytes,
    long LimitBytes,
    long FreeBytes,
    long LatestArchiveSetBytes,
    long EstimatedRequiredBytes,
    long DeficitBytes,
    int DatabaseCount,
    int ConfiguredRestorePoints,
    double? EstimatedDaysUntilLimit,
    bool UsesObservedArchiveSizes)
{
    /// <summary>
    /// Only Critical demands action; Warning is informational.
    /// </summary>
    public bool ActionRequired => Status is StorageCapacityStatus.Critical;
}

public static class StorageCapacityEstimator
{
    public static StorageCapacityEstimate Estimate(
        IEnumerable<ArchiveCapacitySample> samples,
        IEnumerable<DatabaseCapacityInput> fallbackDatabases,
        CalendarRetentionSettings retention,
        long usedBytes,
        long limitBytes)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(fallbackDatabases);
        ArgumentNullException.ThrowIfNull(retention);

        // A zero limit is rejected, which also keeps the divisions by limitBytes in
        // DetermineStatus defined.
        if (usedBytes < 0 || limitBytes < 1)
        {
            throw new ArgumentOutOfRangeException(
                usedBytes < 0 ? nameof(usedBytes) : nameof(limitBytes));
        }

        // Samples with a blank name or non-positive size are dropped before grouping, so they
        // affect neither sizes nor growth.
        ArchiveCapacitySample[] validSamples = samples
            .Where(sample => !string.IsNullOrWhiteSpace(sample.DatabaseName) && sample.SizeBytes > 0)
            .ToArray();
        IGrouping<string, ArchiveCapacitySample>[] grouped = validSamples
            .GroupBy(sample => sample.DatabaseName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        Dictionary<string, long> latestByDatabase = grouped
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(sample => sample.CreatedUtc).First().SizeBytes,
                StringComparer.OrdinalIgnoreCase);
        // Read before fallbacks are merged, so this reports whether any real archive size was seen
        // at all.
        bool usesObservedSizes = latestByDatabase.Count > 0;

        foreach (DatabaseCapacityInput database in fallbackDatabases.Where(
            database => !string.IsNullOrWhiteSpace(database.DatabaseName)
                && database.ConservativeArchiveSizeBytes > 0))
        {
            // TryAdd keeps an observed size over a fallback, matching names case-insensitively
            // through the dictionary's comparer.
            latestByDatabase.TryAdd(database.DatabaseName, database.ConservativeArchiveSizeBytes);
        }

        long latestArchiveSetBytes = SaturatingSum(latestByDatabase.Values);
        // Clamped to at least one restore point, so a zero or negative retention count still
        // reserves one archive set.
        int retainedArchivesPerDatabase = Math.Max(1, retention.MaximumArchiveCount);
        // Example: newest archives of 2 GB and 3 GB with 4 restore points give a 5 GB set and 20
        // GB required.
        long estimatedRequiredBytes = SaturatingMultiply(
            latestArchiveSetBytes,
            retainedArchivesPerDatabase);
        // Clamped at zero when usage already exceeds the limit.
        long freeBytes = Math.Max(0, limitBytes - usedBytes);
        // Compares the projected need with the whole limit, not with the current free space.
        long deficitBytes = Math.Max(0, estimatedRequiredBytes - limitBytes);

        double dailyDelta = 0;
        foreach (IGrouping<string, ArchiveCapacitySample> group in grouped)
        {
            ArchiveCapacitySample[] ordered = group
                .OrderBy(sample => sample.CreatedUtc)
                .ToArray();
            if (ordered.Length < 2)
            {
                continue;
            }

            double days = (ordered[^1].CreatedUtc - ordered[0].CreatedUtc).TotalDays;
            long deltaBytes = ordered[^1].SizeBytes - ordered[0].SizeBytes;
            // Spans under half a day and shrinking databases are ignored. Example: 1000 bytes on
            // day 0 and 1600 on day 3 give 200 bytes/day, times 4 restore points = 800/day.
            if (days >= 0.5 && deltaBytes > 0)
            {
                dailyDelta += deltaBytes / days * retainedArchivesPerDatabase;
            }
        }

        double? daysUntilLimit = null;
        if (dailyDelta > 0)
        {
            // Remaining headroom divided by combined daily growth; zero when the projection
            // already meets or exceeds the limit. Null means no measurable growth.
            daysUntilLimit = estimatedRequiredBytes < limitBytes
                ? (limitBytes - estimatedRequiredBytes) / dailyDelta
                : 0;
        }

        StorageCapacityStatus status = DetermineStatus(
            latestArchiveSetBytes: latestArchiveSetBytes,
            estimatedRequiredBytes: estimatedRequiredBytes,
            usedBytes: usedBytes,
            limitBytes: limitBytes,
            daysUntilLimit: daysUntilLimit);

        return new StorageCapacityEstimate(
            Status: status,
            UsedBytes: usedBytes,
            LimitBytes: limitBytes,
            FreeBytes: freeBytes,
            LatestArchiveSetBytes: latestArchiveSetBytes,
            EstimatedRequiredBytes: estimatedRequiredBytes,
            DeficitBytes: deficitBytes,
            DatabaseCount: latestByDatabase.Count,
            ConfiguredRestorePoints: retainedArchivesPerDatabase,
            EstimatedDaysUntilLimit: daysUntilLimit,
            UsesObservedArchiveSizes: usesObservedSizes);
    }

    private static StorageCapacityStatus DetermineStatus(
        long latestArchiveSetBytes,
        long estimatedRequiredBytes,
        long usedBytes,
        long limitBytes,
        double? daysUntilLimit)
    {
        // Nothing sized means no basis for a verdict.
        if (latestArchiveSetBytes < 1)
        {
            return StorageCapacityStatus.Unknown;
        }

        // A null daysUntilLimit fails the pattern, so without growth data only size thresholds
        // apply.
        if (estimatedRequiredBytes > limitBytes
            || latestArchiveSetBytes > limitBytes
            || daysUntilLimit is <= 7)
        {
            return StorageCapacityStatus.Critical;
        }

        // Example: 20 GB required against a 25 GB limit is 0.80, which reaches Warning.
        double projectedUsage = estimatedRequiredBytes / (double)limitBytes;
        double currentUsage = usedBytes / (double)limitBytes;
        return projectedUsage >= 0.80
            || currentUsage >= 0.85
            || daysUntilLimit is <= 30
            ? StorageCapacityStatus.Warning
            : StorageCapacityStatus.Healthy;
    }

    private static long SaturatingSum(IEnumerable<long> values)
    {
        long total = 0;
        foreach (long value in values)
        {
            // Negative values are treated as zero, which SaturatingAdd relies on since it assumes
            // a non-negative right operand.
            total = SaturatingAdd(total, Math.Max(0, value));
        }

        return total;
    }

    private static long SaturatingMultiply(long value, int multiplier)
    {
        if (value < 1 || multiplier < 1)
        {
            return 0;
        }

        // Dividing first tests for overflow without performing the overflowing multiplication.
        return value <= long.MaxValue / multiplier
            ? value * multiplier
            : long.MaxValue;
    }

    private static long SaturatingAdd(long left, long right)
        => left <= long.MaxValue - right ? left + right : long.MaxValue;
}
