using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BrameMex.AppKit;
using BrameMex.OneDriveWatchdog.Engine;
using BrameMex.OneDriveWatchdog.Infrastructure;

namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// Holds what the window shows for one OneDrive account at a time. It rebuilds the verdict, facts,
/// transfers, feed and problems from the host monitor's latest snapshots each time Update runs, and
/// it loads the database tabs when asked.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly AppHost _host;

    /// <summary>
    /// Only the fix history and the update banner are filled here. Accounts, the selection and the
    /// verdict stay at their starting values until the first Update call.
    /// </summary>
    public MainViewModel(AppHost host)
    {
        _host = host;
        RefreshFixes();
        RefreshUpdate();
    }

    private AccountVm? _selected;
    public AccountVm? Selected
    {
        get => _selected;
        set
        {
            // Set returning false means the value did not change, so picking the same account
            // again neither stores the setting nor calls Update.
            if (!Set(ref _selected, value)) return;
            if (value is not null)
            {
                // Stores the account id so that a later automatic choice in Update picks this
                // account first. Clearing the selection to null keeps the stored id.
                _host.Settings.SelectedAccount = value.Account.Id;
            }
            Update();
            // Raised after Update, so handlers see the panels already filled for the new account.
            SelectedChanged?.Invoke();
        }
    }
    public event Action? SelectedChanged;

    public ObservableCollection<AccountVm> Accounts { get; } = new();

    /// <summary>
    /// Gives null when nothing is selected or when the selected account is missing from the latest
    /// snapshots.
    /// </summary>
    public AccountSnapshot? Now =>
        _host.Monitor.Latest.FirstOrDefault(s => s.Account.Id == _selected?.Account.Id);

    private Brush _verdictBrush = Palette.Ink2;
    public Brush VerdictBrush { get => _verdictBrush; private set => Set(ref _verdictBrush, value); }
    private string _headline = "Looking";
    public string VerdictHeadline { get => _headline; private set => Set(ref _headline, value); }
    private string _detail = "";
    public string VerdictDetail { get => _detail; private set => Set(ref _detail, value); }
    private string _note = "";
    /// <summary>
    /// HasNote is raised only when the note really changes, because it is computed from the note's
    /// length.
    /// </summary>
    public string VerdictNote { get => _note; private set { if (Set(ref _note, value)) Raise(nameof(HasNote)); } }
    public bool HasNote => _note.Length > 0;
    private string _up = "0", _down = "0";
    public string UpText { get => _up; private set => Set(ref _up, value); }
    public string DownText { get => _down; private set => Set(ref _down, value); }
    private string _status = "";
    public string StatusText { get => _status; private set => Set(ref _status, value); }
    private string _transfersTitle = "", _transfersEmpty = "";
    public string TransfersTitle { get => _transfersTitle; private set => Set(ref _transfersTitle, value); }
    public string TransfersEmpty { get => _transfersEmpty; private set => Set(ref _transfersEmpty, value); }
    private string _attention = "Attention";
    public string AttentionHeader { get => _attention; private set => Set(ref _attention, value); }
    private string _problemsEmpty = "";
    public string ProblemsEmpty { get => _problemsEmpty; private set => Set(ref _problemsEmpty, value); }
    private bool _showStart, _showRestart, _showAttention;
    public bool ShowStartButton { get => _showStart; private set => Set(ref _showStart, value); }
    public bool ShowRestartButton { get => _showRestart; private set => Set(ref _showRestart, value); }
    public bool ShowAttentionButton { get => _showAttention; private set => Set(ref _showAttention, value); }

    private bool _canFix = true;
    public bool CanFix { get => _canFix; private set => Set(ref _canFix, value); }
    private List<FactVm> _facts = new();
    public List<FactVm> Facts { get => _facts; private set => Set(ref _facts, value); }
    public ObservableCollection<TransferVm> Transfers { get; } = new();
    private List<ProblemVm> _problems = new();
    public List<ProblemVm> Problems { get => _problems; private set => Set(ref _problems, value); }
    public ObservableCollection<FeedVm> Feed { get; } = new();

    public string VersionText => $"OneDrive Watchdog by BrameMex {MonitorInfo.Full}";

    public event Action<AccountSnapshot>? Ticked;

    /// <summary>
    /// Syncs the account list with the latest snapshots, makes sure an account is selected, then
    /// refreshes every panel for that account. Ticked fires last, and only when the selected
    /// account has a snapshot.
    /// </summary>
    public void Update()
    {
        var snaps = _host.Monitor.Latest;

        foreach (var s in snaps)
        {
            // Existing AccountVm objects are matched by id and reused, so the list keeps the same
            // items and the selected item stays the same object across ticks.
            var vm = Accounts.FirstOrDefault(a => a.Account.Id == s.Account.Id);
            if (vm is null) Accounts.Add(vm = new AccountVm(s.Account));
            vm.Show(s);
        }
        // Walking backwards keeps RemoveAt from shifting rows not yet checked. An empty snapshot
        // list removes nothing, so the accounts stay listed while a tick reports none.
        for (var i = Accounts.Count - 1; i >= 0; i--)
            if (snaps.Count > 0 && snaps.All(s => s.Account.Id != Accounts[i].Account.Id)) Accounts.RemoveAt(i);

        // The order of choice is the stored id, then the first business account, then the first
        // account. The field is set directly, which skips the setter, so the stored id is not
        // rewritten and Update is not entered again.
        if (_selected is null && Accounts.Count > 0)
        {
            _selected = Accounts.FirstOrDefault(a => a.Account.Id == _host.Settings.SelectedAccount)
                     ?? Accounts.FirstOrDefault(a => a.Account.IsBusiness)
                     ?? Accounts[0];
            Raise(nameof(Selected));
            SelectedChanged?.Invoke();
        }

        // Tells the view that fix commands are not available while the monitor is applying one.
        CanFix = !_host.Monitor.Fixing;

        // Now is looked up by the selected id on every call. A selected account with no snapshot
        // this tick gives null. Now is computed, so its change is raised here for the headline bound to it.
        Raise(nameof(Now));
        var n = Now;
        // The early return leaves the buttons, facts, transfers, feed and problems as they were
        // last shown.
        if (n is null)
        {
            VerdictHeadline = snaps.Count == 0 ? "Looking for OneDrive" : "Choose an account";
            VerdictDetail = snaps.Count == 0 ? "Reading OneDrive's log of the last hour. With no OneDrive account signed in on this PC, nothing shows here" : "";
            return;
        }

        ShowVerdict(n);
        ShowTransfers(n);
        ShowFeed(n);
        ShowProblems(n);
        Ticked?.Invoke(n);
    }

    private void ShowVerdict(AccountSnapshot n)
    {
        var h = n.Health;
        VerdictBrush = Palette.For(h.State);
        VerdictHeadline = h.Headline;
        VerdictDetail = h.Detail;
        // Only one of the Start and Restart buttons can show, because each depends on a different
        // health state.
        ShowStartButton = h.State == HealthState.NotRunning;
        ShowRestartButton = h.State == HealthState.Stuck;
        ShowAttentionButton = n.Problems.Any(p => p.CannotSync);

        // The monitor's fix message comes first. Only when there is none does a stuck state
        // explain whether an automatic restart will follow, and any other state clears the note.
        var fix = _host.Monitor.FixStatus;
        if (fix.Length > 0) VerdictNote = fix;
        else if (h.State == HealthState.Stuck)
        {
            var why = Watchdog.WhyNot(h, _host.Settings, n.At, QuietCheck.Reason());
            // A null reason from WhyNot is read as the restart going ahead by itself.
            VerdictNote = why is null ? "It is restarted by itself in a moment"
                                      : $"It is not restarted by itself now: {why}";
        }
        else VerdictNote = "";

        UpText = Words.Speed(n.UpSpeed);
        DownText = Words.Speed(n.DownSpeed);

        // Diagnostics that are not fresh for the snapshot's time are treated as absent, so old
        // byte counts and estimates are not shown.
        var d = n.Diagnostics is { } dd && dd.IsFresh(n.At) ? dd : null;
        var moving = n.Transfers.Count(t => t.State == TransferState.Moving);
        // Waiting files count as in line together with queued ones.
        var queued = n.Transfers.Count(t => t.State is TransferState.Queued or TransferState.Waiting);

        var f = new List<FactVm>
        {
            new("Moving now", $"{moving:N0}", "Files being sent or fetched at this moment"),
            new("In line", queued >= 250 ? "250 or more" : $"{queued:N0}", "Files waiting their turn, or for another try"),
        };
        if (d is not null)
        {
            f.Add(new("Left to move", d.BytesLeft > 0 ? Words.Bytes(d.BytesLeft) : "nothing",
                $"OneDrive's own count, written at {d.At:h:mm:ss tt}"));
            // An estimate is shown only while bytes are also left, so a leftover estimate with
            // nothing to move is hidden.
            if (d.EstSeconds > 0 && d.BytesLeft > 0)
                f.Add(new("OneDrive says", "about " + Words.Span(TimeSpan.FromSeconds(d.EstSeconds)),
                    "OneDrive's own estimate of the time left"));
        }
        if (n.LocalChangesLeft > 0)
        {
            // What OneDrive has downloaded from the server and must now apply on
            // Windows.
            f.Add(new("Changes to apply", $"{n.LocalChangesLeft:N0}",
                "Changes from the server OneDrive still has to make on this PC"));
        }
        f.Add(new("Last movement", Ago(n.At, n.LastProgress), "The last time a file, a part of a file or a change went through"));
        // A default timestamp means no log entry was read, which shows as "none" rather than as a
        // span since the year one.
        f.Add(new("OneDrive's log", n.LastLogEntry == default ? "none" : Ago(n.At, n.LastLogEntry),
            "OneDrive writes to its log at least every five minutes. A longer silence means it hangs"));
        if (n.ThrottledUntil is { } u)
            f.Add(new("Told to wait", $"until {u:h:mm:ss tt}", n.ThrottleReason));

        f.Add(new($"Since {n.CountsSince:h:mm tt}",
            n.CountsSince == default ? "nothing yet"
                : $"{n.UploadedToday:N0} up ({Words.Bytes(n.BytesUpToday)}), {n.DownloadedToday:N0} down ({Words.Bytes(n.BytesDownToday)})",
            "Counted from OneDrive's log"));

        f.Add(new("OneDrive", n.Running ? $"process {n.Pid}, {n.CpuPercent:0.#}% processor, {Words.Bytes(n.Memory)}" : "not running",
            n.Started is { } st ? $"Running since {st:MMM d h:mm tt}" : ""));
        if (n.Diagnostics?.ClientVersion is { Length: > 0 } v)
            f.Add(new("OneDrive version", v, "From OneDrive's own report"));

        // Database facts show only when the last "now" load was for this same account, so
        // switching accounts hides the previous account's numbers until Load runs again.
        if (_summary is { } s && _summaryAccount == n.Account.Id)
        {
            f.Add(new("Files known", $"{s.Files:N0} in {Words.Count(s.Folders, "folder", "folders")}", "From OneDrive's database"));
            f.Add(new("Last hour", $"{s.UploadsLastHour:N0} upload and {s.DownloadsLastHour:N0} download requests",
                "From OneDrive's database"));
            f.Add(new("Last 24 hours", $"{s.ErrorsLastDay:N0} refused, {s.ThrottlesLastDay:N0} slowed down",
                "Requests the server did not accept, and requests it told OneDrive to make later"));
            // Files OneDrive holds until you decide, which its own window lists.
            if (s.OnHold > 0) f.Add(new("On hold", Words.Count(s.OnHold, "file", "files"),
                "Files OneDrive holds until you decide; its own window lists them"));
        }
        if (!n.NamesReadable)
            f.Add(new("Names", "hidden", "The key for the names in OneDrive's log was not found"));

        // The bound list is replaced only when SequenceEqual finds a difference, so an unchanged
        // list is not handed to the view on every tick.
        if (!f.SequenceEqual(_facts)) Facts = f;

        StatusText = fix.Length > 0 ? fix : $"{n.Account.Folder}    checked {n.At:h:mm:ss tt}";
    }

    /// <summary>
    /// A default time gives "never", and less than three seconds gives "just now". For example, now
    /// 12:00:10 and t 12:00:01 gives Words.Span of nine seconds followed by " ago".
    /// </summary>
    private static string Ago(DateTime now, DateTime t)
        => t == default ? "never" : (now - t) < TimeSpan.FromSeconds(3) ? "just now" : Words.Span(now - t) + " ago";

    private void ShowTransfers(AccountSnapshot n)
    {
        // Finished transfers stay listed for eight seconds after their last activity, and at most
        // 200 rows are kept.
        var list = n.Transfers
            .Where(t => t.State != TransferState.Done || n.At - t.Last < TimeSpan.FromSeconds(8))
            .Take(200)
            .ToList();

        // A row is keyed by id plus direction, so an upload and a download of the same item are
        // separate rows.
        var keep = list.Select(t => t.Id + t.Direction).ToHashSet(StringComparer.Ordinal);
        // Stale rows are removed before any moves, so the positions used below count only rows
        // that stay.
        for (var i = Transfers.Count - 1; i >= 0; i--)
            if (!keep.Contains(Transfers[i].Key)) Transfers.RemoveAt(i);

        var byKey = Transfers.ToDictionary(t => t.Key, StringComparer.Ordinal);
        for (var i = 0; i < list.Count; i++)
        {
            var t = list[i];
            var k = t.Id + t.Direction;
            if (byKey.TryGetValue(k, out var vm))
            {
                vm.Show(t, n.At);
                var at = Transfers.IndexOf(vm);
                // Moves existing rows into the list's order. For example, with rows [A, B] and
                // list [B, A], B moves from 1 to 0, after which A is already at 1.
                if (at != i && i < Transfers.Count) Transfers.Move(at, i);
            }
            else
            {
                // Math.Min keeps the insert index inside the collection's range.
                Transfers.Insert(Math.Min(i, Transfers.Count), new TransferVm(t).Show(t, n.At));
            }
        }

        var unfinished = list.Count(t => t.State != TransferState.Done);
        // Once the 200-row cap is reached, the title says "the first 200" instead of the count of
        // unfinished rows.
        TransfersTitle = unfinished == 0 ? "Files on their way" : $"Files on their way ({(list.Count >= 200 ? "the first 200" : unfinished.ToString("N0"))})";
        TransfersEmpty = list.Count > 0 ? "" : n.Running ? "Nothing is waiting to move" : "OneDrive is not running";
    }

    /// <summary>
    /// How many of the account's running feed total have already been added to Feed.
    /// </summary>
    private long _feedSeen = -1;
    private string _feedAccount = "";

    private void ShowFeed(AccountSnapshot n)
    {
        // When the account changes, the list is emptied and the counter is set so that the whole
        // current window counts as new. For example, FeedCount 120 with 50 entries gives 70, so
        // all 50 are added.
        if (_feedAccount != n.Account.Id)
        {
            _feedAccount = n.Account.Id;
            Feed.Clear();
            _feedSeen = n.FeedCount - n.Feed.Count;
        }
        // The code takes the new entries from the start of n.Feed, so it reads that list as newest
        // first. If the running total falls below the counter, the count is negative and nothing
        // is added.
        var fresh = (int)Math.Min(n.FeedCount - _feedSeen, n.Feed.Count);
        // Inserting from the oldest new entry to the newest, each at the top, leaves the newest
        // entry first.
        for (var i = fresh - 1; i >= 0; i--)
        {
            var l = n.Feed[i];
            // The time up front, because without it the list says what happened
            // but not when.
            Feed.Insert(0, new FeedVm(l.Time.ToString("h:mm:ss tt"), l.Text, l.Path,
                Palette.For(l.Level)));
        }
        _feedSeen = n.FeedCount;
        while (Feed.Count > 300) Feed.RemoveAt(Feed.Count - 1);
    }

    /// <summary>
    /// Findings from the last folder scan. The scan fills them from a background task, so every
    /// read and write takes the lock.
    /// </summary>
    private readonly List<ScanFinding> _scan = new();

    private void ShowProblems(AccountSnapshot n)
    {
        var rows = n.Problems.Select(p => new ProblemVm(p.Path, Path.GetFileName(p.Path),
            Cap(p.Reason), p.Attempts.ToString("N0"),
            p.NextTry is { } t && t > n.At ? t.ToString("h:mm tt") : "",
            Path.GetDirectoryName(p.Path) ?? "",
            p.CannotSync && LinkInfo.Kind(p.Path) is not null)).ToList();

        // Scan findings are added only for paths not already listed as problems, compared without
        // case, so an item never shows twice.
        lock (_scan)
            rows.AddRange(_scan.Where(f => rows.All(r => !r.Path.Equals(f.Path, StringComparison.OrdinalIgnoreCase)))
                               .Select(f => new ProblemVm(f.Path, Path.GetFileName(f.Path), f.Why, "", "",
                                                          Path.GetDirectoryName(f.Path) ?? "", f.IsLink)));

        // Counts the problems that cannot sync plus every added scan finding. For example, 5
        // problems of which 2 cannot sync, and 3 added findings, give 2 + 3 = 5.
        var stuck = n.Problems.Count(p => p.CannotSync) + (rows.Count - n.Problems.Count);
        AttentionHeader = stuck > 0 ? $"Attention ({stuck})" : "Attention";
        ProblemsEmpty = rows.Count == 0 ? "No item is stuck, and none is in use" : "";
        if (!rows.SequenceEqual(_problems)) Problems = rows;
    }

    /// <summary>
    /// Raises the first character only. An empty reason is returned as it is, which avoids indexing
    /// into an empty string.
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private List<FixVm> _fixes = new();
    public List<FixVm> Fixes { get => _fixes; private set => Set(ref _fixes, value); }
    /// <summary>
    /// Computed from the list, so RefreshFixes raises it by name after replacing Fixes.
    /// </summary>
    public string FixesEmpty => _fixes.Count == 0 ? "None yet" : "";

    public bool AutoRestart
    {
        get => _host.Settings.AutoRestart;
        // Each change is saved to settings at once.
        set { _host.Settings.AutoRestart = value; _host.Settings.Save(); Raise(nameof(AutoRestart)); }
    }

    public string AutoRestartText => $"Restart OneDrive by itself when nothing has moved for {_host.Settings.StuckMinutes} minutes";

    /// <summary>
    /// Rebuilds the fix rows from the settings history while holding the lock on that history list.
    /// It also raises the auto-restart texts, since the settings behind them may have changed.
    /// </summary>
    public void RefreshFixes()
    {
        lock (_host.Settings.FixHistory)
            Fixes = _host.Settings.FixHistory.Select(f => new FixVm(
                f.At.ToString("MMM d  h:mm:ss tt"), f.What, f.ByItself ? "By itself" : "You", f.Why, f.Result)).ToList();
        Raise(nameof(FixesEmpty));
        Raise(nameof(AutoRestart));
        Raise(nameof(AutoRestartText));
    }

    // ---- the account's own files ----

    private CancellationTokenSource? _scanStop;

    private bool _scanning;
    public bool Scanning { get => _scanning; private set => Set(ref _scanning, value); }

    private string _scanText = "";
    public string ScanText { get => _scanText; private set => Set(ref _scanText, value); }

    /// <summary>
    /// Searches every account's synced folders in the background for items that can never sync. It
    /// puts the results where ShowProblems reads them and keeps the progress text current. A second
    /// call while a scan runs returns at once.
    /// </summary>
    public async Task Scan()
    {
        if (Scanning) return;
        Scanning = true;
        _scanStop = new();
        // The account list is copied on the calling thread before the work moves to the
        // background.
        var accounts = _host.Monitor.Latest.Select(s => s.Account).ToList();
        lock (_scan) _scan.Clear();
        ScanText = "Looking through the synced folders...";

        try
        {
            var stop = _scanStop.Token;
            var found = await Task.Run(() =>
            {
                var roots = accounts.SelectMany(a =>
                {
                    // If the database cannot give the mount points, only the account folder is
                    // searched, so one unreadable account does not stop the scan.
                    try { return SyncDb.Mounts(a).Select(m => m.Path).Append(a.Folder); }
                    catch { return new[] { a.Folder }; }
                }).ToList();
                var paced = DateTime.MinValue;
                return FolderScan.Run(roots, (n, dir) =>
                {
                    // Progress is posted at most once every 400 ms. The first call always passes,
                    // because the last post time starts at DateTime.MinValue.
                    if (DateTime.Now - paced < TimeSpan.FromMilliseconds(400)) return;
                    paced = DateTime.Now;
                    // The message is posted to the UI thread. The Scanning check there keeps a
                    // late message from replacing the final text after the scan has ended.
                    Application.Current?.Dispatcher.BeginInvoke(() => { if (Scanning) ScanText = $"{n:N0} items looked at"; });
                }, stop);
            });
            lock (_scan) _scan.AddRange(found);

            // Findings from a stopped scan are kept and counted, with "Stopped." in front.
            ScanText = stop.IsCancellationRequested ? "Stopped. " + Found(found.Count) : Found(found.Count);
        }
        catch (Exception e)
        {
            AppLog.Error("scan", e);
            ScanText = "The search stopped: " + e.Message;
        }
        finally
        {
            Scanning = false;
            // Update runs even after a failure, so the problems list shows the findings, or shows
            // them gone.
            Update();
        }
    }

    private static string Found(int n) => n == 0 ? "Nothing found that can never sync"
        : Words.Count(n, "item can never sync", "items can never sync");

    public void StopScan() => _scanStop?.Cancel();

    /// <summary>
    /// Drops every finding for the path, compared without case, then runs Update so the problems
    /// list changes at once.
    /// </summary>
    public void ForgetFinding(string path)
    {
        lock (_scan) _scan.RemoveAll(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        Update();
    }

    private List<RecentRow> _recent = new();
    public List<RecentRow> Recent { get => _recent; private set => Set(ref _recent, value); }
    private List<OperationVm> _operations = new();
    public List<OperationVm> Operations { get => _operations; private set => Set(ref _operations, value); }
    private List<FileVm> _files = new();
    public List<FileVm> Files { get => _files; private set => Set(ref _files, value); }
    private List<LibraryVm> _libraries = new();
    public List<LibraryVm> Libraries { get => _libraries; private set => Set(ref _libraries, value); }
    private List<ErrorRow> _errors = new();
    public List<ErrorRow> Errors { get => _errors; private set => Set(ref _errors, value); }
    private List<ThrottleVm> _throttles = new();
    public List<ThrottleVm> Throttles { get => _throttles; private set => Set(ref _throttles, value); }
    private string _filesText = "";
    private string _treeText = "";
    public string FilesText { get => _filesText; private set => Set(ref _filesText, value); }
    public string TreeText { get => _treeText; set => Set(ref _treeText, value); }

    /// <summary>
    /// Reads one tab's data from the selected account's database on a background task and sets the
    /// matching list. With no selection it does nothing, and so does a tab name it does not know.
    /// Read errors are logged and shown in the status line.
    /// </summary>
    public async Task Load(string tab, string find = "", bool problemsOnly = false)
    {
        if (_selected?.Account is not { } a) return;
        try
        {
            switch (tab)
            {
                case "now":
                    // The summary is stored with its account id. Update is not called here, so the
                    // facts show it on the next Update.
                    _summary = await Task.Run(() => SyncDb.Summary(a));
                    _summaryAccount = a.Id;
                    break;
                case "recent":
                    Recent = await Task.Run(() => SyncDb.Recent(a, 500));
                    break;
                case "activity":
                    Operations = await Task.Run(() => SyncDb.Operations(a, 500, false).Select(o => new OperationVm(
                        o.Time, o.What,
                        o.Result is >= 200 and < 400 ? o.Result == 304 ? "nothing new" : "done" : HttpWords.For(o.Result),
                        o.Bytes > 0 ? Words.Bytes(o.Bytes) : "")).ToList());
                    break;
                case "files":
                    FilesText = "Looking...";
                    Files = await Task.Run(() => SyncDb.Files(a, find, problemsOnly, 1000).Select(f =>
                        new FileVm(f.Name, f.Folder, f.State, f.Size, Words.Bytes(f.Size), f.Changed)).ToList());
                    FilesText = Files.Count == 0 ? (problemsOnly ? "No file has a problem" : "No file found")
                              : Files.Count >= 1000 ? "The first 1,000 files" : Words.Count(Files.Count, "file", "files");
                    break;
                case "libraries":
                case "treemap":
                {
                    var libs = await Task.Run(() => SyncDb.Libraries(a));
                    // Sizes are shown as a share of the largest library, with at least 1 as the
                    // divisor to avoid dividing by zero. For example, 400 and 100 bytes give 100
                    // and 25.
                    var top = Math.Max(1L, libs.Count == 0 ? 1 : libs.Max(r => r.Bytes));
                    Libraries = libs.Select(r => new LibraryVm(r, r.Name, r.Path, r.Url, r.Files,
                        Words.Bytes(r.Bytes), 100.0 * r.Bytes / top)).ToList();
                    break;
                }
                case "errors":
                    Errors = await Task.Run(() => SyncDb.Errors(a));
                    // The throttle list is read after the error list, in a second background step.
                    Throttles = (await Task.Run(() => SyncDb.Throttles(a)))
                        .Select(t => new ThrottleVm(t.Start, Words.Span(TimeSpan.FromSeconds(t.Seconds)), t.Reason)).ToList();
                    break;
            }
        }
        catch (Exception e)
        {
            AppLog.Error("reading " + tab, e);
            StatusText = "OneDrive's database could not be read just now: " + e.Message;
            // Replaces the "Looking..." text, which would otherwise stay after a failed read.
            if (tab == "files") FilesText = "Could not be read just now";
        }
    }

    private DbSummary? _summary;
    private string _summaryAccount = "";

    // ---- updates ----

    private bool _updateVisible;
    public bool UpdateVisible { get => _updateVisible; private set => Set(ref _updateVisible, value); }

    private string _updateText = "";
    public string UpdateText { get => _updateText; private set => Set(ref _updateText, value); }

    /// <summary>
    /// Shows the update banner only when the host reports an update ready. The note about
    /// installing by itself is added only when that setting is on.
    /// </summary>
    public void RefreshUpdate()
    {
        UpdateVisible = _host.UpdateReady;
        UpdateText = !_host.UpdateReady ? ""
            : "OneDrive Watchdog by BrameMex " + _host.Updater.NewVersion + " is ready." +
              (_host.Settings.InstallUpdatesBySelf
                ? " It installs by itself when this window is closed and no full-screen program runs, or now:"
                : "");
    }
}
