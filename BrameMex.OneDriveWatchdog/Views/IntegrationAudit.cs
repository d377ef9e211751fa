using System.IO;
using System.Windows.Controls;
using System.Windows;
using BrameMex.AppKit.Setup;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog.Views;

/// <summary>What Setup check shows, one line per check with its fix</summary>
public static class SetupCheck
{
    /// <summary>Runs every check and returns one line for each.</summary>
    public static List<SetupItem> Lines(AppHost host)
    {
        var items = new List<SetupItem>();

        string? exe = OneDriveProcesses.Exe();
        items.Add(exe is not null
            ? new SetupItem("onedrive", SetupGroup.Required, SetupStatus.Ok, "OneDrive", "Installed: " + exe)
            : new SetupItem("onedrive", SetupGroup.Required, SetupStatus.Critical, "OneDrive", "Not found on this PC. The program has nothing to watch without it.",
                new SetupFix("Get OneDrive", "https://www.microsoft.com/microsoft-365/onedrive/download")));

        // The accounts come from the monitor's latest pass, so the checks below reflect that pass,
        // not a fresh read.
        IReadOnlyList<AccountSnapshot> accounts = host.Monitor.Latest;
        items.Add(accounts.Count > 0
            ? new SetupItem("account", SetupGroup.Required, SetupStatus.Ok, "Signed in", string.Join(", ", accounts.Select(s => s.Account.Title!)))
            : new SetupItem("account", SetupGroup.Required, SetupStatus.Critical, "Signed in", "No OneDrive account is signed in on this PC. Open OneDrive and sign in."));

        foreach (AccountSnapshot s in accounts)
        {
            items.Add(s.Running
                ? new SetupItem("running-" + s.Account.Id, SetupGroup.Required, SetupStatus.Ok, s.Account.Title + ": running", $"Process {s.Pid}")
                : new SetupItem("running-" + s.Account.Id, SetupGroup.Required, SetupStatus.Critical, s.Account.Title + ": running", "OneDrive is not running for this account.",
                    new SetupFix("Start OneDrive", null, "start-onedrive")));

            // A missing log is critical, while a log with unreadable names is only optional
            // information, since the live view still works with codes.
            items.Add(!s.LogFound
                ? new SetupItem("log-" + s.Account.Id, SetupGroup.Required, SetupStatus.Critical, s.Account.Title + ": live log", "OneDrive's log was not found, so the live view stays empty.")
                : s.NamesReadable
                    ? new SetupItem("log-" + s.Account.Id, SetupGroup.Required, SetupStatus.Ok, s.Account.Title + ": live log", "Read, with file names")
                    : new SetupItem("log-" + s.Account.Id, SetupGroup.Optional, SetupStatus.Info, s.Account.Title + ": live log", "Read, but the key for the file names was not found, so names show as codes."));

            // This checks the file directly on each run rather than relying on the monitor's pass.
            items.Add(File.Exists(s.Account.SyncDb)
                ? new SetupItem("db-" + s.Account.Id, SetupGroup.Required, SetupStatus.Ok, s.Account.Title + ": database", "Read-only, where it is")
                : new SetupItem("db-" + s.Account.Id, SetupGroup.Optional, SetupStatus.Info, s.Account.Title + ": database", "Not found: the Files, Storage, Treemap and Activity tabs stay empty."));
        }

        // The runtime and Windows update checks; a failure is logged and the
        // lines above still show.
        try
        {
            // The runtime and Windows checks can fail without the network or the system data they
            // read, so they are grouped inside the try.
            var dotnet = DotNetReleases.Best();
            items.Add(DotNetReleases.Check(Environment.Version, DateTime.Today, dotnet.Item1, dotnet.Item2,
                "Windows Update installs it; a restart of this program uses it."));
            items.Add(WindowsChecks.MicrosoftUpdate());
            items.Add(WindowsChecks.Windows(DateTime.Today));
        }
        catch (Exception ex)
        {
            // Only the message is logged; the account lines already gathered are still returned.
            AppLog.Write("setup check: " + ex.Message);
        }

        return items;
    }
}

/// <summary>Lists the setup checks, each with its fixes</summary>
public sealed class SetupCheckWindow : SmallWindow
{
    private readonly AppHost _host;
    private readonly StackPanel _lines = new();

    /// <summary>Builds the window and runs the checks once.</summary>
    public SetupCheckWindow(AppHost host) : base("Setup check", 640)
    {
        _host = host;
        DockPanel panel = new() { Margin = new Thickness(22, 18, 22, 18) };
        TextBlock head = Text("Setup check", 16, "Ink", 0, true);
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);
        Button close = Push("Close", true, Close);
        close.IsCancel = true;
        StackPanel bottom = Row(Push("Check again", false, Fill), close);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        panel.Children.Add(new ScrollViewer { Content = _lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 0) });
        Content = panel;
        // The checks run once on opening; Check again runs Fill again.
        Fill();
    }

    /// <summary>
    ///   Runs the checks again and shows one row per line: its state, its
    ///   title and detail, and a button per fix.
    /// </summary>
    private void Fill()
    {
        // Old rows are cleared first, so a second run replaces the list rather than adding to it.
        _lines.Children.Clear();
        foreach (SetupItem item in SetupCheck.Lines(_host))
        {
            DockPanel row = new() { Margin = new Thickness(0, 6, 0, 6) };
            // A critical state uses the Record brush; any status not matched falls back to the
            // quiet Ink2.
            TextBlock state = Text(item.StatusLabel, 11, item.Status switch { SetupStatus.Ok => "Ok", SetupStatus.Critical => "Record", SetupStatus.Warn => "Warn", _ => "Ink2" }, 0, true);
            state.Width = 120;
            row.Children.Add(state);
            // Both fix slots are tried and an empty one is skipped; each button docks right, so
            // the first fix ends up rightmost.
            foreach (SetupFix? fix in new[] { item.Fix, item.Fix2 })
            {
                if (fix is not null)
                {
                    // A fix with a link opens it; otherwise only the start-onedrive action is
                    // handled, and other actions do nothing.
                    Button button = Push(fix.Label, false, () => { if (fix.Uri is not null) { _host.OpenFile(fix.Uri); } else if (fix.Action == "start-onedrive") { _host.Monitor.Fix("Started OneDrive", "from the setup check", say => Fixer.Start(say), false); } });
                    DockPanel.SetDock(button, Dock.Right);
                    row.Children.Add(button);
                }
            }
            StackPanel text = new();
            text.Children.Add(Text(item.Title, 13, "Ink", 0, true));
            text.Children.Add(Text(item.Detail, 12, "Ink2", 1));
            // The text is added last so it fills what remains of the dock panel between the state
            // and the buttons.
            row.Children.Add(text);
            _lines.Children.Add(row);
        }
    }
}
