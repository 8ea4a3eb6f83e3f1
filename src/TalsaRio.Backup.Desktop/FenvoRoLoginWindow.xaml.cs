/*
 * Login dialog that exchanges an email and password for a device token and saves the result as the
 * agent's remote account settings. The constructor prefills the fields from saved settings, and
 * both the button and Enter run LoginAsync. LoginAsync validates the input, calls the server,
 * writes the new settings, logs out the previous device token and records an audit entry.
 * DialogResult true closes the dialog and tells the caller access is confirmed; false or closing
 * the window means it was not.
 */
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;
using System.IO;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;

namespace TalsaRio.Backup.Desktop;

public partial class FenvoRoLoginWindow : Window
{
    private const string ProductionServerBaseUrl = "https://fenvoro.example/index.php/api/fenvoro/";
    private readonly AgentSettings _settings;
    private readonly string _settingsPath;

    public FenvoRoLoginWindow(AgentSettings settings, string settingsPath)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Resolved to an absolute path once, so later writes do not depend on the current
        // directory.
        _settingsPath = Path.GetFullPath(settingsPath);
        InitializeComponent();
        EmailBox.Text = settings.Remote?.AccountEmail ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(settings.Remote?.ProtectedAccountPassword))
        {
            try
            {
                // A stored password that cannot be unprotected leaves the box empty rather than
                // failing the dialog.
                PasswordBox.Password = new DpapiSecretProtector()
                    .Unprotect(settings.Remote.ProtectedAccountPassword);
            }
            catch
            {
                PasswordBox.Password = string.Empty;
            }
        }

        // Focus goes to the first field the user still needs to fill: the email when it is blank,
        // otherwise the password.
        Loaded += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(EmailBox.Text))
            {
                EmailBox.Focus();
            }
            else
            {
                PasswordBox.Focus();
            }
        };
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await LoginAsync();
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The IsEnabled check stops Enter from starting a second attempt while one is already
        // running.
        if (e.Key == Key.Enter && LoginButton.IsEnabled)
        {
            await LoginAsync();
        }
    }

    private async Task LoginAsync()
    {
        var email = EmailBox.Text.Trim();
        // The input is trimmed first, so surrounding spaces do not make a valid address fail to
        // parse.
        if (!MailAddress.TryCreate(email, out _))
        {
            StatusText.Text = "Въведете валиден FenvoRo email.";
            return;
        }

        // Seven characters are rejected before any network call; eight or more go on to the
        // server.
        if (PasswordBox.Password.Length < 8)
        {
            StatusText.Text = "FenvoRo паролата трябва да е поне 8 знака.";
            return;
        }

        // Enter and the button both start LoginAsync. Disabling the button blocks a second click,
        // and Enter (checked in PasswordBox_KeyDown), while one attempt is running; finally
        // re-enables it.
        LoginButton.IsEnabled = false;
        StatusText.Foreground = System.Windows.Media.Brushes.SlateGray;
        StatusText.Text = "Проверка на FenvoRo акаунта…";
        try
        {
            // The server address comes from the environment variable first, then the saved
            // address, then the built-in default.
            var serverBaseUrl = Environment.GetEnvironmentVariable("TALSARIO_FENVORO_API_URL")
                ?? _settings.Remote?.ServerBaseUrl
                ?? ProductionServerBaseUrl;
            // Reusing the saved device id keeps the same device identity on the server; a new GUID
            // is made only when there is no remote section.
            var deviceId = _settings.Remote?.DeviceId ?? Guid.NewGuid().ToString("D");
            using var server = new TelbebexServerClient(serverBaseUrl);
            var response = await server.LoginAsync(new TelbebexActivationRequest(
                email,
                PasswordBox.Password,
                DeviceType: "agent",
                DeviceId: deviceId,
                DeviceName: Environment.MachineName,
                ApplicationVersion: typeof(FenvoRoLoginWindow).Assembly
                    .GetName().Version?.ToString(3) ?? "0.0.0"));
            if (!response.Ok
                || !response.Account.Status)
            {
                throw new UnauthorizedAccessException("FenvoRo акаунтът не е активен.");
            }

            var protector = new DpapiSecretProtector();
            var now = DateTimeOffset.UtcNow;
            // Cloud is cleared and Remote is rebuilt from the response, with the heartbeat
            // deadline clamped to 30–600 s as in App.
            var updated = _settings with
            {
                FormatVersion = 10,
                Cloud = null,
                Remote = new RemoteAgentSettings
                {
                    ServerBaseUrl = serverBaseUrl,
                    AccountId = response.Account.Id,
                    AccountEmail = response.Account.Email,
                    DeviceId = deviceId,
                    ProtectedDeviceToken = protector.Protect(response.DeviceToken),
                    ProtectedAccountPassword = protector.Protect(PasswordBox.Password),
                    PolicyVersion = response.Policy.Version,
                    IsActive = true,
                    CloudStorageUsedBytes = response.Policy.UsedBytes,
                    LastPolicySyncUtc = now,
                    HeartbeatValidUntilUtc = now.AddSeconds(
                        Math.Clamp(response.Policy.HeartbeatTimeoutSeconds, 30, 600)),
                },
                Backup = _settings.Backup with
                {
                    StorageLimitBytes = response.Policy.StorageLimitBytes,
                },
            };
            // Saved before the old token is logged out, so a failed logout cannot lose the new
            // credentials.
            await new JsonAgentSettingsStore(_settingsPath).SaveAsync(updated);
            // The previous token is logged out on its own saved server as a best effort, and any
            // error there is swallowed.
            if (_settings.Remote is not null)
            {
                try
                {
                    var oldToken = protector.Unprotect(_settings.Remote.ProtectedDeviceToken);
                    using var oldServer = new TelbebexServerClient(
                        _settings.Remote.ServerBaseUrl,
                        oldToken);
                    await oldServer.LogoutAsync();
                }
                catch
                {
                }
            }

            await DesktopAuditLogger.RecordAsync(
                updated,
                "account",
                "fenvoro_login_succeeded",
                $"Вход в FenvoRo с {response.Account.Email}.",
                success: true);
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Errors stay in the window as status text, so the user can correct the input and try
            // again.
            StatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
            StatusText.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog then returns false, which App treats as no access and exits.
        DialogResult = false;
    }
}
