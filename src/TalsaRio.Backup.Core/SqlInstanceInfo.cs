/*
 * Records describing SQL Server instances, server details, databases and restore files; only the
 * database record adds behaviour, a display label.
 */
namespace TalsaRio.Backup.Core;

public sealed record SqlInstanceInfo(
    string InstanceName,
    string ServerName,
    string ServiceName,
    string ServiceStatus,
    string? InstanceId = null);

public sealed record SqlServerDetails(
    string ProductVersion,
    string ProductLevel,
    string Edition,
    string ServerName,
    string MachineName);

public sealed record SqlDatabaseInfo(
    string Name,
    string State,
    string RecoveryModel,
    long SizeBytes,
    DateTimeOffset? LastFullBackupUtc,
    string? DisplayName = null)
{
    public string DisplayLabel
    {
        get
        {
            // Trimming first means a padded copy of the name is still seen as equal.
            var trimmedDisplayName = DisplayName?.Trim();

            // With DisplayName " Sales " and Name "SalesDb" this returns "Sales (SalesDb)". With
            // "salesdb", which matches ignoring case, it returns just "SalesDb".
            if (!string.IsNullOrWhiteSpace(trimmedDisplayName) &&
                !string.Equals(trimmedDisplayName, Name, StringComparison.OrdinalIgnoreCase))
            {
                return $"{trimmedDisplayName} ({Name})";
            }

            return Name;
        }
    }
}

public sealed record SqlRestoreFile(
    string LogicalName,
    string PhysicalName,
    string Type);
