/*
 * Starts, stops and reports the status of SQL Server Windows services described by
 * SqlInstanceInfo. Any service whose name does not pass
 * SqlServerInstanceDiscovery.IsSqlServiceName is refused. Start and stop send at most one command,
 * then poll the service until it reaches the target state or the timeout runs out.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using TalsaRio.Backup.Core;

namespace TalsaRio.Backup.SqlServer;

[SupportedOSPlatform("windows")]
public sealed class SqlServerWindowsServiceController : ISqlServiceController
{
    public Task<string> GetStatusAsync(SqlInstanceInfo instance, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateInstance(instance);
        using var service = new ServiceController(instance.ServiceName);
        // Refresh discards any cached status so that the returned value is current.
        service.Refresh();
        return Task.FromResult(service.Status.ToString());
    }

    /// <summary>
    /// Returns at once if already running; a service that is already starting is only waited for,
    /// and one in another pending state is still sent Start.
    /// </summary>
    public async Task StartAsync(SqlInstanceInfo instance, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        ValidateInstance(instance);
        using var service = new ServiceController(instance.ServiceName);
        service.Refresh();
        if (service.Status == ServiceControllerStatus.Running) return;
        if (service.Status != ServiceControllerStatus.StartPending) service.Start();
        await WaitForStatusAsync(service, ServiceControllerStatus.Running, timeout, cancellationToken);
    }

    public async Task StopAsync(SqlInstanceInfo instance, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        ValidateInstance(instance);
        using var service = new ServiceController(instance.ServiceName);
        service.Refresh();
        // An already stopped service returns at once. CanStop is checked before anything is sent,
        // so a service that refuses to stop raises InvalidOperationException without any command
        // being issued.
        if (service.Status == ServiceControllerStatus.Stopped) return;
        if (!service.CanStop)
            throw new InvalidOperationException($"SQL service `{instance.ServiceName}` не позволява спиране.");
        service.Stop();
        await WaitForStatusAsync(service, ServiceControllerStatus.Stopped, timeout, cancellationToken);
    }

    private static void ValidateInstance(SqlInstanceInfo instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        if (!SqlServerInstanceDiscovery.IsSqlServiceName(instance.ServiceName))
            throw new InvalidOperationException("Отказано е управлението на Windows service, която не е SQL Server instance.");
    }

    /// <summary>
    /// Polls every 500 ms, checking cancellation before each poll and during each delay, so a 30 s
    /// timeout means about 60 polls. A zero or negative timeout skips the loop and throws
    /// TimeoutException even if the service is already in the expected state.
    /// </summary>
    private static async Task WaitForStatusAsync(
        ServiceController service,
        ServiceControllerStatus expectedStatus,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (timer.Elapsed < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            service.Refresh();
            if (service.Status == expectedStatus) return;
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        }

        // Refreshed once more so that the timeout message reports the final status.
        service.Refresh();
        throw new System.TimeoutException(
            $"SQL service `{service.ServiceName}` не достигна състояние `{expectedStatus}` в рамките на {timeout.TotalSeconds:0} секунди. Текущо състояние: `{service.Status}`.");
    }
}
