/*
 * Keeps one catalog database out of backup and restore. IsExcluded matches its name after trimming
 * and ignoring case, treats null as not excluded, and EnsureAllowed throws for it.
 */
namespace TalsaRio.Backup.Core;

public static class BackupDatabaseRules
{
    public const string ExcludedTelbebexCatalog = "TelbebexDatabasesCatalog";

    public static bool IsExcluded(string? databaseName)
    {
        return string.Equals(
            databaseName?.Trim(),
            ExcludedTelbebexCatalog,
            StringComparison.OrdinalIgnoreCase);
    }

    public static void EnsureAllowed(string? databaseName)
    {
        if (IsExcluded(databaseName))
        {
            throw new InvalidOperationException(
                $"Системната база `{ExcludedTelbebexCatalog}` е изключена от архивиране и възстановяване.");
        }
    }
}
