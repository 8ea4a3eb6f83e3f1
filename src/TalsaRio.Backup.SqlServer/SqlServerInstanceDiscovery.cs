/*
 * Lists the SQL Server instances on the local machine from two sources: Windows services named
 * like SQL Server engine services, and instance names registered in both the 64-bit and 32-bit
 * registry views. Registry entries are added first and carry the registry value's data. Services
 * with no registry entry are added afterwards, with that field null. Entries are keyed
 * case-insensitively by instance name, so each instance appears once, and the result is sorted by
 * name.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.SqlServer;

[SupportedOSPlatform("windows")]
public sealed class SqlServerInstanceDiscovery : ISqlInstanceDiscovery
{
    private const string InstanceRegistryPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

    public Task<IReadOnlyList<SqlInstanceInfo>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var sqlServices = ServiceController.GetServices()
            .Where(service => IsSqlServiceName(service.ServiceName))
            .ToDictionary(service => service.ServiceName, StringComparer.OrdinalIgnoreCase);

        var discovered = new Dictionary<string, SqlInstanceInfo>(StringComparer.OrdinalIgnoreCase);

        // When an instance is listed in both views, the 32-bit entry, read second, overwrites the
        // 64-bit one.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var names = localMachine.OpenSubKey(InstanceRegistryPath);
            if (names is null)
                continue;

            foreach (var rawName in names.GetValueNames())
            {
                var serviceName = ServiceNameForInstance(rawName);
                // A registered instance with no matching service is still reported, with the
                // status "NotFound".
                sqlServices.TryGetValue(serviceName, out var service);
                discovered[rawName] = new SqlInstanceInfo(
                    rawName,
                    ServerNameForInstance(rawName),
                    serviceName,
                    service?.Status.ToString() ?? "NotFound",
                    names.GetValue(rawName)?.ToString());
            }
        }

        // Instances known only from their service, such as "MSSQL$DEV" giving "DEV", fill in what
        // the registry lacked.
        foreach (var service in sqlServices.Values)
        {
            var instanceName = InstanceNameForService(service.ServiceName);
            if (!discovered.ContainsKey(instanceName))
                discovered[instanceName] = new SqlInstanceInfo(
                    instanceName,
                    ServerNameForInstance(instanceName),
                    service.ServiceName,
                    service.Status.ToString(),
                    null);
        }

        // All work runs synchronously, so the returned task is already complete.
        return Task.FromResult<IReadOnlyList<SqlInstanceInfo>>(discovered.Values
            .OrderBy(instance => instance.InstanceName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray());
    }

    /// <summary>
    /// SqlServerWindowsServiceController also uses this as its guard, so it decides which services
    /// may be started or stopped.
    /// </summary>
    public static bool IsSqlServiceName(string serviceName)
        => string.Equals(serviceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ||
           serviceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase);

    private static string ServiceNameForInstance(string instanceName)
        => string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "MSSQLSERVER"
            : "MSSQL$" + instanceName;

    private static string InstanceNameForService(string serviceName)
        => string.Equals(serviceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "MSSQLSERVER"
            : serviceName["MSSQL$".Length..];

    /// <summary>
    /// "SQL2019" becomes "localhost\SQL2019", and the default instance is plain "localhost".
    /// </summary>
    private static string ServerNameForInstance(string instanceName)
        => string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "localhost"
            : "localhost\\" + instanceName;
}
