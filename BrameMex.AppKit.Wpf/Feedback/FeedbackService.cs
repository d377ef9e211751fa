using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Setup;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>One program's feedback, ready to put behind its Help menu.</summary>
/// <remarks>
/// The stores and the delivery are plain classes. What must stay on the screen's thread is
/// this: the button's state, and the ticket window, which is one window however many times
/// its menu item is chosen.
/// </remarks>
public sealed class FeedbackService
{
    private FeedbackWindow? _open;
    private MenuItem? _countItem;
    private readonly List<(MenuItem, string)> _menus = new();

    public FeedbackService(FeedbackOptions options)
    {
        Options = options;
        Client = new FeedbackClient(options.Program, log: Log);
        Outbox = new FeedbackOutbox();
        SentLog = new FeedbackSentLog();
        Tickets = new FeedbackTickets(Client);
        // Test copies and the test environment get the install count switched off (a test data
        // folder keeps it on); the handler below checks in again whenever the answer changes.
        InstallCount.Enable(TestWindows.TestCopy || options.Environment == "test");
        InstallCount.Changed += () => _ = InstallCheckIn.Run(Client, Log);
    }

    public FeedbackOptions Options { get; }
    public FeedbackClient Client { get; }
    public FeedbackOutbox Outbox { get; }
    public FeedbackSentLog SentLog { get; }
    public FeedbackTickets Tickets { get; }

    /// <summary>Some of this PC's reports changed since the last look — the way the count
    /// in the menu is kept current.</summary>
    public event EventHandler<TicketCheck>? TicketsChanged;

    /// <summary>Ask the server about this PC's reports; say what changed, in the visible log.</summary>
    public async Task<TicketCheck> CheckTickets(bool full = false, CancellationToken ct = default)
    {
        var check = await Tickets.Check(full, ct);
        if (check.NewlyChanged.Count > 0)
        {
            // Only changed tickets that carry a question are counted, e.g. 3 changed of which 1
            // asks gives "3 … changed, 1 with a question".
            var asking = check.Items.Count(t => t.Question != null && check.NewlyChanged.Contains(t.Ticket));
            Log($"feedback: {check.NewlyChanged.Count} of this PC's reports changed" + (asking > 0 ? $", {asking} with a question" : ""));
            TicketsChanged?.Invoke(this, check);
        }
        return check;
    }

    // ------------------------------------------------------------------ a shell's menu

    /// <summary>
    /// Keep the titles of this program's Feedback menu and its "My feedback" item true:
    /// the count of reports that want attention is written into them, and the install-count
    /// item is added at the foot of the Feedback menu. Call once; nothing is asked of the server here.
    /// </summary>
    public void AttachMenu(MenuItem feedbackMenu, MenuItem? myFeedback = null)
    {
        // The caption is taken once, before any count is written in, so later refreshes always
        // start from the bare title. A missing header falls back to the access-key default.
        _menus.Add((feedbackMenu, feedbackMenu.Header?.ToString() ?? "_Feedback"));
        if (myFeedback != null)
            _menus.Add((myFeedback, myFeedback.Header?.ToString() ?? "_My feedback"));
        // TicketsChanged is raised from CheckTickets, which may run on a pool thread at start, so
        // the titles are rebuilt on the dispatcher. Each call to AttachMenu adds one more handler.
        TicketsChanged += (_, _) =>
            Application.Current?.Dispatcher.BeginInvoke(RefreshMenus);
        RefreshMenus();
        AddCountItem(feedbackMenu);
    }

    /// <summary>
    /// Install count at the foot of the Feedback menu: ticked when the answer is yes; a click
    /// turns the answer over.
    /// </summary>
    private void AddCountItem(MenuItem feedbackMenu)
    {
        // A second call to AttachMenu adds no second install-count item; the first menu keeps it.
        if (_countItem != null) return;
        _countItem = new MenuItem
        {
            Header = "Count this install",
            IsCheckable = true,
            IsChecked = InstallCount.Answer == true,
            ToolTip = "Lets www.bramemex.example count this computer once a day: a random number, the program and its version, and the operating system. Nothing about you or your files",
        };
        _countItem.Click += (_, _) =>
        {
            InstallCount.SetAnswer(InstallCount.Answer != true);
            // The tick follows the event, from whatever path changed the answer.
        };
        // The tick is set from the event, not from the click, so an answer changed over the
        // control pipe or the asking window shows too. The handler runs on the dispatcher because
        // Changed may fire on another thread.
        InstallCount.Changed += () =>
            Application.Current?.Dispatcher.BeginInvoke(
                new Func<bool>(() => (bool)(_countItem.IsChecked = InstallCount.Answer == true)));
        feedbackMenu.Items.Add(new Separator());
        feedbackMenu.Items.Add(_countItem);
    }

    /// <summary>
    /// At start: the asking window shows on its own after four seconds, and only when the
    /// asking is allowed, has not been done in this run and no such window is open.
    /// </summary>
    private async Task AskCountLater()
    {
        await Task.Delay(TimeSpan.FromSeconds(4));
        if (Application.Current is not { } app) return;
        await app.Dispatcher.InvokeAsync(() =>
        {
            // Checked on the dispatcher: asking may have been switched off, done, or a window
            // opened through the pipe in the four seconds.
            if (!InstallCount.ShouldAsk || InstallCount.AskedThisRun || app.Windows.OfType<InstallCountWindow>().Any()) return;
            InstallCount.NoteAsked();
            Show(new InstallCountWindow());
        });
    }

    /// <summary>Titles are never rebuilt from the old title: the count goes and comes.</summary>
    public void RefreshMenus()
    {
        int attention;
        // A failure to read the ticket list leaves the titles as they were rather than writing a
        // wrong count.
        try { attention = Tickets.Attention; }
        catch (Exception ex) { Log($"feedback: could not read the ticket list for the menu: {ex.Message}"); return; }
        foreach (var (item, caption) in _menus)
            item.Header = FeedbackTickets.WithCount(caption, attention);
    }

    /// <summary>The number in the title: answers waiting plus reports not yet read.</summary>
    public int MenuCount => _menus.Count == 0 ? 0 : Tickets.Attention;

    /// <summary>
    /// Reports known on this PC: the cached ticket list plus what the sent log holds for
    /// this server, each ticket once.
    /// </summary>
    public IReadOnlyList<(string Ticket, string Title)> EarlierReports()
    {
        // Cached tickets come first and win; a sent-log entry is added only for a ticket number
        // not already present, so each ticket shows once, with the cached title.
        var local = Tickets.Cached.Select(t => (t.Ticket, t.Title)).ToList();
        foreach (var s in SentLog.For(Client.ServerKey))
            if (!local.Any(k => k.Ticket == s.Ticket)) local.Add((s.Ticket, s.Title));
        return local;
    }

    /// <summary>The note on contact details: the program's own words, or ours.</summary>
    public string ContactNote =>
        Options.ContactNote ??
        "An email from BrameMex gives only the report's number, its status and, once fixed, the version with the fix. It never repeats what you wrote.";

    // ------------------------------------------------------------------ state for the button

    public string? LastResult { get; private set; }
    public string? LastTicket { get; private set; }
    public DateTimeOffset? LastAt { get; private set; }
    public bool Sending { get; private set; }
    public event EventHandler? Changed;

    /// <summary>The gate that decides which kinds of report this copy may send.</summary>
    public IFeedbackGate? Gate { get; set; }

    /// <summary>Can this program take such a report now? Always, without a gate.</summary>
    public bool Allows(string what) => Gate?.Allows(what) ?? true;

    internal void Log(string line) => Options.Log?.Invoke(line);

    // ------------------------------------------------------------------ the window

    /// <summary>
    /// Open the compose window for the given kind, or bring the open one forward with that kind.
    /// Returns null when that kind is not allowed by the current gate; the gate shows its lock screen.
    /// </summary>
    public FeedbackWindow? Open(string? kind = null)
    {
        var k = FeedbackKinds.Parse(kind) ?? "bug";
        var gate = Gate;
        if (gate != null && !gate.Allows(k))
        {
            gate.ShowLocked(k);
            return null;
        }
        // Reuse only a window that is loaded and not done; a window that has finished or never
        // loaded gets a fresh one, so the kind is never pushed into a stale window.
        if (_open is { IsLoaded: true, IsDone: false })
        {
            _open.Kind = k;                  // a new menu item brings the window it already has
            _open.Activate();
            return _open;
        }

        var w = new FeedbackWindow(this, k);
        _open = w;
        // The handler clears the field only if it still points at this window, so a late Closed
        // from an older window cannot drop the newer one.
        w.Closed += (_, _) => { if (ReferenceEquals(_open, w)) _open = null; };
        Show(w);
        return w;
    }

    /// <summary>This PC's reports. One open window, refreshed when brought forward.</summary>
    public MyFeedbackWindow OpenMine()
    {
        var gate = Gate;
        // The null is hidden behind null! to keep the return type non-nullable; a caller must
        // still expect null when the gate denies "mine".
        if (gate != null && !gate.Allows("mine")) { gate.ShowLocked("mine"); return null!; }
        var open = Application.Current?.Windows.OfType<MyFeedbackWindow>().FirstOrDefault();
        if (open != null) { open.Activate(); open.Refresh(); return open; }
        var w = new MyFeedbackWindow(this);
        Show(w);
        return w;
    }

    /// <summary>"What is sent" is open to every copy: it shows what a copy would send.</summary>
    public FeedbackPrivacyWindow OpenPrivacy()
    {
        var open = Application.Current?.Windows.OfType<FeedbackPrivacyWindow>().FirstOrDefault();
        if (open != null) { open.Activate(); return open; }
        var w = new FeedbackPrivacyWindow(this);
        Show(w);
        return w;
    }

    /// <summary>
    /// The window a snapshot shows, filled with samples — or one that would send.
    /// "preview" is the compose window as a copy that is allowed to; "mine" and "privacy"
    /// are the two other windows.
    /// </summary>
    public Window CreateForSnapshot(string what)
    {
        Window w = what switch
        {
            "feedback" or "preview" => FeedbackWindow.Sample(this, preview: what == "preview"),
            "mine" => new MyFeedbackWindow(this),
            "privacy" => new FeedbackPrivacyWindow(this),
            _ => throw new ArgumentException("feedback, preview, mine or privacy"),
        };
        Options.PrepareWindow?.Invoke(w);
        return w;
    }

    /// <summary>
    /// Show a window owned by the program's window, or centred on the screen when there is none.
    /// </summary>
    private void Show(Window w)
    {
        var main = Options.Owner?.Invoke() ?? Application.Current?.MainWindow;
        // The window is never made its own owner, and an invisible main window is not used as
        // owner, since the window would then open hidden or behind it.
        if (main != null && main.IsVisible && !ReferenceEquals(main, w)) w.Owner = main;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // An owner that is off every screen: the window opens beside it and does not take the focus.
        var stranded = main != null && main.IsVisible
                       && !BrameMex.AppKit.Wpf.Licensing.LicenseTheme.OnAScreen(main);
        if (stranded)
        {
            w.ShowActivated = false;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = main!.Left + 40;
            w.Top = main.Top + 40;
        }
        // The program's own preparation, before Show.
        Options.PrepareWindow?.Invoke(w);
        w.Show();
        if (!stranded) w.Activate();
    }

    // ------------------------------------------------------------------ building and sending

    public FeedbackReport NewReport(string kind, string title, string body)
    {
        var r = FeedbackReport.For(Options.Program, kind, title, body);
        r.AppType = Options.AppType ?? Options.Program.Id;
        r.Environment = Options.Environment ?? (FeedbackPaths.IsTestServer ? "test" : "production");
        return r;
    }

    /// <summary>The program's log, when it has one that exists; otherwise null.</summary>
    public string? LogFile()
    {
        try
        {
            var path = Options.LogFile?.Invoke();
            return path is { Length: > 0 } && File.Exists(path) ? path : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>What the program shows now. Asked only when someone is sending.</summary>
    public IReadOnlyList<FeedbackPicture> TakePictures()
    {
        try { return Options.Pictures?.Invoke() ?? FeedbackPictures.OpenWindows(); }
        catch (Exception ex) { Log("feedback: the program's pictures failed: " + ex.Message); return Array.Empty<FeedbackPicture>(); }
    }

    /// <summary>Send now; when the server cannot be reached, the report waits in the local queue.</summary>
    public async Task<DeliveryResult> Deliver(FeedbackReport report, CancellationToken ct = default)
    {
        var r = await FeedbackDelivery.SendOrSave(Client, report, Outbox, SentLog, ct);
        if (r.IsSent) Note("sent as " + r.Sent!.Ticket, r.Sent.Ticket);
        else if (r.IsSaved) Note("saved to send later: " + r.Error!.Message);
        else Note("not sent: " + r.Error!.Message);
        return r;
    }

    public string SaveForLater(FeedbackReport report)
    {
        var file = Outbox.Save(report, Client.ServerKey);
        Note("saved to send later");
        return file;
    }

    private readonly SemaphoreSlim _round = new(1, 1);

    /// <summary>
    /// Send what is waiting. One round at a time; <see cref="Sending"/> is set while it runs.
    /// Held items are sent only with <c>includeHeld</c>.
    /// </summary>
    public async Task<OutboxRound> SendOutbox(bool includeHeld = false, CancellationToken ct = default)
    {
        // Only one round runs; a second caller waits here, and a cancelled wait throws before
        // Sending is touched, so the finally never releases a slot it did not take.
        await _round.WaitAsync(ct);
        Sending = true;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            var round = await Outbox.SendAll(Client, SentLog, includeHeld, ct);
            // A round that sent nothing, held nothing and did not stop leaves the log and the last
            // result unchanged.
            if (round.Sent.Count > 0 || round.StoppedBecause != null || round.Held > 0)
            {
                var text = $"outbox: {round.Sent.Count} sent" +
                           (round.Left > 0 ? $", {round.Left} waiting" : "") +
                           (round.Held > 0 ? $", {round.Held} held" : "") +
                           (round.StoppedBecause != null ? " (" + round.StoppedBecause + ")" : "");
                Log("feedback: " + text);
                // Sent items are tuples; the ticket is the third element of the last one. With
                // none sent, the default tuple gives null and Note keeps the earlier ticket.
                Note(text, round.Sent.LastOrDefault().Result?.Ticket);
            }
            return round;
        }
        finally
        {
            // Sending is cleared and the semaphore released before Changed fires, so a handler
            // that reads Sending or starts a new round sees it free.
            Sending = false;
            _round.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// On start without asking anyone: job facts go out after 30 seconds; in the background the
    /// waiting reports are sent, this PC's reports are checked and the install checks in.
    /// An error is logged.
    /// </summary>
    public void SendOutboxAtStart()
    {
        Options.JobFacts?.SendSoon(TimeSpan.FromSeconds(30));
        _ = Task.Run(async () =>
        {
            // Each step has its own catch so an outbox failure does not skip the ticket check, and
            // neither skips the install check-in.
            try { if (Outbox.Count(Client.ServerKey) > 0) await SendOutbox(); }
            catch (Exception ex) { Log("feedback: the outbox at start: " + ex.Message); }
            try { await CheckTickets(); }
            catch (Exception ex) { Log("feedback: the status of this PC's reports at start: " + ex.Message); }
            await InstallCheckIn.Run(Client, Log);
        });
        // The asking window is scheduled only when asking is allowed at start; AskCountLater
        // checks again after the delay, since the answer may have come in meanwhile.
        if (InstallCount.ShouldAsk) _ = AskCountLater();
    }

    // ------------------------------------------------------------------ the window's numbers

    public FeedbackStatusInfo Status()
    {
        var all = Outbox.List();
        // Queued reports are split by server; those for other servers are counted but are not this
        // client's to send.
        var ours = all.Count(i => FeedbackPaths.SameServer(i.Server, Client.ServerKey));
        return new FeedbackStatusInfo(
            Client.Server.AbsoluteUri, FeedbackPaths.IsTestServer, Client.IsRegistered,
            ours, all.Count - ours, Sending, LastResult, LastTicket, LastAt);
    }

    private void Note(string result, string? ticket = null)
    {
        LastResult = result;
        // A result with no ticket keeps the last ticket shown, so a later "saved" note does not
        // erase the number of the last sent report.
        LastTicket = ticket ?? LastTicket;
        LastAt = DateTimeOffset.Now;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ------------------------------------------------------------------ control commands

    /// <summary>
    /// The feedback commands of the program's control pipe:
    /// feedback [bug|mine|privacy] · jobfacts|jobfacts on|off|send · installcount [ask|yes|no|checkin] · feedbackstatus ·
    /// feedbackcheck [full] · feedbackanswer &lt;ticket&gt; &lt;text&gt; · feedbacksend &lt;kind&gt; &lt;title&gt; (test server only, against a gated kind enforces the gate).
    /// </summary>
    public async Task<object?> Remote(string command, string arg)
    {
        switch (command.ToLowerInvariant())
        {
            case "feedbackstatus":
                var s = Status();
                return new
                {
                    s.Server, s.TestServer, s.Registered, s.Outbox, s.OutboxOtherServers,
                    s.Sending, s.LastResult, s.LastTicket, lastAt = s.LastAt?.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                };

            case "feedbacksend":
                if (!FeedbackPaths.IsTestServer) throw new InvalidOperationException("feedbacksend works only against a test server named by BRAMEMEX_FEEDBACK_URL");
                // The text splits once at the first space: "bug Crash on save" gives kind "bug"
                // and title "Crash on save". A title left empty gets the fixed sample title.
                var f = arg.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
                var fk = FeedbackKinds.Parse(f[0]) ?? throw new ArgumentException("feedbacksend needs KIND TITLE");
                // The gate is applied here as in the menu, so the pipe cannot send a kind the copy
                // may not send.
                if (!Allows(fk)) throw new InvalidOperationException(FeedbackKinds.Label(fk) + " needs a registered copy (Report a problem is open to every copy)");
                var title = f.Length > 1 && f[1].Length > 0 ? f[1] : "Sent by the test routine";
                var rep = NewReport(fk, title, "Sent by the test routine through the control pipe.");
                rep.License = Client.LicenseToOffer()?.File;
                var result = await Deliver(rep);
                return new { sent = result.IsSent, result.Sent?.Ticket, result.Sent?.StatusUrl, saved = result.IsSaved, error = result.Error?.Code, message = result.Error?.Message };

            case "jobfacts":
                var jf = Options.JobFacts ?? throw new InvalidOperationException("this program does not offer job facts");
                var jarg = arg.Trim().ToLowerInvariant();
                // Any other argument, including none, only reports the current state.
                if (jarg is "on" or "off") jf.Sharing = jarg == "on";      // writes one line, no prompt — for a test routine
                if (jarg == "send")                                        // the message goes out now
                {
                    var sent = await jf.SendNow();
                    return new { jobFacts = jf.Sharing, jobFactsWaiting = jf.Waiting, status = jf.StatusText, sent, outbox = jf.OutboxFile };
                }
                return new { jobFacts = jf.Sharing, jobFactsWaiting = jf.Waiting, status = jf.StatusText, sent = 0, outbox = jf.OutboxFile };

            case "installcount":
                var choice = arg.Trim().ToLowerInvariant();
                switch (choice)
                {
                    case "yes" or "no":
                        InstallCount.SetAnswer(arg.Trim().ToLowerInvariant() == "yes");
                        break;
                    case "ask":
                        // Shows the asking window.
                        Show(new InstallCountWindow());
                        break;
                    case "checkin":
                        await InstallCheckIn.Run(Client, Log);
                        break;
                }
                return new
                {
                    jobFactsNumber = InstallCount.Look(),
                    installCheckIn = InstallCheckIn.LastResult,
                    menuTicked = _countItem?.IsChecked,     // what is ticked in the menu (null without a Feedback menu)
                    asking = Application.Current?.Windows.OfType<InstallCountWindow>().Any() == true,
                };

            case "feedback":
                var a = arg.Trim().ToLowerInvariant();
                // An empty argument means the bug form; "mine" and "privacy" pass through,
                // anything else must parse as a kind or the command fails.
                var which = a switch { "mine" or "privacy" => a, "" => "bug", _ => FeedbackKinds.Parse(a) ?? throw new ArgumentException("feedback needs bug, feature, question, praise, other, mine or privacy") };
                // One gate for one kind, and a lock screen when denied — what pressing the
                // item does gives the same answer, so a test over this pipe sees it.
                if (Gate is { } guard && !guard.Allows(which))
                    return new { window = guard.ShowLocked(which).Title, locked = true };
                var window = which switch
                {
                    "mine" => (Window)OpenMine(),
                    "privacy" => OpenPrivacy(),
                    _ => Open(which)!,
                };
                return new { window = window.Title };

            case "feedbackcheck":
                var c = await CheckTickets(arg.Trim().Equals("full", StringComparison.OrdinalIgnoreCase));
                return new
                {
                    c.AskedService, c.UsedSince,
                    changed = c.NewlyChanged,
                    tickets = c.Items.Select(t => new { t.Ticket, t.Status, label = t.StatusLabel, question = t.Question?.Text }),
                };

            case "feedbackanswer":
                if (!FeedbackPaths.IsTestServer) throw new InvalidOperationException("feedbackanswer works only against a test server named by BRAMEMEX_FEEDBACK_URL");
                var ab = arg.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
                // Both a ticket and non-empty text are required; "T123 yes please" answers ticket
                // T123 with "yes please".
                if (ab.Length < 2 || ab[1].Length == 0) throw new ArgumentException("feedbackanswer needs TICKET TEXT");
                try
                {
                    var r = await Tickets.Answer(ab[0], ab[1]);
                    return new { answered = true, status = r.Status, label = r.StatusLabel };
                }
                catch (FeedbackException fe)
                {
                    // A server refusal comes back as data rather than an exception, so the pipe
                    // caller sees the code and message.
                    return new { answered = false, error = fe.Code, message = fe.Message };
                }

            default:
                throw new ArgumentException("not a feedback command: " + command);
        }
    }
}
