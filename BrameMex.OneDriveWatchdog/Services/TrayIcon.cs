using System.Windows.Forms;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog.Services;

/// <summary>
/// The icon in the notification area: coloured by the worst account, its tooltip says why, a click
/// brings up the window, and notices show as balloons.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly AppHost _host;
    private readonly NotifyIcon _icon;

    public TrayIcon(AppHost host)
    {
        _host = host;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open OneDrive Watchdog", null, (_, _) => host.ShowWindow());
        menu.Items.Add("Exit", null, (_, _) => host.Exit());
        _icon = new NotifyIcon { ContextMenuStrip = menu };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) host.ShowWindow(); };
        _icon.BalloonTipClicked += (_, _) => host.ShowWindow();
        Update();
        _icon.Visible = true;
    }

    /// <summary>What the tray says: the worst account's headline, and a ready update.</summary>
    public static string Tip(AppHost host)
    {
        HealthReport worst = host.Worst;
        return "OneDrive Watchdog: " + worst.Headline + (host.UpdateReady ? "\nAn update is ready" : "");
    }

    public void Update()
    {
        _icon.Icon = IconPainter.IconOf(_host.Worst.State);
        string tip = Tip(_host);
        // Windows cuts a tray tooltip at 127 characters.
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;
    }

    public void Balloon(string title, string text) => _icon.ShowBalloonTip(10_000, title, text, ToolTipIcon.Info);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
