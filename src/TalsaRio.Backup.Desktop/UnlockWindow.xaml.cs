/*
 * Modal dialog that either sets a first local administrator password, when the settings hold none,
 * or checks an entered password against the stored one, in a normal or a restore variant. Clicking
 * the button or pressing Enter runs one attempt, audited before and after. Enrollment validates
 * and confirms the password, then saves updated settings to a JSON file under the common
 * application data folder. Success stores the password in AccessPassword and closes with
 * DialogResult true. Any exception puts its message in the status text and is audited as a
 * warning.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;

namespace TalsaRio.Backup.Desktop;

public partial class UnlockWindow : Window
{
    private readonly AgentSettings _settings;
    private readonly bool _forRestore;
    private readonly bool _isEnrollment;

    public UnlockWindow(AgentSettings settings, bool forRestore = false)
    {
        _settings = settings;
        _forRestore = forRestore;
        // Enrollment is decided once, from the settings passed in; a later save changes neither
        // this flag nor _settings.
        _isEnrollment = settings.LocalAdministrator is null;
        InitializeComponent();

        // When forRestore is true and a password exists, the window keeps the title and intro text
        // from its markup.
        if (_isEnrollment)
        {
            Title = "Задаване на администраторска парола — Talsario Database Backup";
            IntroText.Text = "Задайте локална администраторска парола (минимум 8 знака) и я повторете. Тя не се изпраща към TalsaRio.";
            ConfirmPasswordBox.Visibility = Visibility.Visible;
            UnlockButton.Content = "Запази паролата";
        }
        else if (!forRestore)
        {
            Title = "Проверка на парола — Talsario Database Backup";
            IntroText.Text = "Въведете локалната администраторска парола.";
        }

        Loaded += (_, _) => PasswordBox.Focus();
    }

    public string? AccessPassword { get; private set; }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        await TryUnlockAsync();
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || !UnlockButton.IsEnabled)
            return;

        await TryUnlockAsync();
    }

    private async Task TryUnlockAsync()
    {
        if (string.IsNullOrEmpty(PasswordBox.Password))
        {
            StatusText.Text = "Въведете паролата за достъп.";
            return;
        }

        // Disabling the button stops a second click, and Enter (checked in PasswordBox_KeyDown), from
        // starting a parallel attempt while the awaits run.
        UnlockButton.IsEnabled = false;
        StatusText.Text = _isEnrollment
            ? "Записване на локалната парола…"
            : "Проверка на локалната парола…";

        try
        {
            // The attempt is audited before any check, so each try with a non-empty password is
            // recorded even if validation or saving then throws.
            await DesktopAuditLogger.RecordAsync(
                _settings,
                eventType: "access",
                action: _forRestore ? "restore_password_attempt" : "password_check_attempt",
                message: _forRestore
                    ? "Направен е опит за разрешаване на възстановяване."
                    : "Направена е проверка на паролата.");

            if (_isEnrollment)
            {
                LocalAdministratorPassword.ValidatePassword(PasswordBox.Password);
                if (!string.Equals(PasswordBox.Password, ConfirmPasswordBox.Password, StringComparison.Ordinal))
                    throw new InvalidOperationException("Двете пароли не съвпадат.");

                // The with expression builds a new record, so only the saved copy carries the new
                // password entry and the caller's settings object is unchanged.
                var enrolled = _settings with
                {
                    FormatVersion = 10,
                    LocalAdministrator = LocalAdministratorPassword.Create(PasswordBox.Password)
                };
                await new JsonAgentSettingsStore(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "TalsaRio Backup",
                    "agent-settings.json")).SaveAsync(enrolled);
            }
            else if (!LocalAdministratorPassword.Verify(PasswordBox.Password, _settings.LocalAdministrator!))
            {
                throw new UnauthorizedAccessException("Невалидна администраторска парола.");
            }

            await DesktopAuditLogger.RecordAsync(
                _settings,
                eventType: "access",
                action: _forRestore ? "restore_password_accepted" : "password_check_succeeded",
                message: _forRestore
                    ? "Паролата за възстановяване е потвърдена."
                    : "Паролата е потвърдена.",
                success: true);
            // Setting DialogResult closes the dialog, so the caller reads AccessPassword after
            // ShowDialog returns true.
            AccessPassword = PasswordBox.Password;
            DialogResult = true;
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            await DesktopAuditLogger.RecordAsync(
                _settings,
                eventType: "access",
                action: _forRestore ? "restore_password_rejected" : "password_check_failed",
                message: exception.Message,
                level: "warning",
                success: false,
                details: new Dictionary<string, string> { ["exception"] = exception.GetType().Name });
        }
        finally
        {
            // This also runs after a failure, so the user can retry once they have read the status
            // message.
            UnlockButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
