/*
 * Puts the app's icon in the Windows notification area with a two-item context menu. A left click,
 * the open item and a balloon click all call the open-panel callback, and the exit item calls the
 * exit callback. ShowStorageAlert shows balloon tips but drops a repeat of the same alert key
 * within twelve hours. Dispose hides the icon, then releases the menu, the icon and the
 * NotifyIcon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TalsaRio.Backup.Desktop;

internal sealed class TrayIconController : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly Action _openControlPanel;
    /// <summary>
    /// Only the last shown alert's key and time are kept, so alternating keys A, B, A each show a
    /// balloon.
    /// </summary>
    private string? _lastAlertKey;
    private DateTimeOffset _lastAlertUtc = DateTimeOffset.MinValue;

    public TrayIconController(
        Action openControlPanel,
        Action exitApplication)
    {
        _openControlPanel = openControlPanel;

        var openItem = new ToolStripMenuItem("Отвори Talsario Database Backup");
        var menuFont = SystemFonts.MenuFont;
        if (menuFont is not null)
            openItem.Font = new Font(menuFont, FontStyle.Bold);
        openItem.Click += (_, _) => openControlPanel();

        var exitItem = new ToolStripMenuItem("Затвори напълно");
        exitItem.Click += (_, _) => exitApplication();

        var menu = new ContextMenuStrip();
        menu.Items.Add(openItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);

        _notifyIcon = new NotifyIcon
        {
            Icon = LoadApplicationIcon(),
            Text = "Talsario Database Backup",
            ContextMenuStrip = menu,
            Visible = true
        };

        _notifyIcon.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == MouseButtons.Left)
                openControlPanel();
        };

        _notifyIcon.BalloonTipClicked += (_, _) => _openControlPanel();
    }

    public void ShowStorageAlert(StorageAlertEventArgs alert)
    {
        var now = DateTimeOffset.UtcNow;
        // A suppressed call leaves the timestamp unchanged, so the window is measured from the
        // last balloon shown. For example, key X shown at 08:00 is dropped at 14:00 and shown
        // again at 20:30.
        if (string.Equals(_lastAlertKey, alert.Key, StringComparison.Ordinal)
            && now - _lastAlertUtc < TimeSpan.FromHours(12))
        {
            return;
        }

        _lastAlertKey = alert.Key;
        _lastAlertUtc = now;
        _notifyIcon.ShowBalloonTip(
            timeout: 10_000,
            tipTitle: alert.Title,
            tipText: alert.Message,
            tipIcon: alert.IsCritical ? ToolTipIcon.Error : ToolTipIcon.Warning);
    }

    private static Icon LoadApplicationIcon()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
            return SystemIcons.Shield;

        // Falls back to the system shield icon when the process path is blank or no associated
        // icon can be extracted.
        return Icon.ExtractAssociatedIcon(processPath) ?? SystemIcons.Shield;
    }

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Icon?.Dispose();
        _notifyIcon.Dispose();
    }
}
