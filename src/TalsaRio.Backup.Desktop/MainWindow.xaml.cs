/*
 * Runs the control panel behind the tray icon. Each time the panel is shown, it reloads the agent
 * settings file, lists the readable archives (inside a network-share connection when one is
 * configured), loads recent audit events and raises storage alerts for the tray. "Backup now" does
 * not run backups here: it only writes queued job rows into the job database for the service. A
 * restore needs an unlock dialog, then extracts and validates the chosen archive in a fresh
 * staging folder and hands off to the in-place restore coordinator. Button actions run through
 * RunBusyAsync, which locks the buttons and turns failures into a status line and a message box.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;
using TalsaRio.Backup.SqlServer;

namespace TalsaRio.Backup.Desktop;

/// <summary>
/// The control panel behind the tray icon: an overview of the settings, the local archives, cloud
/// use and recent activity, with "backup now", the settings editor and a safe restore. Closing it
/// only hides it to the tray until the application exits.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Agent data root under ProgramData. The default archive folder from
    /// LocalArchiveCatalog.ResolveDirectory is its "archives" subfolder, and restores keep their
    /// safety copies in its "safety" subfolder.
    /// </summary>
    private static readonly string AgentDataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalsaRio Backup");
    /// <summary>
    /// Settings file read on every refresh, by RunBackupNowAsync when nothing is cached, and again
    /// after unlocking before the editor opens.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AgentDataDirectory, "agent-settings.json");
    /// <summary>
    /// SQLite file holding the job queue that RunBackupNowAsync writes into.
    /// </summary>
    private static readonly string StateDatabasePath = Path.Combine(AgentDataDirectory, "state.db");
    /// <summary>
    /// Stays false until AllowApplicationExit is called. While it is false, OnClosing cancels every
    /// close and only hides the window.
    /// </summary>
    private bool _allowApplicationExit;
    /// <summary>
    /// Settings from the last successful refresh. While this is null, the Settings and Restore
    /// buttons return without doing anything.
    /// </summary>
    private AgentSettings? _settings;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised only by RaiseStorageAlert, and only for Warning or Critical projections. Subscribers
    /// receive a key, a title, a text and a critical flag.
    /// </summary>
    public event EventHandler<StorageAlertEventArgs>? StorageAlertRaised;

    /// <summary>
    /// The only way App shows the panel, so each showing reloads what it displays.
    /// </summary>
    public void ShowFromTray()
    {
        Show();
        // Show does not undo a minimized state, so the state is reset to Normal before Activate
        // brings the window forward.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // RefreshAsync catches its own exceptions and writes them to the status line, so the task
        // is discarded rather than awaited.
        _ = RefreshAsync();
    }

    public void AllowApplicationExit() => _allowApplicationExit = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Until the application exits, the close button only hides the panel to the tray.
        if (!_allowApplicationExit)
        {
            e.Cancel = true;
            Hide();
        }

        // The base call still runs when the close is cancelled, so Closing handlers see e.Cancel
        // already set.
        base.OnClosing(e);
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Reloaded on every refresh, so settings saved by the editor show up here. A null
            // result stops the refresh after a status message and leaves the lists as they were.
            _settings = await new JsonAgentSettingsStore(SettingsPath).LoadAsync();
            if (_settings is null)
            {
                SetStatus("Няма записани настройки.", false);
                return;
            }

            // The "stopped" marker is added only when a remote account exists but is not active.
            AccountText.Text = _settings.Remote is null
                ? "Без FenvoRo акаунт"
                : $"FenvoRo: {_settings.Remote.AccountEmail}" + (_settings.Remote.IsActive ? string.Empty : " (спрян)");
            // Shows either the all-user-databases label or the selected database names joined by
            // commas.
            ServerText.Text = $"SQL Server: {_settings.Sql.Server} · " + (_settings.Backup.IncludeAllUserDatabases
                ? "всички потребителски бази"
                : string.Join(", ", _settings.Backup.SelectedDatabases));
            ScheduleText.Text = "График: " + _settings.Backup.GetEffectiveSchedule().Describe();

            var archiveDirectory = LocalArchiveCatalog.ResolveDirectory(_settings.Backup);
            IReadOnlyList<LocalArchiveInfo> archives;
            // The listing runs inside the connection's using block, so the connection is disposed
            // once the archives are read. The saved share password is unprotected with DPAPI only
            // when one is stored; otherwise null is passed.
            using (WindowsNetworkShareConnection.Connect(
                archiveDirectory,
                _settings.Backup.NetworkShareUserName,
                _settings.Backup.ProtectedNetworkSharePassword is null
                    ? null
                    : new DpapiSecretProtector().Unprotect(_settings.Backup.ProtectedNetworkSharePassword)))
            {
                archives = await new LocalArchiveCatalog(new ArchivePackager()).ListAsync(archiveDirectory);
            }

            // Each row shows the display name when the manifest has one, else the database name.
            // The start time is converted to local time and formatted with a fixed pattern,
            // whatever the UI culture.
            ArchivesList.ItemsSource = archives.Select(archive => new ArchiveRow(
                    archive.DatabaseDisplayName ?? archive.DatabaseName,
                    archive.BackupStartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
                    SetupWindow.FormatBytes(archive.SizeBytes),
                    archive.FileName))
                .ToArray();
            // Counts only the listed archives, so ZIP files whose manifest could not be read and
            // any other files in the folder are left out of the total.
            var localUsedBytes = archives.Sum(archive => archive.SizeBytes);
            LocalStorageText.Text =
                $"Локално: {archives.Count} архива, {SetupWindow.FormatBytes(localUsedBytes)} от {SetupWindow.FormatBytes(_settings.Backup.LocalStorageLimitBytes)} в {archiveDirectory}";
            // The cloud figure comes from the used-bytes value stored with the remote account,
            // measured against the backup storage limit.
            CloudStorageText.Text = _settings.Remote is null
                ? "Cloud: няма свързан FenvoRo акаунт."
                : $"Cloud: {SetupWindow.FormatBytes(_settings.Remote.CloudStorageUsedBytes)} от {SetupWindow.FormatBytes(_settings.Backup.StorageLimitBytes)}";

            // Up to 100 recent audit events from DesktopAuditLogger become the activity rows.
            ActivityList.ItemsSource = (await DesktopAuditLogger.GetRecentAsync(100))
                .Select(auditEvent => new ActivityRow(
                    auditEvent.OccurredUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
                    auditEvent.Level,
                    auditEvent.Message))
                .ToArray();
            // Alerts are raised after the lists are filled, using the same archive list and local
            // total shown above.
            RaiseStorageAlerts(_settings, archives, localUsedBytes);
            SetStatus("Данните са обновени.");
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, false);
        }
    }

    /// <summary>
    /// Local and cloud space are projected from the archives' real sizes; Warning and Critical
    /// raise an alert that the tray shows.
    /// </summary>
    private void RaiseStorageAlerts(AgentSettings settings, IReadOnlyList<LocalArchiveInfo> archives, long localUsedBytes)
    {
        // Each readable archive becomes one sample of database name, size and start time. The same
        // samples feed both the local and the cloud estimate.
        var samples = archives
            .Select(archive => new ArchiveCapacitySample(archive.DatabaseName, archive.SizeBytes, archive.BackupStartedUtc))
            .ToArray();
        // The local estimate combines the local retention rules, the summed archive sizes and the
        // local limit. Both estimates pass an empty collection as their second argument.
        RaiseStorageAlert("local", "Локалното място", StorageCapacityEstimator.Estimate(
            samples, [], settings.Backup.GetLocalRetention(), localUsedBytes, settings.Backup.LocalStorageLimitBytes));
        // The cloud estimate runs only with a remote account. It uses the used bytes stored with
        // that account and the cloud retention rules.
        if (settings.Remote is not null)
        {
            RaiseStorageAlert("cloud", "Cloud мястото", StorageCapacityEstimator.Estimate(
                samples, [], settings.Backup.GetCloudRetention(), settings.Remote.CloudStorageUsedBytes,
                settings.Backup.StorageLimitBytes));
        }
    }

    private void RaiseStorageAlert(string key, string label, StorageCapacityEstimate estimate)
    {
        // Any status other than Warning or Critical raises nothing.
        if (estimate.Status is not (StorageCapacityStatus.Warning or StorageCapacityStatus.Critical))
            return;

        var critical = estimate.Status == StorageCapacityStatus.Critical;
        // The key joins the area and the status, for example "local:Warning" or "cloud:Critical".
        // The text gives the database count times the configured restore points, for example 4
        // databases × up to 7 points, against the limit.
        StorageAlertRaised?.Invoke(this, new StorageAlertEventArgs(
            $"{key}:{estimate.Status}",
            critical ? $"{label} няма да стигне" : $"{label} е на границата",
            $"{estimate.DatabaseCount} бази × до {estimate.ConfiguredRestorePoints} точки изискват около " +
            $"{SetupWindow.FormatBytes(estimate.EstimatedRequiredBytes)} от {SetupWindow.FormatBytes(estimate.LimitBytes)}. " +
            "Променете правилата за пазене или лимита.",
            critical));
    }

    /// <summary>
    /// The handler is async void because it is an event handler. RunBusyAsync catches exceptions
    /// from the action, so none escape here.
    /// </summary>
    private async void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyAsync("Добавяне на архивите в опашката на услугата…", RunBackupNowAsync);
    }

    /// <summary>
    /// Queues one run of jobs in state.db for the databases in the settings; the agent service
    /// picks them up within a minute.
    /// </summary>
    public async Task RunBackupNowAsync()
    {
        // The ?? operator is right-associative, so the cached settings win, else the file is
        // loaded. Only when both are null does the method throw.
        var settings = _settings ?? await new JsonAgentSettingsStore(SettingsPath).LoadAsync()
            ?? throw new InvalidOperationException("Няма записани настройки.");
        // With all user databases enabled, the names come from SQL Server through a connection
        // built with the DPAPI protector. Otherwise the saved selection is used as it stands.
        IReadOnlyList<string> databases = settings.Backup.IncludeAllUserDatabases
            ? (await new SqlServerBackupProvider().ListDatabasesAsync(settings.Sql.CreateConnection(new DpapiSecretProtector())))
                .Select(database => database.Name)
                .ToArray()
            : settings.Backup.SelectedDatabases;
        // InitializeAsync is awaited before the store is queried or written.
        var store = new SqliteBackupJobStore(StateDatabasePath);
        await store.InitializeAsync();
        // Every job queued by this call shares one run ID and one timestamp, which ties them
        // together in the store and in the audit details.
        var runId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var queued = new List<string>();
        // Names that BackupDatabaseRules.IsExcluded rejects are skipped before any store lookup.
        foreach (var database in databases.Where(name => !BackupDatabaseRules.IsExcluded(name)))
        {
            // A database that already has a job waiting or running is not queued twice.
            if (await store.HasActiveAsync(settings.Sql.Server, database))
                continue;

            // New jobs start as Queued, with equal created and updated times.
            await store.EnqueueAsync(new BackupJobRecord
            {
                Id = Guid.NewGuid(),
                RunId = runId,
                SqlInstance = settings.Sql.Server,
                DatabaseName = database,
                Status = BackupJobStatus.Queued,
                CreatedUtc = now,
                UpdatedUtc = now
            });
            queued.Add(database);
        }

        // The audit entry is written even when nothing was queued. It records the count and the
        // comma-joined names that were queued.
        await DesktopAuditLogger.RecordAsync(
            settings,
            "backup",
            "manual_backup_queued",
            $"Ръчно архивиране е поискано за {queued.Count} бази.",
            details: new Dictionary<string, string>
            {
                ["run_id"] = runId.ToString("D"),
                ["databases"] = string.Join(",", queued)
            });
        SetStatus(queued.Count == 0
            ? "Всички бази вече имат архив в опашката."
            : $"Архивирането на {queued.Count} бази е добавено в опашката на Windows услугата.", true);
    }

    /// <summary>
    /// The editor opens only after a successful unlock. Cancelling either the unlock or the editor
    /// returns without changes.
    /// </summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is null)
            return;

        if (new UnlockWindow(_settings) { Owner = this }.ShowDialog() != true)
            return;

        // Unlocking may have enrolled the administrator password, so the editor starts from the file.
        var current = await new JsonAgentSettingsStore(SettingsPath).LoadAsync() ?? _settings;
        var setup = new SetupWindow(current) { Owner = this };
        if (setup.ShowDialog() != true)
            return;

        // The panel refreshes before the optional backup, so RunBackupNowAsync picks up the newly
        // saved settings through _settings.
        await RefreshAsync();
        if (setup.RunBackupAfterSave)
            await RunBusyAsync("Добавяне на архивите в опашката на услугата…", RunBackupNowAsync);
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is null)
            return;

        // The unlock dialog runs in its restore mode before any file is chosen.
        if (new UnlockWindow(_settings, forRestore: true) { Owner = this }.ShowDialog() != true)
            return;

        var archiveDirectory = LocalArchiveCatalog.ResolveDirectory(_settings.Backup);
        // Starts in the archive folder when it exists, else with an empty initial directory.
        var dialog = new OpenFileDialog
        {
            Title = "Изберете архив за възстановяване",
            Filter = "ZIP архиви (*.zip)|*.zip",
            InitialDirectory = Directory.Exists(archiveDirectory) ? archiveDirectory : string.Empty
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // RestoreAsync rethrows its failures, so RunBusyAsync reports them to the user.
        await RunBusyAsync("Възстановяване на базата…", () => RestoreAsync(_settings, dialog.FileName));
    }

    /// <summary>
    /// Replaces the archive's database in place after a verified safety copy; with a FenvoRo
    /// account the safety copy must also reach the server, which confirms it by its SHA-256.
    /// </summary>
    private async Task RestoreAsync(AgentSettings settings, string archivePath)
    {
        var packager = new ArchivePackager();
        // The manifest is read and the database name is checked with EnsureAllowed before the
        // confirmation dialog, so a disallowed archive is rejected without asking.
        var manifest = await packager.ReadManifestAsync(archivePath);
        BackupDatabaseRules.EnsureAllowed(manifest.DatabaseName);
        if (MessageBox.Show(
                $"Базата `{manifest.DatabaseName}` на {settings.Sql.Server} ще бъде заменена с архива от " +
                $"{manifest.BackupStartedUtc.ToLocalTime():dd.MM.yyyy HH:mm}.\n\nПреди това ще бъде направено " +
                "проверено предпазно копие на текущата база. Продължавате ли?",
                "Потвърдете възстановяването",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            SetStatus("Възстановяването е отказано.");
            return;
        }

        var protector = new DpapiSecretProtector();
        // Each restore extracts into its own staging subfolder, named "restore-" plus a
        // 32-hex-digit GUID. The finally block removes it whatever the outcome.
        var extractionDirectory = Path.Combine(settings.Backup.StagingDirectory, "restore-" + Guid.NewGuid().ToString("N"));
        try
        {
            var extracted = await packager.ExtractAndValidateAsync(archivePath, extractionDirectory);
            // The server client exists only with a remote account. using var disposes it when the
            // try block ends and also accepts null.
            using var server = settings.Remote is null
                ? null
                : new TelbebexServerClient(settings.Remote.ServerBaseUrl, protector.Unprotect(settings.Remote.ProtectedDeviceToken));
            // The last argument is a callback that uploads the safety artifact. It returns true
            // only when the SHA-256 reported by the server equals the local one, compared without
            // regard to case. Without an account, null is passed instead.
            var result = await new SafeInPlaceRestoreCoordinator(new SqlServerBackupProvider(), packager).RestoreAsync(
                new SafeInPlaceRestoreRequest(
                    settings.Sql.CreateConnection(protector),
                    extracted.BackupFilePath,
                    manifest.DatabaseName,
                    settings.Backup.StagingDirectory,
                    Path.Combine(AgentDataDirectory, "safety")),
                server is null
                    ? null
                    : async (safetyArtifact, cancellationToken) => string.Equals(
                        (await server.UploadBackupAsync(safetyArtifact, cancellationToken)).Backup.Sha256,
                        safetyArtifact.ArchiveSha256,
                        StringComparison.OrdinalIgnoreCase));
            // A null SafetyCloudVerified is logged as not_applicable.
            await DesktopAuditLogger.RecordAsync(
                settings,
                "restore",
                "restore_completed",
                $"Базата `{manifest.DatabaseName}` е възстановена от {Path.GetFileName(archivePath)}.",
                databaseName: manifest.DatabaseName,
                success: true,
                details: new Dictionary<string, string>
                {
                    ["archive_sha256"] = extracted.ArchiveSha256,
                    ["safety_archive"] = result.SafetyBackup.ArchiveFilePath,
                    ["safety_cloud_verified"] = result.SafetyCloudVerified?.ToString() ?? "not_applicable"
                });
            SetStatus($"Базата `{manifest.DatabaseName}` е възстановена. Предпазно копие: {result.SafetyBackup.ArchiveFilePath}", true);
        }
        catch (Exception exception)
        {
            // The failure is audited at error level with success false, then rethrown so
            // RunBusyAsync shows it.
            await DesktopAuditLogger.RecordAsync(
                settings,
                "restore",
                "restore_failed",
                exception.Message,
                "error",
                manifest.DatabaseName,
                false);
            throw;
        }
        finally
        {
            // Runs on success and on failure: the extraction folder is deleted if it exists, and
            // the panel reloads.
            if (Directory.Exists(extractionDirectory))
                Directory.Delete(extractionDirectory, recursive: true);
            await RefreshAsync();
        }
    }

    /// <summary>
    /// The three action buttons stay disabled while the action runs, so no second operation can
    /// start from them. An exception becomes a status line and a warning box, and the finally block
    /// re-enables the buttons in every case.
    /// </summary>
    private async Task RunBusyAsync(string message, Func<Task> action)
    {
        BackupNowButton.IsEnabled = false;
        SettingsButton.IsEnabled = false;
        RestoreButton.IsEnabled = false;
        BusyProgressBar.Visibility = Visibility.Visible;
        SetStatus(message);
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, false);
            MessageBox.Show(exception.Message, "Talsario Database Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BusyProgressBar.Visibility = Visibility.Collapsed;
            BackupNowButton.IsEnabled = true;
            SettingsButton.IsEnabled = true;
            RestoreButton.IsEnabled = true;
        }
    }

    private void SetStatus(string message, bool? success = null)
    {
        StatusText.Text = message;
        // success is passed on to SetupWindow.StatusBrush to choose the text brush. Calls that
        // leave it out pass null.
        StatusText.Foreground = SetupWindow.StatusBrush(success);
    }

    /// <summary>
    /// Display rows for the archive and activity lists. Every value is a preformatted string.
    /// </summary>
    private sealed record ArchiveRow(string Database, string Created, string Size, string FileName);

    private sealed record ActivityRow(string Time, string Level, string Message);
}
