/*
 * Builds the lines that Setup check shows, each with a key, a group, a status, a text and, where
 * there is one, a fix. OneDrive's install and the signed-in accounts come first; then each account
 * in the monitor's latest snapshot adds three lines, for its process, its live log and its sync
 * database. The runtime and Windows update checks come last inside a try, so an error there drops
 * only the lines it did not reach, and the list built so far is still returned.
 */
using System.IO;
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

        // A null path means the executable was not found; that line is Critical and carries a
        // download fix.
        string? exe = OneDriveProcesses.Exe();
        items.Add(exe is not null
            ? new SetupItem("onedrive", SetupGroup.Required, SetupStatus.Ok, "OneDrive", "Installed: " + exe)
            : new SetupItem("onedrive", SetupGroup.Required, SetupStatus.Critical, "OneDrive", "Not found on this PC. The program has nothing to watch without it.",
                new SetupFix("Get OneDrive", "https://www.microsoft.com/microsoft-365/onedrive/download")));

        // The same snapshot list feeds the signed-in line and the loop below, so both agree on the
        // accounts.
        IReadOnlyList<AccountSnapshot> accounts = host.Monitor.Latest;
        items.Add(accounts.Count > 0
            ? new SetupItem("account", SetupGroup.Required, SetupStatus.Ok, "Signed in", string.Join(", ", accounts.Select(s => s.Account.Title)))
            : new SetupItem("account", SetupGroup.Required, SetupStatus.Critical, "Signed in", "No OneDrive account is signed in on this PC. Open OneDrive and sign in."));

        foreach (AccountSnapshot s in accounts)
        {
            // Keys carry the account id, so two accounts with the same title still get distinct
            // lines. The fix for a stopped process passes no link, only the action key
            // start-onedrive.
            items.Add(s.Running
                ? new SetupItem("running-" + s.Account.Id, SetupGroup.Required, SetupStatus.Ok, s.Account.Title + ": running", $"Process {s.Pid}")
                : new SetupItem("running-" + s.Account.Id, SetupGroup.Required, SetupStatus.Critical, s.Account.Title + ": running", "OneDrive is not running for this account.",
                    new SetupFix("Start OneDrive", null, "start-onedrive")));

            // Three outcomes: no log is Critical; a log with readable names is Ok; a log without
            // the names key drops to Optional and Info, since the view still works with codes in
            // place of names.
            items.Add(!s.LogFound
                ? new SetupItem("log-" + s.Account.Id, SetupGroup.Required, SetupStatus.Critical, s.Account.Title + ": live log", "OneDrive's log was not found, so the live view stays empty.")
                : s.NamesReadable
                    ? new SetupItem("log-" + s.Account.Id, SetupGroup.Required, SetupStatus.Ok, s.Account.Title + ": live log", "Read, with file names")
                    : new SetupItem("log-" + s.Account.Id, SetupGroup.Optional, SetupStatus.Info, s.Account.Title + ": live log", "Read, but the key for the file names was not found, so names show as codes."));

            // The database test only checks that the file exists at the account's path; its
            // absence is Info, as it empties some tabs but not the live view.
            items.Add(File.Exists(s.Account.SyncDb)
                ? new SetupItem("db-" + s.Account.Id, SetupGroup.Required, SetupStatus.Ok, s.Account.Title + ": database", "Read-only, where it is")
                : new SetupItem("db-" + s.Account.Id, SetupGroup.Optional, SetupStatus.Info, s.Account.Title + ": database", "Not found: the Files, Storage, Treemap and Activity tabs stay empty."));
        }

        // The runtime and Windows update checks; a failure is logged and the
        // lines above still show.
        try
        {
            var dotnet = DotNetReleases.Best();
            items.Add(DotNetReleases.Check(Environment.Version, DateTime.Today, dotnet.Channels, dotnet.Source,
                "Windows Update installs it; a restart of this program uses it."));
            items.Add(WindowsChecks.MicrosoftUpdate());
            items.Add(WindowsChecks.Windows(DateTime.Today));
        }
        catch (Exception ex)
        {
            // Only the message is logged; any check that finished before the throw keeps its line.
            AppLog.Write("setup check: " + ex.Message);
        }

        return items;
    }
}
