/*
 * Runs a line-based command server on a named pipe through which test tooling reads and drives the
 * running app. Start launches an accept loop that keeps one listening pipe instance open and hands
 * each connected client to its own serving task, so a new client can connect while earlier ones
 * are still served. Each received line is trimmed and executed by Run on the WPF dispatcher
 * thread, which picks the action from the first word and returns an anonymous object that goes
 * back as one JSON line. Dispose cancels the shared token, which ends the accept loop and the
 * pending reads of every open session.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog.Services;

/// <summary>
/// Lets the test suite drive the interface over a named pipe: one JSON line back
/// for each command line. Current user only.
/// </summary>
public sealed class ControlServer : IDisposable
{
    readonly AppHost _host;
    readonly string _pipe;
    /// <summary>
    /// Shared by the accept loop and every session's reads, so one cancellation stops both.
    /// </summary>
    readonly CancellationTokenSource _stop = new();

    public ControlServer(AppHost host, string pipe) { _host = host; _pipe = pipe; }

    /// <summary>
    /// Fire-and-forget: returns at once, and the loop carries on asynchronously after its first
    /// await.
    /// </summary>
    public void Start() => _ = Loop();

    async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                // A maximum instance count of -1 allows as many server instances as the system
                // permits, so a fresh listener can exist while earlier connections are still being
                // served.
                server = new NamedPipeServerStream(_pipe, PipeDirection.InOut, -1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // Cancelling _stop makes this throw OperationCanceledException, which ends the
                // loop.
                await server.WaitForConnectionAsync(_stop.Token);
            }
            // The instance that got no client is released before the next one is made.
            catch (OperationCanceledException) { server?.Dispose(); break; }
            catch (Exception ex) { server?.Dispose(); AppLog.Error("control pipe", ex); await Task.Delay(1000); continue; }

            // Not awaited, so the loop goes straight back to create the next listener while this
            // client is served.
            _ = Serve(server);
        }
    }

    async Task Serve(NamedPipeServerStream server)
    {
        // A disconnect, cancellation or disposal ends the session without a reply or log entry.
        try
        {
            // The using blocks dispose the writer, the reader and the pipe once the client closes
            // its end and ReadLineAsync returns null.
            using (server)
            using (var reader = new StreamReader(server))
            using (var writer = new StreamWriter(server) { AutoFlush = true })
            {
                string? line;
                while ((line = await reader.ReadLineAsync(_stop.Token)) is not null)
                {
                    object reply;
                    // Run touches WPF objects, so it runs on the UI thread; InvokeAsync of an
                    // async lambda yields a nested task, and Unwrap awaits the inner one. Any
                    // exception from Run, such as a parse error or an ArgumentException, becomes
                    // an ok=false reply carrying its message.
                    try { reply = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Run(line.Trim())).Task.Unwrap(); }
                    catch (Exception ex) { reply = new { ok = false, err = ex.Message }; }
                    // Exactly one JSON line per command line, with the anonymous property names as
                    // keys, e.g. {"ok":true}.
                    await writer.WriteLineAsync(JsonSerializer.Serialize(reply));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Returned by the "help" command only; dispatch in Run does not read this list, so a new
    /// command needs its own entry here.
    /// </summary>
    static readonly string[] Help =
    [
        "help", "status", "account ID", "tab NAME", "rows", "tray", "events",
        "clearevents", "show", "hide", "scale N",
        "fix restart|end|start|reset", "fixes", "scan", "removelink PATH",
        "settings [NAME VALUE]", "setup", "snapshot main|settings|about|setup|feedback|privacy|whatsnew FILE.png",
        "updates", "checkupdates", "restartforupdate", "whatsnew",
        "feedback [KIND]", "feedbackstatus", "feedbacksend KIND TITLE",
        "feedbackcheck [full]", "feedbackanswer TICKET TEXT", "feedbackmenu",
        "link page|privacy", "installcount [yes|no|ask|checkin]",
        "quiet busy|clear (test copies)", "quit",
    ];

    async Task<object> Run(string line)
    {
        // With a limit of 3, "settings stuckminutes 15" gives ["settings","stuckminutes","15"],
        // and any further words stay inside the third part.
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        // Only the command word is lowercased; arguments keep their case.
        var cmd = parts.Length == 0 ? "" : parts[0].ToLowerInvariant();
        var a1 = parts.Length > 1 ? parts[1] : "";
        var a2 = parts.Length > 2 ? parts[2] : "";
        // Everything after the command word, with inner spaces kept, so "removelink C:\My
        // Docs\a.url" gives rest "C:\My Docs\a.url".
        var rest = line.Length > cmd.Length ? line[cmd.Length..].Trim() : "";
        // Null when no main window exists; several commands check for this and answer "no window".
        var win = _host.Window;

        switch (cmd)
        {
            case "help":
                return new { ok = true, commands = Help };

            case "status":
                return Status();

            case "account":
                // A null window makes target null as well, so both cases answer "no such account".
                var target = win?.Vm.Accounts.FirstOrDefault(a => a.Account.Id.Equals(a1, StringComparison.OrdinalIgnoreCase));
                if (target is null) return new { ok = false, err = "no such account" };
                // target can be non-null only when win is non-null, so the ! holds.
                win!.Vm.Selected = target;
                return new { ok = true };

            case "tab":
                if (win is null) return new { ok = false, err = "no window" };
                await win.GoTo(a1);
                // Gives the tab switch 500 ms to settle before reading the name back.
                await Task.Delay(500);
                // ok is an exact, case-sensitive comparison of the requested name with the tab
                // actually shown.
                return new { ok = win.TabName == a1, tab = win.TabName };

            case "rows":
                if (win is null) return new { ok = false, err = "no window" };
                // Projects the view model into plain values; feed is cut to its first 30 entries,
                // and several lists are reported only as counts.
                return new
                {
                    ok = true,
                    headline = win.Vm.VerdictHeadline, detail = win.Vm.VerdictDetail, note = win.Vm.VerdictNote,
                    attention = win.Vm.AttentionHeader, scan = win.Vm.ScanText, files = win.Vm.FilesText, tree = win.Vm.TreeText,
                    accounts = win.Vm.Accounts.Select(a => new { id = a.Account.Id, title = a.Title, headline = a.Headline }),
                    transfers = win.Vm.Transfers.Select(t => new { t.Name, t.State, t.PercentText, t.Size, t.Folder }),
                    feed = win.Vm.Feed.Take(30).Select(f => f.Text),
                    problems = win.Vm.Problems,
                    recent = win.Vm.Recent.Count,
                    operations = win.Vm.Operations.Count,
                    filesCount = win.Vm.Files.Count,
                    libraries = win.Vm.Libraries.Select(l => new { l.Name, l.Files, l.SizeText, l.Path }),
                    errors = win.Vm.Errors.Count,
                    throttles = win.Vm.Throttles.Count,
                    facts = win.Vm.Facts.Select(f => f.Name + ": " + f.Value),
                    folders = win.Tree.Node?.Children.Select(c => new { name = c.Name, bytes = c.Bytes, path = c.Path }),
                    status = win.Vm.StatusText,
                };

            case "tray":
                // Reports the worst state across accounts and the tray tooltip text built from the
                // host.
                return new { ok = true, level = _host.Worst.State.ToString(), icon = TrayIcon.Tip(_host) };

            case "link":
            {
                // Any other target throws, and Serve turns that into ok=false with the text "page
                // or privacy".
                var url = a1 switch
                {
                    "page" => "https://www.appmaker.example/apps/onedrive-watchdog/",
                    "privacy" => "https://www.appmaker.example/apps/onedrive-watchdog/privacy-policy.html",
                    _ => throw new ArgumentException("page or privacy"),
                };
                _host.OpenFile(url);
                return new { ok = true, url };
            }

            case "events":
                // ToList copies both lists, so the reply reflects their contents at this moment.
                return new { ok = true, events = _host.Events.ToList(), actions = Fixer.TestActions.ToList() };

            case "clearevents":
                _host.Events.Clear();
                // Clearing both lists lets the next "events" call show only what happened after
                // this point.
                Fixer.TestActions.Clear();
                return new { ok = true };

            case "show":
                _host.ShowWindow();
                return new { ok = true };

            case "hide":
                win?.Close();
                // visible is read after Close; it is null when there was no window.
                return new { ok = true, visible = win?.IsVisible };

            case "scale":
                // Invariant culture makes "1.25" parse the same on any locale; the reply reads the
                // stored setting rather than echoing the argument, and a missing window leaves it
                // unchanged while still answering ok.
                win?.SetScale(double.Parse(a1, System.Globalization.CultureInfo.InvariantCulture));
                return new { ok = true, scale = _host.Settings.WindowScale };

            case "fix":
                // Each verb goes through Monitor.Fix with a label and the source "control pipe";
                // an unknown verb calls nothing and returns false with the usage text.
                var (fixOk, fixMsg) = a1 switch
                {
                    "restart" => await _host.Monitor.Fix("Restarted OneDrive", "control pipe", say => Fixer.Restart(say)),
                    "end" => await _host.Monitor.Fix("Ended and started OneDrive", "control pipe", Fixer.EndAndStart),
                    "start" => await _host.Monitor.Fix("Started OneDrive", "control pipe", Fixer.Start),
                    "reset" => await _host.Monitor.Fix("Reset OneDrive", "control pipe", Fixer.Reset),
                    _ => (false, "fix restart|end|start|reset"),
                };
                return new { ok = fixOk, msg = fixMsg };

            case "fixes":
                return new { ok = true, history = _host.Settings.FixHistory, lastAuto = _host.Settings.LastAutoRestart };

            case "scan":
                if (win is null) return new { ok = false, err = "no window" };
                // Awaits the whole scan so the returned text and problems are current.
                await win.Vm.Scan();
                return new { ok = true, scan = win.Vm.ScanText, problems = win.Vm.Problems };

            case "removelink":
                // Matches the path case-insensitively against rest, so paths containing spaces
                // work.
                var p = win?.Vm.Problems.FirstOrDefault(p => p.Path.Equals(rest, StringComparison.OrdinalIgnoreCase));
                if (p is null) return new { ok = false, err = "not in the list" };
                await win!.RemoveLink(p);
                return new { ok = true, events = _host.Events.ToList() };

            case "settings":
            {
                var s = _host.Settings;
                // Setting names are case-insensitive; for the switches only the exact value "on"
                // enables, any other value disables, and unknown names change nothing.
                switch (parts.Length > 1 ? parts[1].ToLowerInvariant() : "")
                {
                    case "autorestart": s.AutoRestart = a2 == "on"; break;
                    case "stuckminutes": s.StuckMinutes = int.Parse(a2); break;
                    case "startaftercrash": s.StartAfterCrash = a2 == "on"; break;
                    case "lastautorestart":
                        // a2 holds the rest of the line, spaces included; "none" clears the value,
                        // otherwise DateTime.Parse reads it in the current culture.
                        s.LastAutoRestart = a2 == "none" ? null : DateTime.Parse(a2);
                        break;
                }
                // Any name after "settings", even an unknown one, triggers Clamp and Save, while a
                // bare "settings" only reads.
                if (parts.Length > 1) { s.Clamp(); s.Save(); }
                // Returns the values as they stand after Clamp, so a clamped input shows its final
                // value.
                return new
                {
                    ok = true,
                    s.AutoRestart, s.StuckMinutes, s.RestartGapMinutes, s.StartAfterCrash,
                    s.LastAutoRestart, s.ShowBalloons, s.InstallUpdatesBySelf,
                    path = MonitorInfo.SettingsPath,
                };
            }

            case "setup":
                // fix is null for checks that offer no fix action.
                return new
                {
                    ok = true,
                    items = Views.SetupCheck.Lines(_host).Select(l => new
                    {
                        id = l.Id, status = l.StatusLabel, title = l.Title,
                        detail = l.Detail, fix = l.Fix?.Label,
                    }),
                };

            case "snapshot":
                // Passes the raw words, case kept; TakeSnapshot does its own validation.
                return await TakeSnapshot(parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "");

            case "updates":
                return Updates();

            case "checkupdates":
                // Awaits the whole check so Updates() reports the state it produced.
                await _host.CheckForUpdates("control pipe");
                return Updates();

            case "restartforupdate":
                if (!_host.UpdateReady) return new { ok = false, err = "no update is ready" };
                // The 400 ms delay lets this reply be written before the restart; the
                // null-conditional skips the call if the application object is already gone.
                _ = Task.Delay(400).ContinueWith(_ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(_host.RestartForUpdate));
                return new { ok = true, version = _host.Updater.NewVersion };

            case "whatsnew":
                return new
                {
                    ok = true,
                    entries = _host.WhatsNewAll.Select(e => e.Version),
                    seen = _host.Settings.LastSeenVersion,
                };

            case "feedbackmenu":
                return new
                {
                    ok = true,
                    menu = win?.FeedbackMenu.Header?.ToString(),
                    mine = win?.FeedbackMineItem.Header?.ToString(),
                    count = _host.Feedback.MenuCount,
                };

            // Passes the command name and rest unchanged to Feedback.Remote; "jobfacts" is
            // accepted here although Help does not list it.
            case "feedback" or "feedbackstatus" or "feedbacksend" or "feedbackcheck"
                or "feedbackanswer" or "installcount" or "jobfacts":
                return new { ok = true, result = await _host.Feedback.Remote(cmd, rest) };

            // The guard only matches in test mode; otherwise "quiet" falls through to the refusal
            // below.
            case "quiet" when AppHost.TestMode:
                // Only "busy" or "clear" set an override; any other argument resets it to null.
                QuietCheck.TestOverride = a1 is "busy" or "clear" ? a1 : null;
                // The install attempt is deferred so the reply goes out first.
                _ = Task.Delay(400).ContinueWith(_ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _host.TryInstallUpdate("quiet " + a1)));
                return new { ok = true };

            case "quiet":
                return new { ok = false, err = "test copies only" };

            case "quit":
                // The 200 ms delay lets the reply reach the client before Exit runs on the
                // dispatcher.
                _ = Task.Delay(200).ContinueWith(_ => System.Windows.Application.Current?.Dispatcher.BeginInvoke(_host.Exit));
                return new { ok = true };

            default:
                return new { ok = false, err = "unknown command; try help" };
        }
    }

    async Task<object> TakeSnapshot(string what, string file)
    {
        // Requires a fully qualified path such as C:\shots\main.png; relative paths are rejected.
        if (file.Length == 0 || !Path.IsPathFullyQualified(file))
            return new { ok = false, err = "snapshot WHAT FULL\\PATH.png" };
        // Outside test mode only the main window may be captured.
        if (!AppHost.TestMode && what != "main") return new { ok = false, err = "test copies only" };
        if (_host.Window is null) return new { ok = false, err = "no window" };

        // An unknown name throws ArgumentException, which Serve reports as ok=false.
        var win = what switch
        {
            "main" => _host.Window,
            "settings" => new Views.SettingsWindow(_host),
            "about" => new Views.AboutWindow(),
            "setup" => new Views.SetupCheckWindow(_host),
            "whatsnew" => new BrameMex.AppKit.Wpf.WhatsNewWindow(MonitorInfo.Version, _host.WhatsNewAll),
            "feedback" or "privacy" => _host.Feedback.CreateForSnapshot(what),
            _ => throw new ArgumentException("main, settings, about, setup, feedback, privacy or whatsnew"),
        };
        // Temporary windows are prepared, shown and given 500 ms to render; the main window,
        // already on screen, only waits 100 ms.
        if (win != _host.Window) { BrameMex.AppKit.Wpf.TestWindows.Prepare(win); win.Show(); await Task.Delay(500); }
        else await Task.Delay(100);

        System.Windows.Size size;
        // Only the temporary window is closed, also when saving fails. The main window stays as it was.
        try { size = Infrastructure.Snapshot.Save(win, file); }
        finally { if (win != _host.Window) win.Close(); }
        return new { ok = true, file, width = size.Width, height = size.Height };
    }

    /// <summary>
    /// Shared by "updates" and "checkupdates", so both report the same shape; quiet carries
    /// QuietCheck's current reason.
    /// </summary>
    object Updates() => new
    {
        ok = true,
        state = _host.Updater.State.ToString(),
        installed = _host.Updater.IsInstalled,
        installedVersion = _host.Updater.InstalledVersion,
        newVersion = _host.Updater.NewVersion,
        feed = _host.Updater.Feed,
        error = _host.Updater.Error,
        quiet = QuietCheck.Reason(),
    };

    /// <summary>
    /// Reads per-account data from Monitor.Latest rather than from the window, so it works while no
    /// window exists.
    /// </summary>
    object Status() => new
    {
        ok = true,
        version = MonitorInfo.Full,
        testMode = AppHost.TestMode,
        level = _host.Worst.State.ToString(),
        fixing = _host.Monitor.Fixing,
        windowVisible = _host.Window?.IsVisible ?? false,
        accounts = _host.Monitor.Latest.Select(s => new
        {
            id = s.Account.Id,
            state = s.Health.State.ToString(),
            headline = s.Health.Headline,
            detail = s.Health.Detail,
            running = s.Running,
            pid = s.Pid,
            up = s.UpSpeed,
            down = s.DownSpeed,
            uploadedFromLog = s.UploadedToday,
            downloadedFromLog = s.DownloadedToday,
            transfers = s.Transfers.Count,
            problems = s.Problems.Count,
            lastProgress = s.LastProgress,
            lastLogEntry = s.LastLogEntry,
            namesReadable = s.NamesReadable,
        }),
    };

    /// <summary>
    /// Only signals cancellation: the accept loop exits, and each open session stops at its next
    /// pending read.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
