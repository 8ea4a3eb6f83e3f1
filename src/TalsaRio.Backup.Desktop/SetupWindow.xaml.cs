/*
 * Runs the first-time setup and later settings editing for a backup agent as a paged WPF wizard. A
 * new setup shows five pages starting with account login, and editing shows four pages starting
 * with SQL Server. Each page is checked before Next moves on, and Save checks everything again
 * before acting. On save, the window reaches SQL Server, has the Windows service confirm the
 * archive folders through request and result files, and grants SQL and folder permissions. It then
 * either logs in to the remote server or copies the loaded settings, writes the JSON settings file
 * and records an audit entry. The `_sqlVerified` flag gates the database step and Save,
 * `_scheduleControlsReady` stops schedule handlers while controls are being filled, and
 * `RunBusyAsync` wraps every long-running action.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;
using TalsaRio.Backup.SqlServer;

namespace TalsaRio.Backup.Desktop;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Used for the first activation and the test-email login. On save, a value in the
    /// TALSARIO_FENVORO_API_URL environment variable takes precedence over this URL.
    /// </summary>
    private const string ProductionServerBaseUrl = "https://backup-api.example/index.php/api/fenvoro/";

    /// <summary>
    /// Null for a new setup and set for editing. This field chooses the wizard pages, whether the
    /// discovered server may replace the box text, which databases start selected, and which branch
    /// Save takes.
    /// </summary>
    private readonly AgentSettings? _existingSettings;
    /// <summary>
    /// One provider instance is shared by the SQL test, the database listing and the permission
    /// setup in Save.
    /// </summary>
    private readonly SqlServerBackupProvider _sqlProvider = new();
    /// <summary>
    /// Holds the databases from the last successful load, minus those that `BackupDatabaseRules`
    /// excludes. It feeds the counts in the summary text and the capacity estimate in all-databases
    /// mode.
    /// </summary>
    private IReadOnlyList<SqlDatabaseInfo> _availableDatabases = Array.Empty<SqlDatabaseInfo>();
    /// <summary>
    /// The two collections are bound to the two list boxes. After a load, each available database
    /// sits in one of them, and moving items keeps that split.
    /// </summary>
    private readonly ObservableCollection<SqlDatabaseInfo> _excludedDatabases = [];
    /// <summary>
    /// Save reads the names in this collection when the all-databases box is off. An empty
    /// collection blocks both the database step and Save in that case.
    /// </summary>
    private readonly ObservableCollection<SqlDatabaseInfo> _selectedDatabases = [];
    /// <summary>
    /// Bound to the times list of the "multiple times a day" mode. It starts with two entries, and
    /// `ApplyScheduleToControls` replaces them from saved settings.
    /// </summary>
    private readonly ObservableCollection<string> _selectedScheduleTimes = ["01:00", "13:00"];
    /// <summary>
    /// Stays empty for a new setup. In edit mode it is filled after the window loads, and it then
    /// supplies both the archive size history and the local used-space total to the estimator.
    /// </summary>
    private IReadOnlyList<ArchiveCapacitySample> _observedCapacitySamples = Array.Empty<ArchiveCapacitySample>();
    /// <summary>
    /// Set to true only at the end of a successful `LoadSqlDatabasesAsync`, and set back to false
    /// when the authentication type changes. While it is false, the database step and Save both
    /// refuse to continue.
    /// </summary>
    private bool _sqlVerified;
    /// <summary>
    /// Set the first time the SQL page is shown, so automatic discovery runs once per window even
    /// when the operator goes back to the page.
    /// </summary>
    private bool _sqlAutoLoadStarted;
    /// <summary>
    /// While this is false, the schedule and retry change handlers return at once. This prevents a
    /// preview from being built from a half-filled set of controls.
    /// </summary>
    private bool _scheduleControlsReady;
    /// <summary>
    /// Index into `_wizardPages`. The title and description arrays use the same index.
    /// </summary>
    private int _wizardStep;
    /// <summary>
    /// These three arrays run in parallel and have the same length. `InitializeWizard` fills them,
    /// and `ShowWizardStep` reads them by `_wizardStep`.
    /// </summary>
    private FrameworkElement[] _wizardPages = Array.Empty<FrameworkElement>();
    private string[] _wizardTitles = Array.Empty<string>();
    private string[] _wizardDescriptions = Array.Empty<string>();

    // Whether the operator chose to run a backup immediately after a successful save.
    public bool RunBackupAfterSave { get; private set; }

    /// <summary>
    /// Builds a window for a new setup. `InitializeComponent` must come first because every later
    /// step sets named controls. `InitializeWizard` comes last because it shows the first page.
    /// </summary>
    public SetupWindow()
    {
        InitializeComponent();
        FitToWindowsWorkArea();
        InitializeStorageControls();
        InitializeDatabaseSelectionControls();
        InitializeScheduleControls();
        InitializeWizard();
    }

    /// <summary>
    /// Builds a window for editing saved settings. `ConfigureEditMode` runs after the default
    /// initializers so the saved values replace the defaults. It runs before `InitializeWizard`,
    /// whose first page in this mode is the SQL page, which starts the automatic database load.
    /// </summary>
    public SetupWindow(AgentSettings existingSettings)
    {
        _existingSettings = existingSettings ?? throw new ArgumentNullException(nameof(existingSettings));
        InitializeComponent();
        FitToWindowsWorkArea();
        InitializeStorageControls();
        InitializeDatabaseSelectionControls();
        InitializeScheduleControls();
        ConfigureEditMode(existingSettings);
        InitializeWizard();
        // Observed archive sizes are loaded after the window is shown, so a slow or unreachable
        // archive folder does not delay opening the window.
        Loaded += async (_, _) => await LoadObservedCapacitySamplesAsync(existingSettings);
    }

    /// <summary>
    /// Fits the window to the current screen. For example, with a work area 1040 pixels high,
    /// MaxHeight becomes 1016, and a requested height of 1100 is cut to 1016.
    /// </summary>
    private void FitToWindowsWorkArea()
    {
        var workArea = SystemParameters.WorkArea;

        // Keeps the window inside the work area with a 24-pixel margin, but never below the
        // minimum size. On very small screens the window can therefore be larger than the work
        // area.
        MaxWidth = Math.Max(MinWidth, workArea.Width - 24);
        MaxHeight = Math.Max(MinHeight, workArea.Height - 24);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
    }

    /// <summary>
    /// Binds the two database list boxes to their collections and sets the initial warning and
    /// summary state.
    /// </summary>
    private void InitializeDatabaseSelectionControls()
    {
        ExcludedDatabaseList.ItemsSource = _excludedDatabases;
        SelectedDatabaseList.ItemsSource = _selectedDatabases;
        UpdateDatabaseSelectionState();
    }

    /// <summary>
    /// Sets the storage defaults for a new setup: an archives folder under the common application
    /// data folder, no second copy, a 50 GB limit and no network credentials. `ConfigureEditMode`
    /// replaces these values when editing.
    /// </summary>
    private void InitializeStorageControls()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var agentDataDirectory = Path.Combine(programData, "TalsaRio Backup");
        LocalArchiveDirectoryBox.Text = Path.Combine(agentDataDirectory, "archives");
        SecondaryArchiveDirectoryBox.Text = string.Empty;
        LocalStorageLimitGbBox.Text = "50";
        NetworkShareCredentialsCheckBox.IsChecked = false;
        NetworkShareEveryoneCompatibilityCheckBox.IsChecked = false;
    }

    /// <summary>
    /// Switches the window to editing mode and copies the saved settings into the controls. The
    /// activation page is hidden because the device is already linked. The calls to the `Update`
    /// methods at the end refresh the panels that depend on these values, because handlers can skip
    /// work while the values are being set.
    /// </summary>
    private void ConfigureEditMode(AgentSettings settings)
    {
        Title = "Настройки — Talsario Database Backup";
        PageTitleText.Text = "Настройки";
        PageDescriptionText.Text = "Променете SQL Server, архивираните бази, локалния график и правилата за пазене.";
        ActivationPanel.Visibility = Visibility.Collapsed;
        SaveButton.Content = "Запиши промените";
        BackupAfterSaveCheckBox.IsChecked = false;
        StatusText.Text = "Тествайте SQL връзката преди записване.";

        SqlServerBox.Text = settings.Sql.Server;
        if (settings.Sql.AuthenticationMode == SqlAuthenticationMode.SqlPassword)
        {
            SqlAuthRadio.IsChecked = true;
            SqlUserBox.Text = settings.Sql.UserName ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(settings.Sql.ProtectedPassword))
            {
                // The stored password is decrypted back into the box so the operator does not have
                // to type it again. Save protects it again from the box value.
                SqlPasswordBox.Password = new DpapiSecretProtector().Unprotect(settings.Sql.ProtectedPassword);
            }
        }
        else
        {
            WindowsAuthRadio.IsChecked = true;
        }

        AllDatabasesCheckBox.IsChecked = settings.Backup.IncludeAllUserDatabases;
        // `GetEffectiveSchedule` supplies the schedule object that the schedule controls are
        // filled from.
        ApplyScheduleToControls(settings.Backup.GetEffectiveSchedule());
        RetryEnabledCheckBox.IsChecked = settings.Backup.RetryEnabled;
        RetryMinutesBox.Text = settings.Backup.RetryIntervalMinutes.ToString(CultureInfo.InvariantCulture);
        // The saved attempt count is matched against the 1–10 items in the list.
        // `ReadIntegerSelection` reads the text if no item is selected.
        MaxRetryAttemptsBox.SelectedItem = settings.Backup.MaxRetryAttempts;
        RetentionDayBox.Text = settings.Backup.RetentionDay.ToString(CultureInfo.InvariantCulture);
        RetentionWeekBox.Text = settings.Backup.RetentionWeek.ToString(CultureInfo.InvariantCulture);
        RetentionMonthBox.Text = settings.Backup.RetentionMonth.ToString(CultureInfo.InvariantCulture);
        RetentionYearBox.Text = settings.Backup.RetentionYear.ToString(CultureInfo.InvariantCulture);
        CloudRetentionDayBox.Text = settings.Backup.CloudRetentionDay.ToString(CultureInfo.InvariantCulture);
        CloudRetentionWeekBox.Text = settings.Backup.CloudRetentionWeek.ToString(CultureInfo.InvariantCulture);
        CloudRetentionMonthBox.Text = settings.Backup.CloudRetentionMonth.ToString(CultureInfo.InvariantCulture);
        CloudRetentionYearBox.Text = settings.Backup.CloudRetentionYear.ToString(CultureInfo.InvariantCulture);
        // `LocalArchiveCatalog.ResolveDirectory` supplies the folder path, and the capacity loader
        // uses the same call.
        LocalArchiveDirectoryBox.Text = LocalArchiveCatalog.ResolveDirectory(settings.Backup);
        SecondaryArchiveDirectoryBox.Text =
            settings.Backup.SecondaryArchiveDirectory ?? string.Empty;
        // The second copy counts as enabled exactly when a second folder was saved.
        SecondaryArchiveEnabledCheckBox.IsChecked =
            !string.IsNullOrWhiteSpace(settings.Backup.SecondaryArchiveDirectory);
        NetworkShareEveryoneCompatibilityCheckBox.IsChecked =
            settings.Backup.UseEveryoneNetworkShareCompatibility;
        // Saved credentials are restored only when compatibility mode was off. In that mode the
        // stored user is "Everyone", which must not appear in the credentials boxes.
        NetworkShareCredentialsCheckBox.IsChecked =
            !settings.Backup.UseEveryoneNetworkShareCompatibility &&
            !string.IsNullOrWhiteSpace(settings.Backup.NetworkShareUserName);
        NetworkShareUserNameBox.Text =
            settings.Backup.UseEveryoneNetworkShareCompatibility
                ? string.Empty
                : settings.Backup.NetworkShareUserName ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(settings.Backup.ProtectedNetworkSharePassword) &&
            !settings.Backup.UseEveryoneNetworkShareCompatibility)
        {
            NetworkSharePasswordBox.Password = new DpapiSecretProtector().Unprotect(
                settings.Backup.ProtectedNetworkSharePassword);
        }
        // Bytes are converted to whole GB by rounding down, with a minimum of 1, so a limit under
        // 1 GB shows as 1.
        LocalStorageLimitGbBox.Text = Math.Max(1L, settings.Backup.LocalStorageLimitBytes / 1_073_741_824L)
            .ToString(CultureInfo.InvariantCulture);
        // The cloud limit from the subscription is only displayed here and cannot be edited. Save
        // carries it over unchanged when editing.
        CloudStorageLimitText.Text =
            $"Cloud лимит: {FormatBytes(settings.Backup.StorageLimitBytes)}. Използваното място се показва в „Архиви и възстановяване“.";
        EmailNotificationsCheckBox.IsChecked = settings.Backup.EmailNotificationsEnabled;
        // Addresses are joined with ", " so that `ParseNotificationEmails`, which splits on
        // commas, reads them back as the same list.
        NotificationEmailsBox.Text = string.Join(", ", settings.Backup.NotificationEmails);
        EmailNotificationsPanel.IsEnabled = settings.Backup.EmailNotificationsEnabled;
        UpdateScheduleVisibility();
        UpdateSchedulePreview();
        UpdateRetryControls();
        UpdateSecondaryArchiveControls();
        UpdateNetworkShareCredentialControls();
    }

    /// <summary>
    /// Reads the sizes of the archives already written, for the capacity estimate. The archive
    /// folder is opened with the saved network share user and the decrypted saved password, because
    /// a UNC folder may need them. Each archive becomes one sample holding its database name, size
    /// and backup start time.
    /// </summary>
    private async Task LoadObservedCapacitySamplesAsync(AgentSettings settings)
    {
        try
        {
            var archiveDirectory = LocalArchiveCatalog.ResolveDirectory(settings.Backup);
            var protectedPassword = string.IsNullOrWhiteSpace(settings.Backup.ProtectedNetworkSharePassword)
                ? null
                : new DpapiSecretProtector().Unprotect(settings.Backup.ProtectedNetworkSharePassword);
            // The share connection is disposed when the using block ends, after the listing has
            // finished.
            using (WindowsNetworkShareConnection.Connect(
                archiveDirectory,
                settings.Backup.NetworkShareUserName,
                protectedPassword))
            {
                var archives = await new LocalArchiveCatalog(new ArchivePackager())
                    .ListAsync(archiveDirectory);
                _observedCapacitySamples = archives
                    .Select(archive => new ArchiveCapacitySample(
                        archive.DatabaseName,
                        archive.SizeBytes,
                        archive.BackupStartedUtc))
                    .ToArray();
            }
            // This runs only when the listing succeeds. On any failure the estimate based on SQL
            // database sizes stays on screen.
            UpdateCapacityPreview();
        }
        catch
        {
            // The conservative estimate remains visible if historical archives cannot be inspected.
        }
    }

    /// <summary>
    /// Builds the page sequence for the current mode. Both sequences end with the review page,
    /// which `ShowWizardStep` uses to decide when to show Save. The step is reset to 0, so the
    /// wizard opens on the activation page for a new setup and on the SQL page when editing.
    /// </summary>
    private void InitializeWizard()
    {
        if (_existingSettings is null)
        {
            _wizardPages = [ActivationPanel, SqlPage, SchedulePage, ProtectionPage, ReviewPage];
            _wizardTitles =
            [
                "Вход в FenvoRo",
                "SQL Server и бази",
                "График",
                "Архиви и пазене",
                "Преглед"
            ];
            _wizardDescriptions =
            [
                "Въведете FenvoRo email и парола. Това са данните, създадени за клиента в TalsaRio.",
                "Свържете съществуващия SQL Server и посочете точно кои бази да се архивират.",
                "Изберете кога да се правят архивите и как да се изпълни пропуснат архив.",
                "Настройте локалните и мрежовите папки, повторните опити и точките за възстановяване.",
                "Проверете всичко и завършете настройката."
            ];
        }
        else
        {
            _wizardPages = [SqlPage, SchedulePage, ProtectionPage, ReviewPage];
            _wizardTitles = ["SQL Server и бази", "График", "Архиви и пазене", "Преглед"];
            _wizardDescriptions =
            [
                "Проверете SQL Server и променете базите, които се архивират.",
                "Променете автоматичния график.",
                "Променете локалните и мрежовите папки, повторните опити и точките за възстановяване.",
                "Проверете промените преди записване."
            ];
        }

        _wizardStep = 0;
        ShowWizardStep();
    }

    /// <summary>
    /// Shows the page at `_wizardStep` and hides the others. It then updates the title, the step
    /// counter and the buttons, and runs the work tied to specific pages: the review summary, the
    /// capacity preview and the first SQL load.
    /// </summary>
    private void ShowWizardStep()
    {
        for (var index = 0; index < _wizardPages.Length; index++)
        {
            _wizardPages[index].Visibility = index == _wizardStep ? Visibility.Visible : Visibility.Collapsed;
        }

        PageTitleText.Text = _wizardTitles[_wizardStep];
        PageDescriptionText.Text = _wizardDescriptions[_wizardStep];
        // The counter starts at 1 for the operator. For example, index 1 of five pages shows step
        // 2 of 5.
        WizardStepText.Text = $"Стъпка {_wizardStep + 1} от {_wizardPages.Length}";
        BackButton.IsEnabled = _wizardStep > 0;
        // Save is shown only on the review page. The review summary is rebuilt here, so it always
        // reflects the current inputs.
        var isLast = ReferenceEquals(_wizardPages[_wizardStep], ReviewPage);
        NextButton.Visibility = isLast ? Visibility.Collapsed : Visibility.Visible;
        SaveButton.Visibility = isLast ? Visibility.Visible : Visibility.Collapsed;
        if (isLast)
        {
            UpdateReviewSummary();
        }

        // Entering the protection page recomputes the estimate, because the database choice may
        // have changed on an earlier page.
        if (ReferenceEquals(_wizardPages[_wizardStep], ProtectionPage))
        {
            UpdateCapacityPreview();
        }

        // Discovery and loading start automatically only the first time the SQL page is shown. The
        // call is not awaited, and RunBusyAsync reports any errors through the status line.
        if (ReferenceEquals(_wizardPages[_wizardStep], SqlPage) && !_sqlAutoLoadStarted)
        {
            _sqlAutoLoadStarted = true;
            _ = AutoDiscoverAndLoadSqlAsync();
        }

        // Each page opens scrolled to the top, whatever scroll position the previous page had.
        WizardScrollViewer.ScrollToTop();
    }

    /// <summary>
    /// Finds local SQL Server instances, may fill in the server box, and then loads the databases.
    /// For example, with names "OTHER\X" and "PC1\SQLEXPRESS" on a machine named PC1 and a box
    /// reading "localhost", the box becomes "PC1\SQLEXPRESS". A discovery or load failure is shown
    /// by `RunBusyAsync` on the status line.
    /// </summary>
    private async Task AutoDiscoverAndLoadSqlAsync()
    {
        await RunBusyAsync("Автоматично откриване на SQL Server и зареждане на базите…", async () =>
        {
            var instances = await new SqlServerInstanceDiscovery().DiscoverAsync();
            // Duplicate server names that differ only in letter case are merged, so the drop-down
            // lists each server once.
            var names = instances.Select(instance => instance.ServerName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            SqlServerBox.ItemsSource = names;

            // The discovered instance replaces the box text only for a new setup where the box is
            // empty or still says "localhost". A server typed by the operator, or one from saved
            // settings, is never overwritten. Names that start with localhost or with the machine
            // name are preferred.
            if (_existingSettings is null && names.Length > 0)
            {
                if (string.IsNullOrWhiteSpace(SqlServerBox.Text) ||
                    string.Equals(SqlServerBox.Text.Trim(), "localhost", StringComparison.OrdinalIgnoreCase))
                {
                    SqlServerBox.Text = names.FirstOrDefault(name =>
                        name.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) ?? names[0];
                }
            }

            await LoadSqlDatabasesAsync();
        });
    }

    /// <summary>
    /// Back does not validate anything, so the operator can leave a step that is only partly
    /// filled.
    /// </summary>
    private void WizardBack_Click(object sender, RoutedEventArgs e)
    {
        if (_wizardStep < 1) return;
        _wizardStep--;
        ShowWizardStep();
        SetStatus("Можете да коригирате настройките в тази стъпка.");
    }

    /// <summary>
    /// Next first validates the page being left. A failed check keeps the wizard on the same page.
    /// </summary>
    private void WizardNext_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateCurrentWizardStep()) return;
        // Next never moves past the last page, even if it is triggered twice.
        _wizardStep = Math.Min(_wizardStep + 1, _wizardPages.Length - 1);
        ShowWizardStep();
        SetStatus("Стъпката е попълнена.", true);
    }

    /// <summary>
    /// Runs the check that belongs to the current page. Each check reports a problem by throwing.
    /// The message is then shown on the status line and in a warning dialog, and false keeps the
    /// wizard on the page. The review page has no check here because Save checks everything again.
    /// </summary>
    private bool ValidateCurrentWizardStep()
    {
        try
        {
            var page = _wizardPages[_wizardStep];
            if (ReferenceEquals(page, SqlPage))
                ValidateDatabaseStep();
            else if (ReferenceEquals(page, SchedulePage))
                BuildScheduleFromControls();
            else if (ReferenceEquals(page, ProtectionPage))
                ValidateProtectionStep();
            else if (ReferenceEquals(page, ActivationPanel))
                ValidateActivationStep();
            return true;
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, false);
            MessageBox.Show(exception.Message, "Довършете тази стъпка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// The database step needs a completed SQL test and, unless all databases are included, at
    /// least one database on the selected side.
    /// </summary>
    private void ValidateDatabaseStep()
    {
        if (!_sqlVerified)
            throw new InvalidOperationException("Натиснете „Тествай SQL и зареди базите“.");
        if (AllDatabasesCheckBox.IsChecked != true && _selectedDatabases.Count == 0)
        {
            DatabaseSelectionWarning.Visibility = Visibility.Visible;
            DatabaseSelectionWarning.BringIntoView();
            throw new InvalidOperationException("Добавете поне една база в колоната „Ще се архивират“.");
        }
    }

    /// <summary>
    /// Checks the archives and retention page. The storage selection is read only for its
    /// exceptions about folders, the GB limit and network credentials. Each retention box must hold
    /// 0–1000, and each of the two sums must be at least 1.
    /// </summary>
    private void ValidateProtectionStep()
    {
        ReadLocalStorageSettings();
        var retryEnabled = RetryEnabledCheckBox.IsChecked == true;
        // The retry interval is checked even when retries are off, because Save always stores it.
        ParseInteger(RetryMinutesBox.Text, "Повторен опит", 15, 1440);
        // The attempt count is checked only when retries are on, because Save stores 0 attempts
        // when they are off.
        if (retryEnabled)
            ReadIntegerSelection(MaxRetryAttemptsBox, "Максимален брой опити", 1, 20);
        var localRetention =
            ParseInteger(RetentionDayBox.Text, "Последни подробни архиви", 0, 1000) +
            ParseInteger(RetentionWeekBox.Text, "Дневни архиви", 0, 1000) +
            ParseInteger(RetentionMonthBox.Text, "Седмични архиви", 0, 1000) +
            ParseInteger(RetentionYearBox.Text, "Месечни архиви", 0, 1000);
        var cloudRetention =
            ParseInteger(CloudRetentionDayBox.Text, "Cloud архиви за последните 24 часа", 0, 1000) +
            ParseInteger(CloudRetentionWeekBox.Text, "Cloud дневни архиви", 0, 1000) +
            ParseInteger(CloudRetentionMonthBox.Text, "Cloud седмични архиви", 0, 1000) +
            ParseInteger(CloudRetentionYearBox.Text, "Cloud месечни архиви", 0, 1000);
        if (localRetention < 1 || cloudRetention < 1)
            throw new InvalidOperationException("Трябва да се пази поне един локален и един cloud архив.");
        ParseNotificationEmails();
    }

    /// <summary>
    /// Checks the login page: a parseable email address, an account password of at least 8
    /// characters, a local administrator password that passes
    /// `LocalAdministratorPassword.ValidatePassword`, and a confirmation that matches exactly,
    /// including letter case.
    /// </summary>
    private void ValidateActivationStep()
    {
        if (!MailAddress.TryCreate(AccountEmailBox.Text.Trim(), out _))
            throw new InvalidOperationException("Въведете валиден FenvoRo email.");
        if (AccountPasswordBox.Password.Length < 8)
            throw new InvalidOperationException("FenvoRo паролата трябва да е поне 8 знака.");
        LocalAdministratorPassword.ValidatePassword(AdminPasswordBox.Password);
        if (!string.Equals(AdminPasswordBox.Password, AdminPasswordConfirmBox.Password, StringComparison.Ordinal))
            throw new InvalidOperationException("Двете администраторски пароли не съвпадат.");
    }

    /// <summary>
    /// Builds the text of the review page from the current controls. The earlier steps have already
    /// checked these inputs. The capacity lines reuse the text that `UpdateCapacityPreview` last
    /// produced and are not computed again here.
    /// </summary>
    private void UpdateReviewSummary()
    {
        var identity = SqlAuthRadio.IsChecked == true ? $"SQL потребител {SqlUserBox.Text.Trim()}" : "Windows authentication";
        var localStorage = ReadLocalStorageSettings();
        ReviewSqlText.Text =
            $"{SqlServerBox.Text.Trim()} · {identity}" +
            $"\nЛокално: {localStorage.PrimaryDirectory} · до {localStorage.LimitGb} GB" +
            (localStorage.SecondaryDirectory is null
                ? string.Empty
                : $"\nДопълнително копие: {localStorage.SecondaryDirectory}") +
            (localStorage.NetworkUserName is null
                ? string.Empty
                : localStorage.UseEveryoneCompatibility
                    ? "\nМрежов достъп: режим за съвместимост Everyone / Everyone"
                    : $"\nМрежов достъп: {localStorage.NetworkUserName} · парола: ••••••••");
        // In all-databases mode a general sentence replaces the list of names, because databases
        // created later are also included.
        ReviewDatabasesText.Text = AllDatabasesCheckBox.IsChecked == true
            ? "Всички текущи и бъдещи потребителски бази"
            : string.Join(", ", _selectedDatabases.Select(database => database.DisplayLabel));
        var schedule = BuildScheduleFromControls();
        ReviewScheduleText.Text = schedule.Describe();
        ReviewRetryText.Text = RetryEnabledCheckBox.IsChecked == true
            ? $"До {ReadIntegerSelection(MaxRetryAttemptsBox, "Максимален брой опити", 1, 20)} опита през " +
              BackupScheduleSettings.DescribeInterval(ParseInteger(RetryMinutesBox.Text, "Повторен опит", 15, 1440))
            : "Без автоматичен повторен опит";
        var notificationEmails = ParseNotificationEmails();
        ReviewRetentionText.Text =
            $"Локално — 24 ч.: {RetentionDayBox.Text.Trim()} · дневни: {RetentionWeekBox.Text.Trim()} · " +
            $"седмични: {RetentionMonthBox.Text.Trim()} · месечни: {RetentionYearBox.Text.Trim()}\n" +
            $"Cloud — 24 ч.: {CloudRetentionDayBox.Text.Trim()} · дневни: {CloudRetentionWeekBox.Text.Trim()} · " +
            $"седмични: {CloudRetentionMonthBox.Text.Trim()} · месечни: {CloudRetentionYearBox.Text.Trim()} · " +
            (EmailNotificationsCheckBox.IsChecked == true
                ? "email: " + string.Join(", ", notificationEmails)
                : "email известия: изключени") +
            "\n" + LocalCapacityEstimateText.Text +
            "\n" + CloudCapacityEstimateText.Text;
        // For a new setup this shows the email just entered. When editing it shows the saved
        // account email and the cloud limit from the subscription.
        ReviewActivationText.Text = _existingSettings is null
            ? AccountEmailBox.Text.Trim() + " · локална администраторска парола"
            : _existingSettings.Remote?.AccountEmail + " · cloud лимит " +
              FormatBytes(_existingSettings.Backup.StorageLimitBytes);
    }

    /// <summary>
    /// Handles the manual discovery button. Unlike automatic discovery, it always selects the first
    /// name found and does not load the databases, so the SQL test must still be run.
    /// </summary>
    private async void DiscoverSql_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync("Откриване на локални SQL Server instances…", async () =>
        {
            var instances = await new SqlServerInstanceDiscovery().DiscoverAsync();
            var names = instances.Select(i => i.ServerName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            SqlServerBox.ItemsSource = names;
            if (names.Length > 0) SqlServerBox.SelectedIndex = 0;
            SetStatus(names.Length == 0
                ? "Не е открит SQL Server. Въведете instance ръчно, например localhost\\TELBEBEX."
                : $"Открити SQL instances: {names.Length}.",
                names.Length > 0);
        });
    }

    /// <summary>
    /// The chosen folder replaces the box text only when the operator confirms the dialog. Cancel
    /// leaves the text as it was.
    /// </summary>
    private void ChooseLocalArchiveDirectory_Click(object sender, RoutedEventArgs e)
    {
        var selectedDirectory = ChooseDirectory(
            "Изберете основна папка за локалните архиви",
            LocalArchiveDirectoryBox.Text);
        if (selectedDirectory is not null) LocalArchiveDirectoryBox.Text = selectedDirectory;
    }

    private void ChooseSecondaryArchiveDirectory_Click(object sender, RoutedEventArgs e)
    {
        var selectedDirectory = ChooseDirectory(
            "Изберете папка за допълнителното копие",
            SecondaryArchiveDirectoryBox.Text);
        if (selectedDirectory is not null) SecondaryArchiveDirectoryBox.Text = selectedDirectory;
    }

    /// <summary>
    /// Enables or disables the second-folder box and its button to follow the checkbox.
    /// </summary>
    private void SecondaryArchive_Changed(object sender, RoutedEventArgs e) =>
        UpdateSecondaryArchiveControls();

    /// <summary>
    /// Keeps the two network options mutually exclusive. Checking one clears the other, and
    /// unchecking one leaves the other unchanged.
    /// </summary>
    private void NetworkShareAuthentication_Changed(object sender, RoutedEventArgs e)
    {
        if (sender == NetworkShareCredentialsCheckBox && NetworkShareCredentialsCheckBox.IsChecked == true)
            NetworkShareEveryoneCompatibilityCheckBox.IsChecked = false;
        else if (sender == NetworkShareEveryoneCompatibilityCheckBox &&
                 NetworkShareEveryoneCompatibilityCheckBox.IsChecked == true)
            NetworkShareCredentialsCheckBox.IsChecked = false;

        UpdateNetworkShareCredentialControls();
    }

    private void UpdateSecondaryArchiveControls()
    {
        // The null checks cover handlers that fire during `InitializeComponent`, before these
        // controls are created.
        if (SecondaryArchiveDirectoryBox is null || ChooseSecondaryArchiveDirectoryButton is null) return;
        var enabled = SecondaryArchiveEnabledCheckBox.IsChecked == true;
        SecondaryArchiveDirectoryBox.IsEnabled = enabled;
        ChooseSecondaryArchiveDirectoryButton.IsEnabled = enabled;
    }

    private void UpdateNetworkShareCredentialControls()
    {
        // Credential boxes can be edited only while the credentials option is checked.
        if (NetworkShareCredentialsPanel is null) return;
        NetworkShareCredentialsPanel.IsEnabled = NetworkShareCredentialsCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Runs the same folder preparation and service probe that Save runs, without writing any
    /// settings, so the operator can test folder access in advance.
    /// </summary>
    private async void TestArchiveDirectories_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync("Проверка на папките чрез Windows услугата…", async () =>
        {
            var localStorage = ReadLocalStorageSettings();
            PrepareLocalArchiveDirectory(localStorage.PrimaryDirectory);
            if (localStorage.SecondaryDirectory is not null)
                PrepareLocalArchiveDirectory(localStorage.SecondaryDirectory);

            var result = await VerifyArchiveDirectoriesThroughAgentAsync(localStorage);
            SetStatus(result.Message, true);
        });
    }

    /// <summary>
    /// Sends a test email to the notification addresses through the remote server. When editing,
    /// the saved device token is used. A new setup first checks the login inputs and then uses a
    /// short-lived login. Any failure, including the server not confirming the send, appears on the
    /// status line.
    /// </summary>
    private async void SendTestEmail_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync("Изпращане на тестов email…", async () =>
        {
            // Recipients are parsed first, so an invalid address list stops the action before any
            // network call.
            var recipients = ParseNotificationEmails();
            string? deviceToken = null;
            if (_existingSettings?.Remote is not null)
                deviceToken = new DpapiSecretProtector().Unprotect(_existingSettings.Remote.ProtectedDeviceToken);
            else
                ValidateActivationStep();

            // The environment variable, when set, replaces the built-in address for the new-setup
            // login. When editing, the server address saved in the settings is used instead.
            var serverBaseUrl = Environment.GetEnvironmentVariable("TALSARIO_FENVORO_API_URL") ?? ProductionServerBaseUrl;
            // In a new setup this client has no token and is used only to log in. The email itself
            // is sent by the client that holds the new device token.
            using var serverClient = _existingSettings?.Remote is null
                ? new TelbebexServerClient(serverBaseUrl)
                : new TelbebexServerClient(_existingSettings.Remote.ServerBaseUrl, deviceToken);
            TelbebexTestEmailResponse response;
            if (_existingSettings?.Remote is null)
            {
                // A new setup has no device token yet. A throwaway device login is made just to
                // send the test email and is then logged out, also when sending fails.
                var deviceId = $"email-test-{Guid.NewGuid():N}";
                var activation = await serverClient.LoginAsync(new TelbebexActivationRequest(
                    AccountEmailBox.Text.Trim(), AccountPasswordBox.Password, "agent", deviceId, Environment.MachineName,
                    typeof(SetupWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
                using var temporaryClient = new TelbebexServerClient(serverBaseUrl, activation.DeviceToken);
                try
                {
                    response = await temporaryClient.SendTestEmailAsync(recipients);
                }
                finally
                {
                    await temporaryClient.LogoutAsync();
                }
            }
            else
            {
                response = await serverClient.SendTestEmailAsync(recipients);
            }

            // The server must report both a successful request and an actual send. Either flag
            // being false counts as a failure.
            if (!response.Ok || !response.Sent)
                throw new InvalidOperationException("TalsaRio сървърът не потвърди изпращането на тестовия email.");
            SetStatus("Тестовият email е изпратен до " + string.Join(", ", recipients) + ".", true);
        });
    }

    /// <summary>
    /// These paths point to the agent data folder that Save also computes. The request and result
    /// files there are how this window talks to the Windows service during the folder probe.
    /// </summary>
    private static readonly string AgentDataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalsaRio Backup");
    private static readonly string ArchiveProbeRequestPath = Path.Combine(
        AgentDataDirectory, "archive-directory-probe-request.json");
    private static readonly string ArchiveProbeResultPath = Path.Combine(
        AgentDataDirectory, "archive-directory-probe-result.json");

    /// <summary>
    /// Handles the SQL test button. The test and the database load are the same action, so passing
    /// the test also refreshes both lists.
    /// </summary>
    private async void TestSql_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync("Проверка на SQL Server и зареждане на базите…", async () =>
        {
            await LoadSqlDatabasesAsync();
        });
    }

    /// <summary>
    /// Tests the connection and rebuilds both database lists. `GetServerDetailsAsync` runs first,
    /// so an unreachable server throws before the lists or `_sqlVerified` change. Sorting by
    /// display label keeps both columns in the same order that the move handlers restore.
    /// </summary>
    private async Task LoadSqlDatabasesAsync()
    {
        var connection = CreateSqlConnection();
        var details = await _sqlProvider.GetServerDetailsAsync(connection);
        var databases = await _sqlProvider.ListDatabasesWithDisplayNamesAsync(connection);
        // Databases removed by `BackupDatabaseRules.IsExcluded` never appear in either column and
        // are not counted.
        _availableDatabases = databases
            .Where(database => !BackupDatabaseRules.IsExcluded(database.Name))
            .ToArray();
        // Chooses which databases start on the selected side. After a verified load, the
        // operator's current choice is kept across reloads. When editing settings with an explicit
        // list, the saved names are used. Otherwise every available database starts selected.
        var selectedNames = _sqlVerified
            ? _selectedDatabases.Select(database => database.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : _existingSettings?.Backup.IncludeAllUserDatabases == false
                ? _existingSettings.Backup.SelectedDatabases.ToHashSet(StringComparer.OrdinalIgnoreCase)
                : _availableDatabases.Select(database => database.Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both columns are rebuilt from scratch. Databases that no longer exist on the server
        // therefore drop out, and new ones land on the side chosen by the selected names.
        _excludedDatabases.Clear();
        _selectedDatabases.Clear();
        foreach (var database in _availableDatabases.OrderBy(database => database.DisplayLabel,
                     StringComparer.CurrentCultureIgnoreCase))
        {
            // Name matching is case-insensitive, so a saved name "Sales" still selects a database
            // now listed as "SALES".
            if (selectedNames.Contains(database.Name))
                _selectedDatabases.Add(database);
            else
                _excludedDatabases.Add(database);
        }

        // This flag is set only after the load succeeds. A failed test therefore leaves the
        // database step and Save blocked.
        _sqlVerified = true;
        UpdateDatabaseSelectionState();
        SetStatus($"SQL Server {details.ProductVersion} е достъпен. Намерени бази: {_availableDatabases.Count}.", true);
    }

    /// <summary>
    /// Enables the SQL user and password boxes only for SQL authentication. The null check covers
    /// calls made during `InitializeComponent`.
    /// </summary>
    private void Authentication_Changed(object sender, RoutedEventArgs e)
    {
        if (SqlUserBox is null || SqlPasswordBox is null)
        {
            return;
        }

        var sqlAuth = SqlAuthRadio.IsChecked == true;
        SqlUserBox.IsEnabled = sqlAuth;
        SqlPasswordBox.IsEnabled = sqlAuth;
        // Changing the authentication type invalidates the earlier SQL test, so the operator must
        // test again before moving on or saving.
        _sqlVerified = false;
        UpdateDatabaseSelectionState();
    }

    /// <summary>
    /// Turning on all-databases mode disables the manual selection columns, and the summary and
    /// estimate are refreshed.
    /// </summary>
    private void DatabaseMode_Changed(object sender, RoutedEventArgs e)
    {
        if (DatabaseSelectionPanel is not null)
        {
            DatabaseSelectionPanel.IsEnabled = AllDatabasesCheckBox.IsChecked != true;
            UpdateDatabaseSelectionState();
        }
    }

    /// <summary>
    /// Moves the highlighted databases from the excluded column to the selected column.
    /// </summary>
    private void AddDatabases_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedDatabases(ExcludedDatabaseList, _excludedDatabases, _selectedDatabases);
    }

    /// <summary>
    /// Moves the highlighted databases from the selected column back to the excluded column.
    /// </summary>
    private void RemoveDatabases_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedDatabases(SelectedDatabaseList, _selectedDatabases, _excludedDatabases);
    }

    /// <summary>
    /// A change in the highlighted items updates the add and remove buttons, which are enabled only
    /// while something is highlighted.
    /// </summary>
    private void DatabaseSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateDatabaseSelectionState();
    }

    /// <summary>
    /// Moves the highlighted items from one column to the other and re-sorts the column that
    /// received them. The source column keeps its order, because removing items does not disturb
    /// the sort.
    /// </summary>
    private void MoveSelectedDatabases(
        ListBox sourceList,
        ObservableCollection<SqlDatabaseInfo> source,
        ObservableCollection<SqlDatabaseInfo> destination)
    {
        // The selected items are copied to an array first, because moving them changes the
        // collection the selection comes from.
        foreach (var database in sourceList.SelectedItems.Cast<SqlDatabaseInfo>().ToArray())
        {
            source.Remove(database);
            destination.Add(database);
        }

        SortDatabaseCollection(destination);
        UpdateDatabaseSelectionState();
    }

    /// <summary>
    /// Re-sorting clears and refills the collection, because ObservableCollection has no in-place
    /// sort that raises change notifications.
    /// </summary>
    private static void SortDatabaseCollection(ObservableCollection<SqlDatabaseInfo> databases)
    {
        // Uses the same culture-aware, case-insensitive display-label order as
        // `LoadSqlDatabasesAsync`.
        var sorted = databases
            .OrderBy(database => database.DisplayLabel, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        databases.Clear();
        foreach (var database in sorted) databases.Add(database);
    }

    /// <summary>
    /// Brings the database page in line with the current state: the panel and button enablement,
    /// the empty-selection warning and a one-line summary. The summary has four cases: not tested
    /// yet, all databases, nothing selected, and a count such as 3 of 8. It finishes by recomputing
    /// the capacity estimate, because the set of databases may have changed.
    /// </summary>
    private void UpdateDatabaseSelectionState()
    {
        // These handlers can fire during InitializeComponent, before all named controls exist, so
        // the method returns early until they do.
        if (DatabaseSelectionPanel is null ||
            DatabaseSelectionWarning is null ||
            DatabaseSelectionSummaryText is null)
        {
            return;
        }

        var everyDatabase = AllDatabasesCheckBox?.IsChecked == true;
        DatabaseSelectionPanel.IsEnabled = !everyDatabase;
        if (AddDatabasesButton is not null)
            AddDatabasesButton.IsEnabled = !everyDatabase && ExcludedDatabaseList.SelectedItems.Count > 0;
        if (RemoveDatabasesButton is not null)
            RemoveDatabasesButton.IsEnabled = !everyDatabase && SelectedDatabaseList.SelectedItems.Count > 0;

        // The warning appears only after a successful test, so an untested page shows the "run the
        // test" text rather than an empty-selection error.
        var needsSelection = _sqlVerified && !everyDatabase && _selectedDatabases.Count == 0;
        DatabaseSelectionWarning.Visibility = needsSelection ? Visibility.Visible : Visibility.Collapsed;
        DatabaseSelectionSummaryText.Text = !_sqlVerified
            ? "Натиснете „Тествай SQL и зареди базите“."
            : everyDatabase
                ? $"Ще се архивират всички {_availableDatabases.Count} текущи бази и всяка добавена по-късно."
                : needsSelection
                    ? "Няма избрани бази. Автоматични и ръчни архиви няма да бъдат създавани."
                    : $"Избрани за архивиране: {_selectedDatabases.Count} от {_availableDatabases.Count}.";
        // The red brush uses the same color as a failed status line, and the grey brush the same
        // color as a neutral status line.
        DatabaseSelectionSummaryText.Foreground = needsSelection
            ? new SolidColorBrush(Color.FromRgb(181, 60, 45))
            : new SolidColorBrush(Color.FromRgb(92, 105, 121));
        UpdateCapacityPreview();
    }

    /// <summary>
    /// Any edit to a retention box or to the GB limit recomputes the estimate while the operator
    /// types.
    /// </summary>
    private void CapacityInputs_Changed(object sender, TextChangedEventArgs e) => UpdateCapacityPreview();

    /// <summary>
    /// Fills four retention boxes from a preset button. For example, the tag "cloud:2,7,4,3" sets
    /// the four cloud boxes to 2, 7, 4 and 3. A tag with no colon produces no values and is
    /// ignored.
    /// </summary>
    private void RetentionPreset_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must have the form "local:a,b,c,d" or "cloud:a,b,c,d". Any prefix other than
        // "cloud" targets the local boxes. A Tag without exactly four values is ignored.
        if (sender is not Button { Tag: string tag }) return;
        var parts = tag.Split(':', 2);
        var values = parts.Length == 2
            ? parts[1].Split(',').Select(value => int.Parse(value, CultureInfo.InvariantCulture)).ToArray()
            : [];
        if (values.Length != 4) return;
        var target = string.Equals(parts[0], "cloud", StringComparison.OrdinalIgnoreCase)
            ? new[] { CloudRetentionDayBox, CloudRetentionWeekBox, CloudRetentionMonthBox, CloudRetentionYearBox }
            : new[] { RetentionDayBox, RetentionWeekBox, RetentionMonthBox, RetentionYearBox };
        for (var index = 0; index < target.Length; index++)
            target[index].Text = values[index].ToString(CultureInfo.InvariantCulture);
        UpdateCapacityPreview();
    }

    /// <summary>
    /// Recomputes the local and cloud space estimates and the retention summaries. It returns early
    /// while any control it uses is not yet created. With no databases it shows a hint to load
    /// them. With invalid inputs it keeps the last estimate.
    /// </summary>
    private void UpdateCapacityPreview()
    {
        if (LocalCapacityEstimatePanel is null || LocalCapacityEstimateText is null ||
            CloudCapacityEstimatePanel is null || CloudCapacityEstimateText is null ||
            RetentionDayBox is null || CloudRetentionDayBox is null || LocalStorageLimitGbBox is null) return;

        // The retention summaries are updated even when the database list is empty, so the maximum
        // number of restore points shows before SQL has been loaded.
        if (TryReadRetention(
                RetentionDayBox, RetentionWeekBox, RetentionMonthBox, RetentionYearBox,
                out var localRetention))
        {
            LocalRetentionSummaryText.Text =
                $"До {localRetention.MaximumArchiveCount} архивни точки за всяка база (реалният брой може да е по-малък).";
        }

        if (TryReadRetention(
                CloudRetentionDayBox, CloudRetentionWeekBox, CloudRetentionMonthBox, CloudRetentionYearBox,
                out var cloudRetention))
        {
            CloudRetentionSummaryText.Text =
                $"До {cloudRetention.MaximumArchiveCount} архивни точки за всяка база (реалният брой може да е по-малък).";
        }

        // In all-databases mode the estimate uses every available database. Otherwise it uses only
        // the selected ones.
        var databases = AllDatabasesCheckBox?.IsChecked == true
            ? _availableDatabases
            : _selectedDatabases.ToArray();
        if (databases.Count == 0)
        {
            ApplyCapacityPreview(LocalCapacityEstimatePanel, LocalCapacityEstimateText, StorageCapacityStatus.Unknown,
                "Заредете SQL базите, за да се изчисли ориентировъчното необходимо място.");
            ApplyCapacityPreview(CloudCapacityEstimatePanel, CloudCapacityEstimateText,
                StorageCapacityStatus.Unknown,
                "Заредете SQL базите, за да се изчисли ориентировъчното необходимо място.");
            return;
        }
        // The preview stops quietly, keeping the last estimate, while any retention field or the
        // GB limit is invalid. Validation reports those errors when the step is confirmed.
        if (!TryReadRetention(
                RetentionDayBox, RetentionWeekBox, RetentionMonthBox, RetentionYearBox,
                out var localRetentionSettings) ||
            !TryReadRetention(
                CloudRetentionDayBox, CloudRetentionWeekBox, CloudRetentionMonthBox, CloudRetentionYearBox,
                out var cloudRetentionSettings) ||
            !int.TryParse(LocalStorageLimitGbBox.Text, out var localLimitGb) || localLimitGb < 1)
            return;

        var capacityDatabases = databases
            .Select(database => new DatabaseCapacityInput(database.Name, database.SizeBytes))
            .ToArray();
        // The limit is capped at 1024 GB before conversion. For example, 50 GB gives 50 × 1024³ =
        // 53,687,091,200 bytes. The checked arithmetic throws on overflow rather than wrapping.
        var localLimit = checked(Math.Min(localLimitGb, 1024) * 1024L * 1024L * 1024L);
        // Local usage is the total size of the archives already seen in the local folder. This is
        // 0 for a new setup, because no samples are loaded then.
        var localEstimate = StorageCapacityEstimator.Estimate(
            _observedCapacitySamples, capacityDatabases, localRetentionSettings,
            _observedCapacitySamples.Sum(sample => sample.SizeBytes), localLimit);
        ApplyCapacityPreview(LocalCapacityEstimatePanel, LocalCapacityEstimateText, localEstimate.Status,
            FormatCapacityPreview("Локално", localEstimate, !localEstimate.UsesObservedArchiveSizes));

        // A new setup has no cloud limit until activation. In that case only the upper-bound
        // estimate from SaturatingEstimate is shown, with the Unknown status.
        var cloudLimit = _existingSettings?.Backup.StorageLimitBytes ?? 0;
        // `_existingSettings` is null for a new setup, and the `?? 0` then sends the code into
        // this branch.
        if (cloudLimit < 1)
        {
            ApplyCapacityPreview(CloudCapacityEstimatePanel, CloudCapacityEstimateText,
                StorageCapacityStatus.Unknown,
                "Cloud: консервативният ориентир е до " +
                FormatBytes(SaturatingEstimate(capacityDatabases, cloudRetentionSettings)) +
                ". Лимитът от абонаментния план ще бъде потвърден след свързването с FenvoRo.");
            return;
        }

        // Cloud usage comes from the used-bytes figure saved at the last policy sync, or 0 when
        // there is no remote section.
        var cloudEstimate = StorageCapacityEstimator.Estimate(
            _observedCapacitySamples, capacityDatabases, cloudRetentionSettings,
            _existingSettings?.Remote?.CloudStorageUsedBytes ?? 0, cloudLimit);
        ApplyCapacityPreview(CloudCapacityEstimatePanel, CloudCapacityEstimateText, cloudEstimate.Status,
            FormatCapacityPreview("Cloud", cloudEstimate, !cloudEstimate.UsesObservedArchiveSizes));
    }

    /// <summary>
    /// Accepts four counts from 0 to 1000 with a total of at least 1. On failure the out value is
    /// all zeros and the method returns false.
    /// </summary>
    private static bool TryReadRetention(
        TextBox recent, TextBox daily, TextBox weekly, TextBox monthly,
        out CalendarRetentionSettings retention)
    {
        // The parsing here is culture-sensitive, unlike ParseInteger, so the preview may accept
        // text that validation later rejects.
        retention = new(0, 0, 0, 0);
        // For example, boxes holding 2, 7, 4 and 0 give a total of 13 and are accepted. Four
        // zeros, a value of 1001 or text that is not a number all make the method return false.
        if (!int.TryParse(recent.Text, out var recentCount) ||
            !int.TryParse(daily.Text, out var dailyCount) ||
            !int.TryParse(weekly.Text, out var weeklyCount) ||
            !int.TryParse(monthly.Text, out var monthlyCount) ||
            new[] { recentCount, dailyCount, weeklyCount, monthlyCount }
                .Any(value => value < 0 || value > 1000) ||
            recentCount + dailyCount + weeklyCount + monthlyCount < 1)
            return false;
        retention = new(recentCount, dailyCount, weeklyCount, monthlyCount);
        return true;
    }

    /// <summary>
    /// Composes the estimate sentence: a status phrase, the database count times the restore
    /// points, the estimated need against the limit, and a closing note. The note depends on
    /// whether the estimate used SQL database sizes or real archive sizes. A cloud estimate with
    /// Critical status also gets a request to change the settings or the plan.
    /// </summary>
    private static string FormatCapacityPreview(
        string label, StorageCapacityEstimate estimate, bool conservative)
    {
        var status = estimate.Status switch
        {
            StorageCapacityStatus.Healthy => "Достатъчно място",
            StorageCapacityStatus.Warning => "Мястото е на границата",
            StorageCapacityStatus.Critical => "Мястото вероятно няма да стигне",
            _ => "Няма достатъчно данни"
        };
        return $"{label}: {status}. {estimate.DatabaseCount} бази × до " +
               $"{estimate.ConfiguredRestorePoints} точки изискват ориентировъчно " +
               $"{FormatBytes(estimate.EstimatedRequiredBytes)} от {FormatBytes(estimate.LimitBytes)}. " +
               (label == "Cloud" && estimate.Status == StorageCapacityStatus.Critical
                   ? "Изисква се действие от страна на потребителя. Мястото в облачното пространство не е " +
                     "достатъчно за съхранение с тези настройки. Моля променете настройките или преминете на " +
                     "по-висок абонаментен план! "
                   : string.Empty) +
               (conservative
                   ? "Предварителната оценка използва размера на SQL базите; след реални архиви ще стане по-точна."
                   : "Оценката използва реалните размери на архивите.");
    }

    /// <summary>
    /// Colors an estimate panel by status: green for Healthy, amber for Warning, red for Critical,
    /// and blue for any other status, including Unknown. New brushes are created on every call.
    /// </summary>
    private static void ApplyCapacityPreview(
        Border panel, TextBlock text, StorageCapacityStatus status, string message)
    {
        (Brush background, Brush border, Brush foreground) = status switch
        {
            StorageCapacityStatus.Healthy => (
                new SolidColorBrush(Color.FromRgb(234, 247, 241)),
                new SolidColorBrush(Color.FromRgb(146, 211, 183)),
                new SolidColorBrush(Color.FromRgb(20, 114, 78))),
            StorageCapacityStatus.Warning => (
                new SolidColorBrush(Color.FromRgb(255, 247, 230)),
                new SolidColorBrush(Color.FromRgb(229, 192, 108)),
                new SolidColorBrush(Color.FromRgb(138, 90, 0))),
            StorageCapacityStatus.Critical => (
                new SolidColorBrush(Color.FromRgb(253, 237, 236)),
                new SolidColorBrush(Color.FromRgb(228, 165, 160)),
                new SolidColorBrush(Color.FromRgb(166, 45, 34))),
            _ => (
                new SolidColorBrush(Color.FromRgb(234, 244, 255)),
                new SolidColorBrush(Color.FromRgb(185, 216, 250)),
                new SolidColorBrush(Color.FromRgb(36, 77, 118)))
        };
        panel.Background = background;
        panel.BorderBrush = border;
        text.Foreground = foreground;
        text.Text = message;
    }

    /// <summary>
    /// This is the upper bound: the conservative sizes of all databases summed, then multiplied by
    /// the maximum restore points. Both steps stop at long.MaxValue instead of overflowing. For
    /// example, 3 databases of 2 GB each with 17 points gives 6 GB × 17 = 102 GB.
    /// </summary>
    private static long SaturatingEstimate(
        IReadOnlyList<DatabaseCapacityInput> databases, CalendarRetentionSettings retention)
    {
        // Adds the conservative archive sizes, stopping at long.MaxValue. The check happens before
        // each addition, so a running total close to the maximum does not overflow.
        var singlePass = databases.Aggregate(0L,
            (total, database) => total > long.MaxValue - database.ConservativeArchiveSizeBytes
                ? long.MaxValue
                : total + database.ConservativeArchiveSizeBytes);
        // Math.Max(1, …) stops a zero count from dividing by zero or producing zero.
        return singlePass > long.MaxValue / Math.Max(1, retention.MaximumArchiveCount)
            ? long.MaxValue
            : singlePass * Math.Max(1, retention.MaximumArchiveCount);
    }

    /// <summary>
    /// Checks every input again, prepares the folders and permissions, builds the settings and
    /// writes them. A new setup also logs in to the remote server. The steps run inside
    /// `RunBusyAsync`, so any exception stops the save, nothing after that point runs, and the
    /// message goes to the status line. Only the final successful step sets `DialogResult`.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync(
            _existingSettings is null
                ? "Проверка на SQL Server и FenvoRo акаунта…"
                : "Проверка и записване на локалните настройки…",
            async () =>
        {
            // Save checks all inputs again even though each wizard step was checked, because the
            // values may have changed after that step was passed.
            if (!_sqlVerified)
                throw new InvalidOperationException("Първо натиснете „Тествай SQL и зареди базите“. ");
            // The administrator password applies only to a new setup. When editing, the saved
            // local administrator is kept and these boxes are hidden with the activation page.
            if (_existingSettings is null)
            {
                LocalAdministratorPassword.ValidatePassword(AdminPasswordBox.Password);
                if (!string.Equals(AdminPasswordBox.Password, AdminPasswordConfirmBox.Password, StringComparison.Ordinal))
                    throw new InvalidOperationException("Двете администраторски пароли не съвпадат.");
            }

            // The connection is built again from the current boxes, and this is the connection
            // that the permissions and the saved SQL settings use.
            var connection = CreateSqlConnection();
            // This call only checks that the server is still reachable with the current connection
            // before anything is changed.
            await _sqlProvider.GetServerDetailsAsync(connection);

            var includeAll = AllDatabasesCheckBox.IsChecked == true;
            // In all-databases mode, an empty name list is passed to the permission setup and
            // saved, together with the include-all flag.
            var selectedDatabases = includeAll
                ? Array.Empty<string>()
                : _selectedDatabases.Select(database => database.Name).ToArray();
            if (!includeAll && selectedDatabases.Length == 0)
            {
                DatabaseSelectionWarning.Visibility = Visibility.Visible;
                DatabaseSelectionWarning.BringIntoView();
                MessageBox.Show(
                    "Добавете поне една база в колоната „Ще се архивират“ или включете архивиране на всички бази.",
                    "Добавете бази за архивиране",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                throw new InvalidOperationException("Добавете поне една база за архивиране.");
            }

            var schedule = BuildScheduleFromControls();
            var retryEnabled = RetryEnabledCheckBox.IsChecked == true;
            // The retry interval is stored even when retries are off. The attempt count is stored
            // as 0 in that case.
            var retryMinutes = ParseInteger(RetryMinutesBox.Text, "Повторен опит", 15, 1440);
            var maxRetryAttempts = retryEnabled
                ? ReadIntegerSelection(MaxRetryAttemptsBox, "Максимален брой опити", 1, 20)
                : 0;
            var retentionDay = ParseInteger(RetentionDayBox.Text, "Архиви за последните 24 часа", 0, 1000);
            var retentionWeek = ParseInteger(RetentionWeekBox.Text, "Дневни архиви", 0, 1000);
            var retentionMonth = ParseInteger(RetentionMonthBox.Text, "Седмични архиви", 0, 1000);
            var retentionYear = ParseInteger(RetentionYearBox.Text, "Месечни архиви", 0, 1000);
            // The local sum is used only for the "keep at least one" check. The saved
            // `RetentionPerDatabase` field receives the cloud total.
            var retentionPerDatabase = retentionDay + retentionWeek + retentionMonth + retentionYear;
            var cloudRetentionDay = ParseInteger(CloudRetentionDayBox.Text, "Cloud архиви за последните 24 часа", 0, 1000);
            var cloudRetentionWeek = ParseInteger(CloudRetentionWeekBox.Text, "Cloud дневни архиви", 0, 1000);
            var cloudRetentionMonth = ParseInteger(CloudRetentionMonthBox.Text, "Cloud седмични архиви", 0, 1000);
            var cloudRetentionYear = ParseInteger(CloudRetentionYearBox.Text, "Cloud месечни архиви", 0, 1000);
            var cloudRetentionTotal = cloudRetentionDay + cloudRetentionWeek + cloudRetentionMonth + cloudRetentionYear;
            var localStorage = ReadLocalStorageSettings();
            var notificationEmails = ParseNotificationEmails();
            var emailNotificationsEnabled = EmailNotificationsCheckBox.IsChecked == true;
            if (retentionPerDatabase < 1 || cloudRetentionTotal < 1)
                throw new InvalidOperationException("Трябва да се пази поне един локален и един cloud архив.");

            // These paths match the static `AgentDataDirectory`, which is built the same way from
            // the common application data folder.
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var agentDataDirectory = Path.Combine(programData, "TalsaRio Backup");
            var stagingDirectory = Path.Combine(agentDataDirectory, "staging");
            var settingsPath = Path.Combine(agentDataDirectory, "agent-settings.json");
            // The order matters. Folders are created and the service confirms access before SQL
            // permissions are granted and the settings are written, so an unreachable folder fails
            // before anything is persisted.
            Directory.CreateDirectory(stagingDirectory);
            PrepareLocalArchiveDirectory(localStorage.PrimaryDirectory);
            if (localStorage.SecondaryDirectory is not null)
                PrepareLocalArchiveDirectory(localStorage.SecondaryDirectory);

            SetStatus("Проверка на папките чрез Windows услугата…");
            // A failed or timed-out probe throws `ArchiveDirectoryUnavailableException`, which
            // takes the operator back to the archives page before any permission or settings
            // change is made.
            await VerifyArchiveDirectoriesThroughAgentAsync(localStorage);

            SetStatus("Автоматично конфигуриране на SQL и файловите права…");
            // The returned SQL service account is recorded in the audit details after saving.
            var sqlServiceAccount = SqlServerHostProvisioner.GrantStagingDirectoryAccess(connection.Server, stagingDirectory);
            // Sets the backup agent's SQL permissions for the chosen databases, or for all user
            // databases when include-all is on.
            await _sqlProvider.ConfigureBackupAgentAccessAsync(connection, selectedDatabases, includeAll);

            // The same protector encrypts every secret stored here: the SQL password, the network
            // share password, the device token and the account password.
            var protector = new DpapiSecretProtector();
            var settingsStore = new JsonAgentSettingsStore(settingsPath);
            // Reads the settings file already on disk, which may differ from `_existingSettings`.
            // In the code shown it is used only to reuse a device id during a new setup.
            var existingSettings = await settingsStore.LoadAsync();
            var sqlSettings = new SqlAgentSettings
            {
                Server = connection.Server,
                ProvisioningVersion = 3,
                AuthenticationMode = connection.AuthenticationMode,
                UserName = connection.UserName,
                ProtectedPassword = connection.Password is null ? null : protector.Protect(connection.Password),
                Encrypt = connection.Encrypt,
                TrustServerCertificate = connection.TrustServerCertificate
            };

            AgentSettings settings;
            string auditAction;
            string auditMessage;
            Dictionary<string, string> auditDetails;
            if (_existingSettings is not null)
            {
                // Editing copies the existing settings and replaces only the fields set here.
                // Remote, LocalAdministrator, StorageLimitBytes and the time zone are carried over
                // unchanged.
                settings = _existingSettings with
                {
                    FormatVersion = 10,
                    Sql = sqlSettings,
                    Backup = _existingSettings.Backup with
                    {
                        IncludeAllUserDatabases = includeAll,
                        SelectedDatabases = selectedDatabases,
                        IntervalMinutes = schedule.DailyKind == DailyScheduleKind.Interval ? schedule.IntervalMinutes : 1440,
                        RetryEnabled = retryEnabled,
                        RetryIntervalMinutes = retryMinutes,
                        MaxRetryAttempts = maxRetryAttempts,
                        ScheduleTimes = BuildLegacyScheduleTimes(schedule),
                        Schedule = schedule,
                        RetentionDay = retentionDay,
                        RetentionWeek = retentionWeek,
                        RetentionMonth = retentionMonth,
                        RetentionYear = retentionYear,
                        CloudRetentionDay = cloudRetentionDay,
                        CloudRetentionWeek = cloudRetentionWeek,
                        CloudRetentionMonth = cloudRetentionMonth,
                        CloudRetentionYear = cloudRetentionYear,
                        RetentionPerDatabase = cloudRetentionTotal,
                        LocalArchiveDirectory = localStorage.PrimaryDirectory,
                        SecondaryArchiveDirectory = localStorage.SecondaryDirectory,
                        NetworkShareUserName = localStorage.NetworkUserName,
                        ProtectedNetworkSharePassword = localStorage.NetworkPassword is null
                            ? null
                            : protector.Protect(localStorage.NetworkPassword),
                        UseEveryoneNetworkShareCompatibility = localStorage.UseEveryoneCompatibility,
                        LocalStorageLimitBytes = localStorage.LimitBytes,
                        EmailNotificationsEnabled = emailNotificationsEnabled,
                        NotificationEmails = notificationEmails,
                        StagingDirectory = stagingDirectory
                    }
                };
                auditAction = "local_settings_updated";
                auditMessage = "Локалните SQL, database, schedule и retention настройки са променени.";
                auditDetails = new();
            }
            else
            {
                // Reuses the device id from an earlier settings file when one exists, so
                // activating again keeps the same device identity.
                var deviceId = existingSettings?.Remote?.DeviceId ?? Guid.NewGuid().ToString("D");
                // The same override rule as the test email: the environment variable wins over the
                // built-in address, and the chosen address is saved in the remote settings.
                var serverBaseUrl = Environment.GetEnvironmentVariable("TALSARIO_FENVORO_API_URL")
                    ?? ProductionServerBaseUrl;
                using var serverClient = new TelbebexServerClient(serverBaseUrl);
                var activation = await serverClient.LoginAsync(new TelbebexActivationRequest(
                    AccountEmailBox.Text.Trim(),
                    AccountPasswordBox.Password,
                    "agent",
                    deviceId,
                    Environment.MachineName,
                    typeof(SetupWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
                // Activation requires both a successful login response and an active account.
                // Otherwise nothing is written.
                if (!activation.Ok || !activation.Account.Status)
                    throw new InvalidOperationException("FenvoRo акаунтът не е активен.");
                settings = new AgentSettings
                {
                    FormatVersion = 10,
                    Sql = sqlSettings,
                    Remote = new RemoteAgentSettings
                    {
                        ServerBaseUrl = serverBaseUrl,
                        AccountId = activation.Account.Id,
                        AccountEmail = activation.Account.Email,
                        DeviceId = deviceId,
                        ProtectedDeviceToken = protector.Protect(activation.DeviceToken),
                        ProtectedAccountPassword = protector.Protect(AccountPasswordBox.Password),
                        PolicyVersion = activation.Policy.Version,
                        CloudStorageUsedBytes = activation.Policy.UsedBytes,
                        LastPolicySyncUtc = DateTimeOffset.UtcNow,
                        HeartbeatValidUntilUtc = DateTimeOffset.UtcNow.AddSeconds(
                            Math.Clamp(activation.Policy.HeartbeatTimeoutSeconds, 30, 600))
                    },
                    LocalAdministrator = LocalAdministratorPassword.Create(AdminPasswordBox.Password),
                    Backup = new BackupPolicySettings
                    {
                        IncludeAllUserDatabases = includeAll,
                        SelectedDatabases = selectedDatabases,
                        IntervalMinutes = schedule.DailyKind == DailyScheduleKind.Interval ? schedule.IntervalMinutes : 1440,
                        RetryEnabled = retryEnabled,
                        RetryIntervalMinutes = retryMinutes,
                        MaxRetryAttempts = maxRetryAttempts,
                        ScheduleTimes = BuildLegacyScheduleTimes(schedule),
                        Schedule = schedule,
                        TimeZoneId = "Europe/Sofia",
                        RetentionDay = retentionDay,
                        RetentionWeek = retentionWeek,
                        RetentionMonth = retentionMonth,
                        RetentionYear = retentionYear,
                        CloudRetentionDay = cloudRetentionDay,
                        CloudRetentionWeek = cloudRetentionWeek,
                        CloudRetentionMonth = cloudRetentionMonth,
                        CloudRetentionYear = cloudRetentionYear,
                        RetentionPerDatabase = cloudRetentionTotal,
                        LocalArchiveDirectory = localStorage.PrimaryDirectory,
                        SecondaryArchiveDirectory = localStorage.SecondaryDirectory,
                        NetworkShareUserName = localStorage.NetworkUserName,
                        ProtectedNetworkSharePassword = localStorage.NetworkPassword is null
                            ? null
                            : protector.Protect(localStorage.NetworkPassword),
                        UseEveryoneNetworkShareCompatibility = localStorage.UseEveryoneCompatibility,
                        LocalStorageLimitBytes = localStorage.LimitBytes,
                        EmailNotificationsEnabled = emailNotificationsEnabled,
                        NotificationEmails = notificationEmails,
                        StorageLimitBytes = activation.Policy.StorageLimitBytes,
                        StagingDirectory = stagingDirectory
                    }
                };
                auditAction = "client_activated";
                auditMessage = $"Windows приложението е свързано с FenvoRo акаунта {activation.Account.Email}.";
                auditDetails = new()
                {
                    ["device_id"] = deviceId,
                    ["device_name"] = Environment.MachineName,
                    ["policy_version"] = activation.Policy.Version.ToString()
                };
            }

            // Validation runs before SaveAsync, so invalid settings are never written to disk.
            settings.Validate();
            await settingsStore.SaveAsync(settings);
            // The SQL details are added after the settings are written, in both branches, so that
            // the audit entry records which accounts received access.
            auditDetails["sql_service_account"] = sqlServiceAccount;
            // With Windows authentication, the permissions are attributed to the agent's service
            // identity. With a SQL login, they are attributed to that user name, which is non-null
            // in that mode.
            auditDetails["sql_permissions"] = connection.AuthenticationMode == SqlAuthenticationMode.Windows
                ? SqlServerHostProvisioner.BackupAgentWindowsPrincipal
                : connection.UserName!;
            // The audit category is "activation" for a new setup and "settings" for an edit. The
            // action, message and details come from the branch that ran.
            await DesktopAuditLogger.RecordAsync(
                settings,
                _existingSettings is null ? "activation" : "settings",
                auditAction,
                auditMessage,
                "information",
                null,
                true,
                auditDetails);
            SetStatus(_existingSettings is null
                ? "FenvoRo акаунтът и локалните настройки са записани успешно."
                : "Локалните настройки са записани успешно и агентът ще ги приложи автоматично.", true);
            // Records whether the operator asked for an immediate backup, read from the checkbox
            // at the moment of saving.
            RunBackupAfterSave = BackupAfterSaveCheckBox.IsChecked == true;
            // Setting DialogResult closes the dialog. RunBackupAfterSave is assigned first so the
            // caller can read it.
            DialogResult = true;
        });
    }

    /// <summary>
    /// Builds connection options from the form. The server name and SQL user are trimmed, but the
    /// password is passed exactly as typed. Windows authentication passes no user or password.
    /// </summary>
    private SqlConnectionOptions CreateSqlConnection()
    {
        var server = SqlServerBox.Text.Trim();
        return SqlAuthRadio.IsChecked == true
            ? new SqlConnectionOptions(server, SqlAuthenticationMode.SqlPassword, SqlUserBox.Text.Trim(), SqlPasswordBox.Password, true, true, 15)
            : new SqlConnectionOptions(server, SqlAuthenticationMode.Windows, null, null, true, true, 15);
    }

    /// <summary>
    /// Pairs a stored value with its display text. `ToString` returns the label, so combo boxes
    /// show the text, while `ReadChoice` and `SelectChoice` work with the value.
    /// </summary>
    private sealed record Choice<T>(T Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Fills every schedule and retry control with its items and defaults: daily at 01:00, a second
    /// time of 13:00 for multiple mode, a 3-hour interval, 5-minute startup and missed-run delays,
    /// and 30-minute retries with 3 attempts. The ready flag then turns on, and the panels, preview
    /// and retry summary are refreshed once.
    /// </summary>
    private void InitializeScheduleControls()
    {
        // This flag is kept false while the controls are filled in, so Checked and
        // SelectionChanged handlers do not rebuild the schedule from controls that are only partly
        // set.
        _scheduleControlsReady = false;
        // 96 slots at 15-minute steps cover the whole day, from 00:00 to 23:45.
        var commonTimes = Enumerable.Range(0, 96)
            .Select(index =>
            {
                // For example, index 5 gives 00:00 plus 75 minutes, which is 01:15.
                var time = TimeOnly.MinValue.AddMinutes(index * 15);
                return time.ToString("HH:mm", CultureInfo.InvariantCulture);
            })
            .ToArray();
        DailyTimeBox.ItemsSource = commonTimes;
        WeeklyTimeBox.ItemsSource = commonTimes;
        MonthlyTimeBox.ItemsSource = commonTimes;
        AddScheduleTimeBox.ItemsSource = commonTimes;
        DailyTimeBox.Text = "01:00";
        WeeklyTimeBox.Text = "01:00";
        MonthlyTimeBox.Text = "01:00";
        AddScheduleTimeBox.Text = "13:00";

        // Daily frequency defaults to once a day, the first item.
        DailyFrequencyBox.ItemsSource = new[]
        {
            new Choice<DailyScheduleKind>(DailyScheduleKind.Once, "Веднъж дневно"),
            new Choice<DailyScheduleKind>(DailyScheduleKind.MultipleTimes, "Няколко пъти дневно"),
            new Choice<DailyScheduleKind>(DailyScheduleKind.Interval, "През определен интервал")
        };
        DailyFrequencyBox.SelectedIndex = 0;

        IntervalBox.ItemsSource = new[]
        {
            new Choice<int>(30, "30 минути"), new Choice<int>(60, "1 час"),
            new Choice<int>(120, "2 часа"), new Choice<int>(180, "3 часа"),
            new Choice<int>(240, "4 часа"), new Choice<int>(360, "6 часа"),
            new Choice<int>(480, "8 часа"), new Choice<int>(720, "12 часа")
        };
        // A 3-hour interval is the default. It is matched by value, so reordering the list does
        // not change it.
        SelectChoice(IntervalBox, 180);

        MonthlyKindBox.ItemsSource = new[]
        {
            new Choice<MonthlyScheduleKind>(MonthlyScheduleKind.DayOfMonth, "На избран ден от месеца"),
            new Choice<MonthlyScheduleKind>(MonthlyScheduleKind.WeekdayOfMonth, "Например всеки втори понеделник")
        };
        MonthlyKindBox.SelectedIndex = 0;

        // The value 0 means the last day of the month, after 1 to 31.
        MonthDayBox.ItemsSource = Enumerable.Range(1, 31)
            .Select(day => new Choice<int>(day, $"{day}-во число"))
            .Append(new Choice<int>(0, "Последния ден"))
            .ToArray();
        MonthDayBox.SelectedIndex = 0;
        // The value -1 stands for the last week of the month, as its label shows.
        WeekOfMonthBox.ItemsSource = new[]
        {
            new Choice<int>(1, "Първи"), new Choice<int>(2, "Втори"), new Choice<int>(3, "Трети"),
            new Choice<int>(4, "Четвърти"), new Choice<int>(-1, "Последен")
        };
        WeekOfMonthBox.SelectedIndex = 0;
        MonthWeekDayBox.ItemsSource = GetDayChoices();
        MonthWeekDayBox.SelectedIndex = 0;

        // Both delay boxes share one items array, so they offer the same choices and a saved value
        // matches in either box.
        var delays = new[]
        {
            new Choice<int>(0, "Без изчакване"), new Choice<int>(5, "5 минути"),
            new Choice<int>(10, "10 минути"), new Choice<int>(15, "15 минути"),
            new Choice<int>(30, "30 минути"), new Choice<int>(60, "1 час")
        };
        StartupDelayBox.ItemsSource = delays;
        MissedDelayBox.ItemsSource = delays;
        SelectChoice(StartupDelayBox, 5);
        SelectChoice(MissedDelayBox, 5);
        ScheduleTimesList.ItemsSource = _selectedScheduleTimes;

        // Each preset is inside the 15–1440 range that `ParseInteger` enforces for this box. Typed
        // text is checked against the same range.
        RetryMinutesBox.ItemsSource = new[] { 15, 30, 60, 120, 240, 720, 1_440 };
        RetryMinutesBox.Text = "30";
        // The list offers 1–10, while typed text is accepted up to 20 by `ReadIntegerSelection`.
        MaxRetryAttemptsBox.ItemsSource = Enumerable.Range(1, 10).ToArray();
        MaxRetryAttemptsBox.SelectedItem = 3;

        _scheduleControlsReady = true;
        UpdateScheduleVisibility();
        UpdateSchedulePreview();
        UpdateRetryControls();
    }

    /// <summary>
    /// Copies a saved schedule into the controls with change handling turned off. The caller
    /// refreshes the panels and preview afterwards. A saved value that matches no list item leaves
    /// the default selection in place, for example an interval of 90 keeps 3 hours.
    /// </summary>
    private void ApplyScheduleToControls(BackupScheduleSettings schedule)
    {
        _scheduleControlsReady = false;
        DailyScheduleRadio.IsChecked = schedule.Mode == BackupScheduleMode.Daily;
        WeeklyScheduleRadio.IsChecked = schedule.Mode == BackupScheduleMode.Weekly;
        MonthlyScheduleRadio.IsChecked = schedule.Mode == BackupScheduleMode.Monthly;
        StartupScheduleRadio.IsChecked = schedule.Mode == BackupScheduleMode.OnStartup;
        ManualScheduleRadio.IsChecked = schedule.Mode == BackupScheduleMode.Manual;
        SelectChoice(DailyFrequencyBox, schedule.DailyKind);
        // The single daily time takes the first saved time, or 01:00 when the list is empty.
        DailyTimeBox.Text = schedule.Times.FirstOrDefault() ?? "01:00";
        _selectedScheduleTimes.Clear();
        // For HH:mm strings, ordinal order matches time order, so "01:00" sorts before "13:00".
        foreach (var time in schedule.Times.Order(StringComparer.Ordinal)) _selectedScheduleTimes.Add(time);
        // The multiple-times list is padded to at least two entries, and 13:00 is added when
        // needed, so switching to "multiple" starts with a usable list.
        if (_selectedScheduleTimes.Count < 2) _selectedScheduleTimes.Add("13:00");
        SelectChoice(IntervalBox, schedule.IntervalMinutes);
        SetWeekDayCheckBoxes(schedule.WeekDays);
        // Weekly and monthly schedules share one time field, so both boxes receive the same saved
        // value.
        WeeklyTimeBox.Text = schedule.Time;
        MonthlyTimeBox.Text = schedule.Time;
        SelectChoice(MonthlyKindBox, schedule.MonthlyKind);
        SelectChoice(MonthDayBox, schedule.MonthDay);
        SelectChoice(WeekOfMonthBox, schedule.WeekOfMonth);
        SelectChoice(MonthWeekDayBox, schedule.MonthWeekDay);
        SelectChoice(StartupDelayBox, schedule.StartupDelayMinutes);
        RunMissedCheckBox.IsChecked = schedule.RunMissedAtStartup;
        SelectChoice(MissedDelayBox, schedule.MissedStartupDelayMinutes);
        _scheduleControlsReady = true;
    }

    /// <summary>
    /// Reads every schedule control, including the hidden ones, into a new settings object, and
    /// then validates it. A bad value on a hidden panel, such as invalid weekly time text while
    /// daily mode is active, still throws. Only the times list changes with the daily kind: one
    /// time, the sorted distinct list, or none for interval mode.
    /// </summary>
    private BackupScheduleSettings BuildScheduleFromControls()
    {
        var mode = GetScheduleMode();
        var dailyKind = ReadChoice<DailyScheduleKind>(DailyFrequencyBox, "дневна честота");
        var schedule = new BackupScheduleSettings
        {
            Mode = mode,
            DailyKind = dailyKind,
            Times = dailyKind switch
            {
                DailyScheduleKind.Once => [ReadTime(DailyTimeBox, "Час")],
                DailyScheduleKind.MultipleTimes => _selectedScheduleTimes
                    .Distinct(StringComparer.Ordinal)
                    .Order(StringComparer.Ordinal)
                    .ToArray(),
                _ => Array.Empty<string>()
            },
            IntervalMinutes = ReadChoice<int>(IntervalBox, "интервал"),
            WeekDays = ReadSelectedWeekDays(),
            Time = mode == BackupScheduleMode.Monthly
                ? ReadTime(MonthlyTimeBox, "Час")
                : ReadTime(WeeklyTimeBox, "Час"),
            MonthlyKind = ReadChoice<MonthlyScheduleKind>(MonthlyKindBox, "месечен режим"),
            MonthDay = ReadChoice<int>(MonthDayBox, "ден от месеца"),
            WeekOfMonth = ReadChoice<int>(WeekOfMonthBox, "седмица от месеца"),
            MonthWeekDay = ReadChoice<DayOfWeek>(MonthWeekDayBox, "ден от седмицата"),
            StartupDelayMinutes = ReadChoice<int>(StartupDelayBox, "закъснение при стартиране"),
            RunMissedAtStartup = mode is not (BackupScheduleMode.OnStartup or BackupScheduleMode.Manual) &&
                                 RunMissedCheckBox.IsChecked == true,
            MissedStartupDelayMinutes = ReadChoice<int>(MissedDelayBox, "закъснение за пропуснат архив"),
            TimeZoneId = "Europe/Sofia"
        };
        schedule.Validate();
        return schedule;
    }

    /// <summary>
    /// Shared by the radio buttons, check boxes and combo boxes. It does nothing while the controls
    /// are being filled.
    /// </summary>
    private void Schedule_Changed(object sender, RoutedEventArgs e)
    {
        if (!_scheduleControlsReady) return;
        UpdateScheduleVisibility();
        UpdateSchedulePreview();
    }

    /// <summary>
    /// Typed times are picked up when the box loses focus rather than on every keystroke.
    /// </summary>
    private void ScheduleInput_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_scheduleControlsReady) UpdateSchedulePreview();
    }

    /// <summary>
    /// Adds a time to the multiple-times list after strict HH:mm parsing. A time already in the
    /// list is not added twice. An invalid time is reported on the status line only, with no
    /// dialog.
    /// </summary>
    private void AddScheduleTime_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var time = ReadTime(AddScheduleTimeBox, "Нов час");
            if (!_selectedScheduleTimes.Contains(time, StringComparer.Ordinal)) _selectedScheduleTimes.Add(time);
            AddScheduleTimeBox.Text = string.Empty;
            UpdateSchedulePreview();
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, false);
        }
    }

    /// <summary>
    /// Removes the highlighted time. With nothing highlighted it does nothing.
    /// </summary>
    private void RemoveScheduleTime_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleTimesList.SelectedItem is string time)
        {
            _selectedScheduleTimes.Remove(time);
            UpdateSchedulePreview();
        }
    }

    /// <summary>
    /// Retry controls are filled in `InitializeScheduleControls`, so the summary is refreshed only
    /// after that has finished.
    /// </summary>
    private void Retry_Changed(object sender, RoutedEventArgs e)
    {
        if (_scheduleControlsReady) UpdateRetryControls();
    }

    /// <summary>
    /// Turning notifications off disables the address box. The addresses stay in the box, but
    /// `ParseNotificationEmails` ignores them.
    /// </summary>
    private void EmailNotifications_Changed(object sender, RoutedEventArgs e)
    {
        if (EmailNotificationsPanel is not null)
            EmailNotificationsPanel.IsEnabled = EmailNotificationsCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Shows only the panel for the current mode. The missed-run options appear only for daily,
    /// weekly and monthly schedules. When nothing is selected, the sub-panels fall back to once a
    /// day and a day of the month.
    /// </summary>
    private void UpdateScheduleVisibility()
    {
        var mode = GetScheduleMode();
        DailySchedulePanel.Visibility = mode == BackupScheduleMode.Daily
            ? Visibility.Visible : Visibility.Collapsed;
        WeeklySchedulePanel.Visibility = mode == BackupScheduleMode.Weekly
            ? Visibility.Visible : Visibility.Collapsed;
        MonthlySchedulePanel.Visibility = mode == BackupScheduleMode.Monthly
            ? Visibility.Visible : Visibility.Collapsed;
        StartupSchedulePanel.Visibility = mode == BackupScheduleMode.OnStartup
            ? Visibility.Visible : Visibility.Collapsed;
        ManualSchedulePanel.Visibility = mode == BackupScheduleMode.Manual
            ? Visibility.Visible : Visibility.Collapsed;
        MissedSchedulePanel.Visibility = mode is BackupScheduleMode.Daily or BackupScheduleMode.Weekly or BackupScheduleMode.Monthly
            ? Visibility.Visible : Visibility.Collapsed;
        MissedDelayPanel.IsEnabled = RunMissedCheckBox.IsChecked == true;
        var dailyKind = (DailyFrequencyBox.SelectedItem as Choice<DailyScheduleKind>)?.Value ?? DailyScheduleKind.Once;
        DailyOncePanel.Visibility = dailyKind == DailyScheduleKind.Once ? Visibility.Visible : Visibility.Collapsed;
        DailyMultiplePanel.Visibility = dailyKind == DailyScheduleKind.MultipleTimes ? Visibility.Visible : Visibility.Collapsed;
        DailyIntervalPanel.Visibility = dailyKind == DailyScheduleKind.Interval ? Visibility.Visible : Visibility.Collapsed;
        var monthlyKind = (MonthlyKindBox.SelectedItem as Choice<MonthlyScheduleKind>)?.Value ?? MonthlyScheduleKind.DayOfMonth;
        MonthlyDayPanel.Visibility = monthlyKind == MonthlyScheduleKind.DayOfMonth
            ? Visibility.Visible : Visibility.Collapsed;
        MonthlyWeekdayPanel.Visibility = monthlyKind == MonthlyScheduleKind.WeekdayOfMonth
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows a description of the current schedule and its next run time. `GetNextOccurrenceUtc`
    /// receives the current time and an estimate of the system start time, worked out as now minus
    /// `Environment.TickCount64`, the milliseconds since start. If the schedule is invalid, the
    /// validation message appears in place of the next run.
    /// </summary>
    private void UpdateSchedulePreview()
    {
        try
        {
            var schedule = BuildScheduleFromControls();
            ScheduleSummaryText.Text = schedule.Describe();
            var now = DateTimeOffset.UtcNow;
            var nextRun = schedule.GetNextOccurrenceUtc(
                now,
                null,
                now,
                now - TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64)));
            // Manual and startup modes have no clock time. Interval mode reuses the schedule
            // description with its leading phrase and final period removed. Other modes show the
            // computed run in local time, such as 14.03.2025 at 01:00.
            NextScheduleText.Text = schedule.Mode switch
            {
                BackupScheduleMode.Manual => "Следващ архив: когато натиснете „Архивирай сега“.",
                BackupScheduleMode.OnStartup => "Следващ архив: при следващото стартиране на компютъра.",
                BackupScheduleMode.Daily when schedule.DailyKind == DailyScheduleKind.Interval =>
                    "Следващ архив: до " + schedule.Describe().Replace("На всеки ", string.Empty, StringComparison.Ordinal)
                        .TrimEnd('.'),
                _ when nextRun is not null =>
                    $"Следващ архив: {nextRun.Value.ToLocalTime():dd.MM.yyyy 'в' HH:mm} ч.",
                _ => "Следващият архив ще бъде изчислен след записване."
            };
        }
        catch (Exception exception)
        {
            ScheduleSummaryText.Text = "Довършете настройката на графика.";
            NextScheduleText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Enables the retry options and writes a summary. With retries off, the summary explains that
    /// the next planned backup is the next attempt.
    /// </summary>
    private void UpdateRetryControls()
    {
        var enabled = RetryEnabledCheckBox.IsChecked == true;
        RetryOptionsPanel.IsEnabled = enabled;
        if (!enabled)
        {
            RetrySummaryText.Text = "При грешка задачата ще спре. Следващият планиран архив ще бъде нов опит.";
            return;
        }

        // While the typed retry interval is not a valid number, the summary falls back to 30
        // minutes and 3 attempts without raising an error.
        var minutes = int.TryParse(RetryMinutesBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedMinutes)
            ? parsedMinutes
            : 30;
        var maximum = MaxRetryAttemptsBox.SelectedItem is int selected ? selected : 3;
        RetrySummaryText.Text = $"При неуспех ще се направят до {maximum} повторни опита през {BackupScheduleSettings.DescribeInterval(minutes)}.";
    }

    /// <summary>
    /// The radio buttons are checked in a fixed order, and Daily is the result when none of the
    /// others is checked.
    /// </summary>
    private BackupScheduleMode GetScheduleMode()
    {
        if (WeeklyScheduleRadio.IsChecked == true) return BackupScheduleMode.Weekly;
        if (MonthlyScheduleRadio.IsChecked == true) return BackupScheduleMode.Monthly;
        if (StartupScheduleRadio.IsChecked == true) return BackupScheduleMode.OnStartup;
        if (ManualScheduleRadio.IsChecked == true) return BackupScheduleMode.Manual;
        return BackupScheduleMode.Daily;
    }

    /// <summary>
    /// Each weekday check box's Tag holds a `DayOfWeek` name that `Enum.Parse` reads. The result
    /// follows the fixed Monday-to-Sunday order of the boxes, not the order in which they were
    /// clicked.
    /// </summary>
    private IReadOnlyList<DayOfWeek> ReadSelectedWeekDays() =>
        GetWeekDayCheckBoxes()
            .Where(checkBox => checkBox.IsChecked == true)
            .Select(checkBox => Enum.Parse<DayOfWeek>(Convert.ToString(checkBox.Tag, CultureInfo.InvariantCulture)!))
            .ToArray();

    /// <summary>
    /// Every box is set, so days missing from the saved list are unchecked rather than left in
    /// their previous state.
    /// </summary>
    private void SetWeekDayCheckBoxes(IReadOnlyList<DayOfWeek> days)
    {
        var selected = days.ToHashSet();
        foreach (var checkBox in GetWeekDayCheckBoxes())
        {
            checkBox.IsChecked = selected.Contains(Enum.Parse<DayOfWeek>(
                Convert.ToString(checkBox.Tag, CultureInfo.InvariantCulture)!));
        }
    }

    private IReadOnlyList<CheckBox> GetWeekDayCheckBoxes() =>
    [
        MondayCheckBox, TuesdayCheckBox, WednesdayCheckBox, ThursdayCheckBox,
        FridayCheckBox, SaturdayCheckBox, SundayCheckBox
    ];

    /// <summary>
    /// The weekday choices start on Monday, matching the order of the check boxes.
    /// </summary>
    private static IReadOnlyList<Choice<DayOfWeek>> GetDayChoices() =>
    [
        new Choice<DayOfWeek>(DayOfWeek.Monday, "Понеделник"), new Choice<DayOfWeek>(DayOfWeek.Tuesday, "Вторник"),
        new Choice<DayOfWeek>(DayOfWeek.Wednesday, "Сряда"), new Choice<DayOfWeek>(DayOfWeek.Thursday, "Четвъртък"),
        new Choice<DayOfWeek>(DayOfWeek.Friday, "Петък"), new Choice<DayOfWeek>(DayOfWeek.Saturday, "Събота"),
        new Choice<DayOfWeek>(DayOfWeek.Sunday, "Неделя")
    ];

    /// <summary>
    /// Throws with the given name when nothing is selected or when the selected item holds a value
    /// of a different type.
    /// </summary>
    private static T ReadChoice<T>(ComboBox comboBox, string name)
    {
        if (comboBox.SelectedItem is Choice<T> choice) return choice.Value;
        throw new InvalidOperationException("Изберете " + name + ".");
    }

    /// <summary>
    /// Selects the first item whose value equals the given value. With no match the current
    /// selection is kept, which is how unknown saved values fall back to the defaults.
    /// </summary>
    private static void SelectChoice<T>(ComboBox comboBox, T value) where T : notnull
    {
        var selected = comboBox.Items.Cast<object?>()
            .OfType<Choice<T>>()
            .FirstOrDefault(item => EqualityComparer<T>.Default.Equals(item.Value, value));
        if (selected is not null) comboBox.SelectedItem = selected;
    }

    /// <summary>
    /// The time is parsed strictly as HH:mm and written back in the same form, so "1:00" is
    /// rejected and stored times compare consistently.
    /// </summary>
    private static string ReadTime(ComboBox comboBox, string name)
    {
        if (!TimeOnly.TryParseExact(comboBox.Text.Trim(), "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var value))
        {
            throw new InvalidOperationException(name + " трябва да бъде валиден час, например 02:00.");
        }
        return value.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For example, a selected item 3 returns 3, while typed text "25" with a maximum of 20 is
    /// rejected by `ParseInteger`.
    /// </summary>
    private static int ReadIntegerSelection(ComboBox comboBox, string name, int minimum, int maximum)
    {
        // A selected list item is used as it is. Typed text is parsed and then range-checked as
        // well.
        var value = comboBox.SelectedItem is int selected
            ? selected
            : ParseInteger(comboBox.Text, name, minimum, maximum);
        if (value < minimum || value > maximum)
            throw new InvalidOperationException($"„{name}“ трябва да е между {minimum} и {maximum}.");
        return value;
    }

    /// <summary>
    /// Older-format times are filled only for the once and multiple daily kinds. Every other mode
    /// stores an empty list.
    /// </summary>
    private static IReadOnlyList<string> BuildLegacyScheduleTimes(BackupScheduleSettings schedule) =>
        schedule.Mode == BackupScheduleMode.Daily && schedule.DailyKind is DailyScheduleKind.Once or DailyScheduleKind.MultipleTimes
            ? schedule.Times
            : Array.Empty<string>();

    /// <summary>
    /// Returns an empty list when notifications are off. When they are on, it requires 1 to 10
    /// distinct valid addresses, split on commas, semicolons and line breaks. The addresses are
    /// lower-cased before duplicates are removed.
    /// </summary>
    private IReadOnlyList<string> ParseNotificationEmails()
    {
        // Nothing is validated while notifications are off, so leftover text in the box cannot
        // block a step or Save.
        if (EmailNotificationsCheckBox.IsChecked != true) return Array.Empty<string>();
        var emails = NotificationEmailsBox.Text
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(email => email.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (emails.Length < 1 || emails.Length > 10 ||
            emails.Any(email => !MailAddress.TryCreate(email, out _)))
        {
            throw new InvalidOperationException(
                "Въведете между 1 и 10 валидни email адреса.");
        }

        return emails;
    }

    /// <summary>
    /// Both folders are normalized before they are compared, so "C:\A\" and "c:\a" count as the
    /// same folder. The network settings apply only when at least one folder is a UNC path.
    /// </summary>
    private LocalStorageSelection ReadLocalStorageSettings()
    {
        // Reads the folders, the GB limit and the network access mode from the controls and checks
        // them. It throws on a relative path, identical folders, a limit outside 1–1024, or
        // network settings used without any UNC folder. The result record is what the review page,
        // the service probe and Save all use.
        var primary = NormalizeArchiveDirectory(LocalArchiveDirectoryBox.Text, "Основна папка");
        string? secondary = null;
        if (SecondaryArchiveEnabledCheckBox.IsChecked == true)
        {
            secondary = NormalizeArchiveDirectory(SecondaryArchiveDirectoryBox.Text, "Допълнителна папка");
            if (string.Equals(primary, secondary, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Основната и допълнителната папка трябва да са различни.");
        }

        // For example, 1024 GB becomes 1,099,511,627,776 bytes, the largest value allowed here.
        var limitGb = ParseInteger(LocalStorageLimitGbBox.Text, "Максимално локално място", 1, 1024);
        string? username = null;
        string? password = null;
        var everyoneCompatibility =
            NetworkShareEveryoneCompatibilityCheckBox.IsChecked == true;
        // The compatibility mode is checked first and wins over the credentials box. The two boxes
        // also clear each other when checked.
        if (everyoneCompatibility)
        {
            if (!primary.StartsWith(@"\\", StringComparison.Ordinal) &&
                (secondary is null || !secondary.StartsWith(@"\\", StringComparison.Ordinal)))
                throw new InvalidOperationException("Режимът Everyone / Everyone е приложим само когато поне една папка е UNC път.");
            // Compatibility mode stores the fixed user and password pair instead of anything typed
            // in the credential boxes.
            username = "Everyone";
            password = "Everyone";
        }
        else if (NetworkShareCredentialsCheckBox.IsChecked == true)
        {
            if (!primary.StartsWith(@"\\", StringComparison.Ordinal) &&
                (secondary is null || !secondary.StartsWith(@"\\", StringComparison.Ordinal)))
                throw new InvalidOperationException("Потребител за мрежова папка е нужен само когато поне една папка е UNC път.");
            username = NetworkShareUserNameBox.Text.Trim();
            password = NetworkSharePasswordBox.Password;
            // A user name made only of spaces is rejected, while a password is rejected only when
            // it is empty.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                throw new InvalidOperationException("Въведете потребител и парола за достъп до мрежовата папка.");
        }

        // LimitGb is already limited to 1 to 1024, so the byte conversion cannot overflow.
        return new(primary, secondary, limitGb, checked(limitGb * 1024L * 1024L * 1024L),
            username, password, everyoneCompatibility);
    }

    /// <summary>
    /// Holds the checked storage choices. `NetworkUserName` and `NetworkPassword` are both null
    /// unless a network mode was chosen.
    /// </summary>
    private sealed record LocalStorageSelection(
        string PrimaryDirectory,
        string? SecondaryDirectory,
        int LimitGb,
        long LimitBytes,
        string? NetworkUserName,
        string? NetworkPassword,
        bool UseEveryoneCompatibility);

    /// <summary>
    /// Surrounding quotes are removed, and the path must be fully qualified. Trailing separators
    /// are cut so that equal folders compare equal; a drive root such as "C:\" keeps its separator.
    /// </summary>
    private static string NormalizeArchiveDirectory(string value, string name)
    {
        // For example, "\"D:\\Backups\\\"" in quotes becomes D:\Backups, while a relative
        // "Backups" is rejected.
        var trimmed = value.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(trimmed) || !Path.IsPathFullyQualified(trimmed))
            throw new InvalidOperationException(name + " за архиви трябва да е пълен път.");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
    }

    /// <summary>
    /// Opens a single-folder picker that starts in the current folder when that folder exists. It
    /// returns null when the operator cancels.
    /// </summary>
    private static string? ChooseDirectory(string title, string currentDirectory)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };

        if (!string.IsNullOrWhiteSpace(currentDirectory) && Directory.Exists(currentDirectory))
        {
            dialog.InitialDirectory = currentDirectory;
        }

        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return null;
        }

        return dialog.FolderName;
    }

    /// <summary>
    /// Creates the folder and, for a local path, gives the backup agent access to it through
    /// `SqlServerHostProvisioner`.
    /// </summary>
    private static void PrepareArchiveDirectoryForAgent(string directory)
    {
        Directory.CreateDirectory(directory);
        // Directory rights are granted only for local paths. UNC shares depend on the network
        // credentials instead.
        if (!directory.StartsWith(@"\\", StringComparison.Ordinal))
            SqlServerHostProvisioner.GrantBackupAgentDirectoryAccess(directory);
    }

    /// <summary>
    /// Marks folder-probe failures so that `RunBusyAsync` can tell them apart from other errors.
    /// The inner exception keeps the underlying cause: access denied or a timeout.
    /// </summary>
    private sealed class ArchiveDirectoryUnavailableException : IOException
    {
        public ArchiveDirectoryUnavailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Hands the directory check to the Windows service through files in the agent data folder, so
    /// access is tested under the service's account rather than the desktop user's. The request is
    /// written to a .tmp file and then moved into place so the service never reads a half-written
    /// request. The file is polled every 500 ms for up to 45 seconds.
    /// </summary>
    private static async Task<ArchiveDirectoryProbeResult> VerifyArchiveDirectoriesThroughAgentAsync(
        LocalStorageSelection localStorage)
    {
        // The data folder is created first, because the request file is written into it.
        Directory.CreateDirectory(AgentDataDirectory);
        var protector = new DpapiSecretProtector();
        // The request carries a new GUID so its answer can be recognized. The network password
        // travels encrypted with the same protector the settings use.
        var request = new ArchiveDirectoryProbeRequest
        {
            RequestId = Guid.NewGuid(),
            CreatedUtc = DateTimeOffset.UtcNow,
            Directories = localStorage.SecondaryDirectory is null
                ? [localStorage.PrimaryDirectory]
                : [localStorage.PrimaryDirectory, localStorage.SecondaryDirectory],
            NetworkUserName = localStorage.NetworkUserName,
            ProtectedNetworkSharePassword = localStorage.NetworkPassword is null
                ? null
                : protector.Protect(localStorage.NetworkPassword)
        };

        var temporaryRequestPath = ArchiveProbeRequestPath + ".tmp";
        await File.WriteAllTextAsync(
            temporaryRequestPath,
            JsonSerializer.Serialize(request));
        // `overwrite: true` replaces any request from an earlier probe that the service has not
        // picked up.
        File.Move(temporaryRequestPath, ArchiveProbeRequestPath, overwrite: true);

        // 45 seconds with a 500 ms wait before each check allows about 90 reads of the result
        // file.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(45);
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(500);
            // A missing result file means the service has not answered yet, so polling continues.
            if (!File.Exists(ArchiveProbeResultPath)) continue;

            try
            {
                var result = JsonSerializer.Deserialize<ArchiveDirectoryProbeResult>(
                    await File.ReadAllTextAsync(ArchiveProbeResultPath));
                // A result file left over from an earlier probe has a different RequestId and is
                // skipped, so only the answer to this request counts.
                if (result?.RequestId != request.RequestId) continue;

                if (!result.Success)
                {
                    // This exception type makes RunBusyAsync jump back to the protection step and
                    // show the message in a dialog.
                    throw new ArchiveDirectoryUnavailableException(
                        result.Message + " Ако папката изисква отделен акаунт, включете „Използвай определен потребител“ и " +
                        "въведете реален Windows/NAS потребител и парола. Само ако конкретното устройство е настроено " +
                        "да приема Everyone / Everyone, включете отделния режим за съвместимост.",
                        new UnauthorizedAccessException(result.Message));
                }
                return result;
            }
            catch (JsonException)
            {
            }
        }

        // Reached only when no matching answer arrives before the deadline. The timeout uses the
        // same exception type as a denied folder, so it also returns the wizard to the archives
        // page.
        throw new ArchiveDirectoryUnavailableException(
            "Windows услугата не отговори на проверката на папките. Проверете дали услугата " +
            "TalsaRio Backup Agent работи и опитайте отново.",
            new TimeoutException("Agent directory probe timed out."));
    }

    /// <summary>
    /// Closes the window without setting `DialogResult`, so `ShowDialog` returns false and nothing
    /// is saved.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB. For example, 1,572,864
    /// bytes gives 1.5 MB, and a negative value is shown as 0 B. Values of 1024 TB and above stay
    /// in TB.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = Math.Max(0, bytes);
        var unitIndex = 0;
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024d;
            unitIndex++;
        }
        // The number uses the current culture's decimal separator and shows at most two decimal
        // places.
        return $"{size:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Parses plain digits in the invariant culture and checks the range. For example, "030" gives
    /// 30, while " 30", "-1" and "1,000" are rejected.
    /// </summary>
    private static int ParseInteger(string value, string name, int minimum, int maximum)
    {
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits pass.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var integer) ||
            integer < minimum || integer > maximum)
        {
            throw new InvalidOperationException($"„{name}“ трябва да е число между {minimum} и {maximum}.");
        }

        return integer;
    }

    /// <summary>
    /// Disables navigation and saving while the action runs, so a second click cannot start
    /// overlapping work. The finally block re-enables Back only when the wizard is past the first
    /// step.
    /// </summary>
    private async Task RunBusyAsync(string message, Func<Task> action)
    {
        // All three navigation buttons are disabled before the action starts, so a click during an
        // await cannot start a second action.
        SaveButton.IsEnabled = false;
        BackButton.IsEnabled = false;
        NextButton.IsEnabled = false;
        BusyProgressBar.Visibility = Visibility.Visible;
        SetStatus(message);
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            // Only directory-probe failures move the wizard. Any other failure leaves the current
            // step and only updates the status line.
            if (exception is ArchiveDirectoryUnavailableException)
            {
                // The archives page exists in both the new-setup and edit sequences, so this
                // lookup finds it in either mode.
                var protectionIndex = Array.IndexOf(_wizardPages, ProtectionPage);
                if (protectionIndex >= 0)
                {
                    _wizardStep = protectionIndex;
                    ShowWizardStep();
                    LocalStoragePanel.BringIntoView();
                }
                // The dialog appears only for folder-probe failures. Other errors reach the
                // operator through the status line alone.
                MessageBox.Show(
                    exception.Message,
                    "Проверете папката за архиви",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Every failure, including a folder-probe failure, leaves its message in red on the
            // status line.
            SetStatus(exception.Message, false);
        }
        finally
        {
            BusyProgressBar.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = true;
            BackButton.IsEnabled = _wizardStep > 0;
            // Next is re-enabled even on the review page, where it stays hidden.
            NextButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sets the status text and its color. True means success, false means failure, and null means
    /// a neutral progress message.
    /// </summary>
    private void SetStatus(string message, bool? success = null)
    {
        StatusText.Text = message;
        StatusText.Foreground = StatusBrush(success);
    }

    /// <summary>
    /// Green for success, red for failure, and grey for neutral messages. The red and grey are the
    /// same colors the database summary uses.
    /// </summary>
    internal static Brush StatusBrush(bool? success) => success switch
    {
        true => new SolidColorBrush(Color.FromRgb(22, 134, 92)),
        false => new SolidColorBrush(Color.FromRgb(181, 60, 45)),
        _ => new SolidColorBrush(Color.FromRgb(92, 105, 121))
    };

    /// <summary>
    /// UNC paths are skipped here, so a network folder is first created and checked by the service
    /// probe.
    /// </summary>
    private static void PrepareLocalArchiveDirectory(string directory)
    {
        // Local folders are created and given agent access here. UNC folders are left to the
        // service probe.
        if (!directory.StartsWith(@"\\", StringComparison.Ordinal))
            PrepareArchiveDirectoryForAgent(directory);
    }
}
