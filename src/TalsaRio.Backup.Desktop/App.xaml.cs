/*
 * Starts the backup agent as one instance per logon session, then keeps the main window closed
 * until the saved account is confirmed. A named mutex decides which process runs. A later launch
 * signals a named event, and the first process's background listener turns that signal into
 * showing the control panel. Startup loads the settings file and runs the setup window when there
 * is none. Otherwise it tries a silent heartbeat, then a login with the stored password, and falls
 * back to the login dialog. Connectivity failures loop back to a retry prompt, any other failure
 * ends the app, and ExitApplication tears down the listener, tray, window, event and mutex in that
 * order.
 */
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;
using System.IO;
using System.Threading;
using System.Windows;

namespace TalsaRio.Backup.Desktop;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex and the event to the current logon session, so each
    /// session can run its own instance.
    /// </summary>
    private const string InstanceMutexName = @"Local\TalsaRio.Backup.Desktop";
    private const string ShowWindowEventName = @"Local\TalsaRio.Backup.Desktop.ShowWindow";
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showWindowEvent;
    private CancellationTokenSource? _showWindowListenerCancellation;
    private MainWindow? _mainWindow;
    private TrayIconController? _trayIcon;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Created as owned, so the first process holds it until ExitApplication releases it;
        // firstInstance is false when another process in the session already holds the name.
        _instanceMutex = new Mutex(initiallyOwned: true, InstanceMutexName, out var firstInstance);
        if (!firstInstance)
        {
            // A second launch only wakes the running instance and quits through Shutdown rather
            // than ExitApplication, because it never owned the mutex.
            SignalExistingInstance();
            Shutdown();
            return;
        }

        // AutoReset means each Set releases one wait and the event resets itself, so one signal
        // shows the panel once.
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
        _showWindowListenerCancellation = new CancellationTokenSource();
        StartShowWindowListener(_showWindowListenerCancellation.Token);
        var runBackupAfterSetup = false;
        // Each pass reloads the settings from disk, so the retry after a connectivity prompt
        // starts again from scratch.
        while (true)
        {
            try
            {
                var settingsDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "TalsaRio Backup");
                var settingsPath = Path.Combine(settingsDirectory, "agent-settings.json");
                var settingsStore = new JsonAgentSettingsStore(settingsPath);
                var settings = await settingsStore.LoadAsync();
                // No settings file means first run, which the setup window handles. Otherwise
                // silent authentication runs first, and the login dialog opens only when it
                // returns false, because || short-circuits.
                var firstSetup = settings is null ? new SetupWindow() : null;
                var accessConfirmed = firstSetup is not null
                    ? firstSetup.ShowDialog() == true
                    : await TryAutomaticAuthenticationAsync(settings!, settingsPath)
                    || new FenvoRoLoginWindow(settings!, settingsPath).ShowDialog() == true;
                // Only the setup window can set this; when the saved settings were used instead it
                // becomes false.
                runBackupAfterSetup = firstSetup?.RunBackupAfterSave == true;
                if (!accessConfirmed)
                {
                    ExitApplication();
                    return;
                }
            }
            catch (Exception ex) when (IsConnectivityFailure(ex))
            {
                // Reached for timeouts, socket errors and gateway-type HTTP statuses as judged by
                // IsConnectivityFailure; Yes loops to retry and any other answer exits.
                if (MessageBox.Show(
                    "Няма връзка с интернет или сървърът на TalsaRio е временно недостъпен.\n\nПроверете интернет връзката и изберете „Да“, за да опитате отново.",
                    "Няма връзка с интернет",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    ExitApplication();
                    return;
                }

                continue;
            }
            catch (Exception ex)
            {
                // Any other failure, such as the UnauthorizedAccessException thrown for a
                // suspended account or a non-transient HTTP status, stops the app after one
                // message.
                MessageBox.Show(
                    "TalsaRio Backup не може да потвърди FenvoRo профила:\n\n" + ex.Message,
                    "Достъпът е спрян",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                ExitApplication();
                return;
            }

            break;
        }

        _mainWindow = new MainWindow();
        MainWindow = _mainWindow;
        _trayIcon = new TrayIconController(ShowControlPanel, ExitApplication);
        _mainWindow.StorageAlertRaised += (_, alert) => _trayIcon?.ShowStorageAlert(alert);
        // With --tray the app starts with only the tray icon, and the panel appears later from the
        // tray or from a second launch.
        if (!e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
        {
            ShowControlPanel();
        }

        // The setup window's run-after-save choice triggers one backup; if it fails the error is
        // only shown and the app keeps running.
        if (runBackupAfterSetup)
        {
            try
            {
                await _mainWindow.RunBackupNowAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Talsario Database Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Returns true when stored credentials renew access without the dialog. The protected device
    /// token is first checked with a heartbeat, and a 401 there falls through to a login with the
    /// stored password, which issues a new device token. It returns false when there is no remote
    /// section, no usable password, or a 401 on login. It throws for an inactive account or other
    /// errors and leaves the caller to classify them.
    /// </summary>
    private static async Task<bool> TryAutomaticAuthenticationAsync(
        AgentSettings settings,
        string settingsPath)
    {
        if (settings.Remote is null)
        {
            return false;
        }

        var protector = new DpapiSecretProtector();
        string? token = null;
        // A token that cannot be unprotected is treated as missing, which moves on to the password
        // path.
        try
        {
            token = protector.Unprotect(settings.Remote.ProtectedDeviceToken);
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(token))
        {
            try
            {
                // The limit is 15 s for the heartbeat and 20 s for the login; expiry surfaces as
                // TaskCanceledException, which IsConnectivityFailure counts as a retryable outage.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var server = new TelbebexServerClient(settings.Remote.ServerBaseUrl, token);
                var response = await server.GetHeartbeatAsync(timeout.Token);
                if (!response.Ok || !response.Account.Status)
                {
                    throw new UnauthorizedAccessException("FenvoRo акаунтът е временно спрян от TalsaRio.");
                }

                // The heartbeat path keeps the already protected token unchanged, while the login
                // path protects the newly issued one.
                await SaveSynchronizedSettingsAsync(
                    settings,
                    settingsPath,
                    response.Account,
                    response.Policy,
                    settings.Remote.ProtectedDeviceToken);
                return true;
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
            }
        }

        string password;
        try
        {
            if (string.IsNullOrWhiteSpace(settings.Remote.ProtectedAccountPassword))
            {
                return false;
            }

            password = protector.Unprotect(settings.Remote.ProtectedAccountPassword);
        }
        catch
        {
            return false;
        }

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var server = new TelbebexServerClient(settings.Remote.ServerBaseUrl);
            var response = await server.LoginAsync(new TelbebexActivationRequest(
                settings.Remote.AccountEmail,
                password,
                "agent",
                settings.Remote.DeviceId,
                Environment.MachineName,
                typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"), timeout.Token);
            if (!response.Ok || !response.Account.Status)
            {
                throw new UnauthorizedAccessException("FenvoRo акаунтът е временно спрян от TalsaRio.");
            }

            await SaveSynchronizedSettingsAsync(
                settings,
                settingsPath,
                response.Account,
                response.Policy,
                protector.Protect(response.DeviceToken));
            return true;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the InnerException chain so a wrapped socket error or timeout still counts. An
    /// HttpRequestException with no status or with 408, 502, 503 or 504 is transient, while for
    /// example 401 or 500 is not.
    /// </summary>
    private static bool IsConnectivityFailure(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is System.Net.Sockets.SocketException or TimeoutException or TaskCanceledException)
            {
                return true;
            }

            if (current is HttpRequestException httpException
                && (httpException.StatusCode is null
                    || httpException.StatusCode is System.Net.HttpStatusCode.RequestTimeout
                        or System.Net.HttpStatusCode.BadGateway
                        or System.Net.HttpStatusCode.ServiceUnavailable
                        or System.Net.HttpStatusCode.GatewayTimeout))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Merges the server's account and policy into a copy of the settings through with expressions
    /// and writes it. The heartbeat deadline is now plus the policy timeout clamped to 30–600 s: 5
    /// gives 30, 120 stays 120 and 1000 gives 600.
    /// </summary>
    private static async Task SaveSynchronizedSettingsAsync(
        AgentSettings settings,
        string settingsPath,
        TelbebexActivationInfo account,
        TelbebexPolicy policy,
        string protectedDeviceToken)
    {
        var now = DateTimeOffset.UtcNow;
        var updated = settings with
        {
            FormatVersion = 10,
            Remote = settings.Remote! with
            {
                AccountId = account.Id,
                AccountEmail = account.Email,
                ProtectedDeviceToken = protectedDeviceToken,
                PolicyVersion = policy.Version,
                IsActive = true,
                CloudStorageUsedBytes = policy.UsedBytes,
                LastPolicySyncUtc = now,
                HeartbeatValidUntilUtc = now.AddSeconds(
                    Math.Clamp(policy.HeartbeatTimeoutSeconds, 30, 600)),
            },
            Backup = settings.Backup with
            {
                StorageLimitBytes = policy.StorageLimitBytes,
            },
        };
        updated.Validate();
        await new JsonAgentSettingsStore(settingsPath).SaveAsync(updated);
    }

    /// <summary>
    /// If the running instance has not yet created the event, opening it fails and the signal is
    /// dropped.
    /// </summary>
    private static void SignalExistingInstance()
    {
        try
        {
            using var showWindowEvent = EventWaitHandle.OpenExisting(ShowWindowEventName);
            showWindowEvent.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }
    }

    private void StartShowWindowListener(CancellationToken cancellationToken)
    {
        Task.Run(() =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The one-second wait lets the loop notice cancellation within about a second
                // instead of blocking for good, and BeginInvoke moves the show call onto the UI
                // thread.
                if (_showWindowEvent?.WaitOne(TimeSpan.FromSeconds(1)) == true)
                {
                    Dispatcher.BeginInvoke(ShowControlPanel);
                }
            }
        }, cancellationToken);
    }

    private void ShowControlPanel()
    {
        _mainWindow?.ShowFromTray();
    }

    /// <summary>
    /// The listener is cancelled before the event it waits on is disposed. Tray, event and mutex
    /// fields are nulled after disposal, so a repeated call, for example from OnSessionEnding after
    /// an explicit exit, skips them, and the null checks also cover exits before the main window
    /// exists.
    /// </summary>
    public void ExitApplication()
    {
        _showWindowListenerCancellation?.Cancel();
        _trayIcon?.Dispose();
        _trayIcon = null;
        if (_mainWindow is not null)
        {
            _mainWindow.AllowApplicationExit();
            _mainWindow.Close();
        }

        _showWindowEvent?.Dispose();
        _showWindowEvent = null;
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        _instanceMutex = null;
        Shutdown();
    }

    /// <summary>
    /// Logoff or shutdown runs the same teardown, so the mutex and the tray icon are released.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        ExitApplication();
        base.OnSessionEnding(e);
    }
}
