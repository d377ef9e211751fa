/*
 * Turns one OneDrive account's log entries into live state: transfers in flight, files that cannot
 * sync, a feed of events, byte counts and speeds. Tick drives everything. It resets the daily
 * counters, refreshes the mount folders and the name key when they are due, and passes each new
 * entry to Apply. It then checks the diagnostics file, samples the process, prunes and graphs, and
 * returns a snapshot. Apply and its helpers (Get, Finish, Moved, Progress, Say, Now) share private
 * dictionaries keyed by transfer id plus direction, or by full path. Forget and ResetClock are the
 * only other ways in that change this state.
 */
using System.Text.RegularExpressions;

namespace BrameMex.OneDriveWatchdog.Engine;

public sealed class AccountMonitor
{
    public AccountMonitor(OneDriveAccount account)
    {
        Account = account;
        // Wanted goes to the tail reader; Apply's switch handles the same function names.
        _tail = new OdlTail(account.LogsDir, Wanted);
        // Tick builds a fresh cipher later while this one has no key, so names can become readable
        // without a restart.
        _cipher = new OdlCipher(account.LogsDir);
    }

    public OneDriveAccount Account { get; }
    /// <summary>
    /// MinValue marks "not set yet"; the first Tick replaces it with something real.
    /// </summary>
    public DateTime LastProgress { get; private set; } = DateTime.MinValue;
    public ProcessSample? Process { get; private set; }

    public void ResetClock(DateTime now) => LastProgress = now;

    /// <summary>OneDrive started again, so whatever the old process was doing no longer is.</summary>
    public void Forget(DateTime now)
    {
        // Only in-flight state is dropped; problems, the feed, daily totals and the graph carry
        // over across a restart.
        _transfers.Clear();
        _throttledUntil = null;
        ResetClock(now);
    }

    public AccountSnapshot Tick(DateTime now)
    {
        // At midnight the daily totals start again and the "counted since" time becomes the start
        // of the new day.
        if (now.Date != _today) { _today = now.Date; _upToday = _downToday = _upBytes = _downBytes = 0; _since = now.Date; }
        // _mountsAt starts at MinValue, so the first Tick always reads the mounts. After that they
        // are reread every 30 seconds while none are known, and every 10 minutes once some are.
        if (now - _mountsAt > TimeSpan.FromMinutes(_mounts.Count == 0 ? 0.5 : 10)) ReadMounts(now);
        // A missing key is looked for again only on ticks whose second is 0 or 30.
        if (!_cipher.HasKey && now.Second % 30 == 0) _cipher = new OdlCipher(Account.LogsDir);

        // The process id is taken before reading, so entries from a new process can be told apart
        // from the old one.
        var pid = _tail.LastPid;
        // 75 minutes is also how long Tidy keeps a cannot-sync problem without news.
        foreach (var e in _tail.ReadNew(TimeSpan.FromMinutes(75)))
        {
            // A new process is forgotten before its first entry is applied, so what it starts is kept.
            if (pid != 0 && e.Pid != pid && e.Pid != 0) { Say(now, FeedLevel.Info, "OneDrive started again (a new process)"); Forget(now); pid = e.Pid; }
            // A bad entry is logged and skipped, and the rest of the batch is still applied.
            try { Apply(e, now); }
            catch (Exception ex) { AppLog.Error("log entry " + e.Function, ex); }
        }
        // Both ids must be nonzero, so the first id seen at start-up is not mistaken for a
        // restart. Here only a new process seen in entries that are not applied is left.
        if (pid != 0 && _tail.LastPid != pid && _tail.LastPid != 0)
        {
            Say(now, FeedLevel.Info, "OneDrive started again (a new process)");
            Forget(now);
        }
        if (_first)
        {
            _first = false;
            // Progress sets LastProgress on every call during the first Tick, so this only applies
            // when nothing in the first batch showed progress. Example: if the oldest entry read
            // is 40 minutes old and nothing moved, the clock starts 40 minutes back.
            if (LastProgress == DateTime.MinValue) LastProgress = _oldest == default ? now : _oldest;
            // An entry stamped later than the local clock would otherwise make the account look
            // busier than it is.
            if (LastProgress > now) LastProgress = now;
        }

        // The diagnostics file is read at most once every 5 seconds.
        if (now - _diagAt > TimeSpan.FromSeconds(5))
        {
            _diagAt = now;
            var d = SyncDiagnostics.Read(Path.Combine(Account.LogsDir, "SyncDiagnostics.log"));
            // OneDrive rewrites this file every few seconds whether or not anything moved, so its counters
            // only prove progress when the numbers themselves went up and the file is fresher than we last saw it.
            if (d != null && _diag != null && d.BytesUploaded + d.BytesDownloaded > _diag.BytesUploaded + _diag.BytesDownloaded && d.At > _diag.At)
                LastProgress = now;
            // The latest reading is kept even when it is null, so progress is only seen between
            // two readings in a row.
            _diag = d;
        }

        // The previous sample is passed back in so CPU use can be worked out as a
        // difference between two samples.
        Process = OneDriveProcesses.Sample(_tail.LastPid, Process, now);
        // Finished transfers are dropped before Tidy, so Tidy's timers only see what is still
        // open.
        DropFinished(now);
        Tidy(now);
        Graph(now);
        return Snapshot(now);
    }

    private void Apply(OdlBlock block, DateTime now)
    {
        // All times inside Apply come from the entry itself, not from now, so catching up on old
        // entries keeps their real order.
        var t = block.Time;
        if (_oldest == default) _oldest = t;
        // _since tracks the earliest entry of today and never goes before today's midnight.
        // Example: an entry from 23:50 yesterday sets it to 00:00 today.
        if (_since == default || t < _since) _since = t < DateTime.Today ? DateTime.Today : t;
        // The cipher is handed over so names written in the log in a hidden form can be read.
        var v = OdlValues.Parse(block.Rest, _cipher);
        switch (block.Short)
        {
            case "AddFileToQueue":
                // Get creates the transfer if it is missing and returns null for ids shorter than
                // 8 characters.
                if (Get(v.T(0), Direction.Up, t) is { } q)
                {
                    q.Name = v.T(1);
                    if (q.State is TransferState.Waiting or TransferState.CannotSync)
                    {
                        // OneDrive is re-entering an item it has already queued. Start its clock again,
                        // or an item that was waiting since before the alarm would be reported as stuck.
                        q.State = TransferState.Queued;
                        q.Done = 0;
                        q.Since = t;
                    }
                }
                break;

            case "StartUpload":
                // The first value holding a backslash is the path, and the value just before it is
                // the transfer id.
                var k = v.Text.FindIndex(s => s.Contains('\\'));
                if (k >= 1 && Get(v.T(k - 1), Direction.Up, t) is { } s)
                {
                    s.Path = Full(v.T(k));
                    s.Name = Path.GetFileName(s.Path);
                    if (s.State is TransferState.Waiting or TransferState.CannotSync)
                    {
                        s.Since = t;          // a fresh attempt after a backoff, so its clock starts again
                        s.Done = 0;
                        s.ByBlocks = false;
                    }
                    // The size is the first number before the path. It is kept only between 1 byte
                    // and 2^50 bytes; anything else leaves the old size in place.
                    var n = (long)OdlValues.U64(v.Before(k), 0);
                    if (n is > 0 and < 1L << 50) s.Size = n;
                    s.State = TransferState.Moving;
                    s.Note = "";
                    s.Last = t;
                    // Now only updates the activity line shown in the snapshot; it does not count
                    // as progress.
                    Now(t, "Uploading " + s.Name);
                }
                break;

            case "LogCurrentUpload":
                if (Get(v.T(0), Direction.Up, t) is { } cu)
                {
                    if (v.T(1).Length > 0) cu.Name = v.T(1);
                    cu.State = TransferState.Moving;
                    var b = (long)OdlValues.U64(v.Last, 0);
                    // If more bytes are reported done than the known size, the size is treated as
                    // unknown. Example: size 1,000 and done 1,500 gives Size 0.
                    if (b is >= 0 and < 1L << 50) { cu.Done = b; if (cu.Size < b) cu.Size = 0; }
                    cu.Last = t;
                }
                break;

            case "BlockUploadCompleted":
                // A block id has the form id#n. The transfer id is everything before the last '#',
                // and it must not be empty.
                var bid = v.Text.FirstOrDefault(s => s.Contains('#')) ?? "";
                var h = bid.LastIndexOf('#');
                if (h > 0 && Get(bid[..h], Direction.Up, t) is { } hx)
                {
                    hx.State = TransferState.Moving;
                    hx.ByBlocks = true;
                    hx.Last = t;
                    hx.NextTry = null;
                    // CalculateUploadRates gives no id, so its speed is attached to whichever
                    // upload last completed a block.
                    _lastUploadId = hx.Id;
                    Progress(t);
                }
                break;

            case "CalculateUploadRates":
                var u = OdlValues.U32(block.Rest, 0);        // bytes per second OneDrive has just measured
                var m = OdlValues.U32(block.Rest, 4);        // bytes moved since the last measurement
                if (m is > 512_000_000 or 0) break;          // never more than one block, and never zero
                // Bytes from block uploads are counted here. Finish skips its own byte count for
                // transfers marked ByBlocks, so nothing is counted twice.
                Moved(t, Direction.Up, m);
                if (_lastUploadId is { } id) if (Find(id, Direction.Up) is { } ux) ux.Speed = u;
                break;

            case "LogFullFileUploadComplete":
                // The transfer id is the last value, and the outcome word is the first.
                var fid = v.Text.Count > 0 ? v.Text[^1] : "";
                if (v.T(0) == "Success" && Find(fid, Direction.Up) is { } f1) Finish(f1, t);
                else if (Find(fid, Direction.Up) is { } f2 && f2.State is not TransferState.Waiting and not TransferState.CannotSync)
                {
                    f2.State = TransferState.Failed;
                    f2.Last = t;
                }
                break;

            case "ProcessUploadedEntries":
                // OneDrive reports these when it learns about a change it did not make itself.
                if (v.Text.Count < 3) break;
                // The third value names the operation and is matched by its ending.
                var op = v.T(2);
                if (op.EndsWith("Deletion", StringComparison.Ordinal)) { Progress(t); Say(t, FeedLevel.Info, "Deleted on the server: " + v.T(1)); }
                else if (op.EndsWith("Move", StringComparison.Ordinal) || op.EndsWith("Rename", StringComparison.Ordinal)) { Progress(t); Say(t, FeedLevel.Info, "Moved on the server: " + v.T(1)); }
                else if (op.StartsWith("File", StringComparison.Ordinal) && Find(v.T(0), Direction.Up) is { } f4) Finish(f4, t);
                break;

            case "NotifyUploadRemoved":
                // Waiting and cannot-sync entries are kept, so their retry time and reason stay
                // visible.
                if (Find(v.T(0), Direction.Up) is { State: TransferState.Queued or TransferState.Moving or TransferState.Failed } f3) _transfers.Remove(Key(f3.Id, Direction.Up));
                break;

            case "BackoffUpload":
                // The transfer id is the first value longer than 8 characters. The numbers after
                // it hold the delay in milliseconds at offset 0 and the attempt count at offset 8.
                var bi = v.Text.FindIndex(s => s.Length > 8);
                if (bi >= 0 && Get(v.T(bi), Direction.Up, t) is { } b1)
                {
                    var ms = (long)OdlValues.U64(v.After(bi), 0);
                    b1.Attempts = (int)OdlValues.U32(v.After(bi), 8);
                    b1.State = TransferState.Waiting;
                    b1.Last = t;
                    // A delay of a day or more is ignored, and the note then just says the
                    // transfer waits.
                    if (ms is > 0 and < 86_400_000) b1.NextTry = t.AddMilliseconds(ms);
                    b1.Note = b1.NextTry is { } next ? $"tries again at {next:h:mm:ss tt}" : "waits";
                    // A path already known to be unable to sync keeps that state and reason. Its
                    // attempt count is kept at least one above the transfer's.
                    if (b1.Path.Length > 0 && _problems.TryGetValue(b1.Path, out var pr) && pr.CannotSync)
                    { pr.Attempts = Math.Max(pr.Attempts, b1.Attempts + 1); pr.NextTry = b1.NextTry; b1.State = TransferState.CannotSync; b1.Note = pr.Reason; }
                }
                break;

            case "IncrementCount":
                if (block.Function.Contains("Stall", StringComparison.Ordinal) && v.Text.Count > 0)
                {
                    var stalledPath = Full(v.T(0));
                    // The stall code is the first number after the path.
                    var code = OdlValues.U32(v.After(0), 0);
                    var pr = Problem(stalledPath, t, cannotSync: true);
                    pr.Code = code;
                    pr.Attempts++;
                    // Explain gets the learned readable name for this code, or an empty string
                    // when none has been learned.
                    pr.Reason = StallReasons.Explain(code, _stallNames.GetValueOrDefault(code) ?? "", stalledPath);
                    // Every transfer on the same path, compared without case, is marked, whichever
                    // direction it runs in.
                    foreach (var f in _transfers.Values.Where(x => x.Path.Equals(stalledPath, StringComparison.OrdinalIgnoreCase))) { f.State = TransferState.CannotSync; f.Note = pr.Reason; }
                    Say(t, FeedLevel.Bad, "Cannot sync " + Path.GetFileName(stalledPath) + ": " + pr.Reason, stalledPath);
                }
                break;

            case "RecordStallErrorsSummary":
                // The summary carries a readable name like "SyncStall::FileNameCase". When exactly one kind of stall
                // is live, that name belongs to its code and is remembered for it.
                var stall = v.Text.FirstOrDefault(s => s.StartsWith("SyncStall::", StringComparison.Ordinal)) ?? "";
                if (stall.Length > 0 && stall != _lastStall) _lastStall = stall;
                var live = _problems.Values.Where(p => p.CannotSync).Select(p => p.Code).Distinct().ToList();
                // stall[11..] removes the 11-character "SyncStall::" prefix, so
                // "SyncStall::FileNameCase" is stored as "FileNameCase".
                if (live.Count == 1 && stall.Length > 0) _stallNames[live[0]] = stall[11..];
                break;

            case "HandleUploadBlockFailedHttpStatus":
                var fpath = Full(v.Text.FirstOrDefault(s => s.Contains('\\')) ?? "");
                var fbid = v.Text.Count >= 3 ? v.T(2) : "";
                // The status is the first number after the third value; Get only creates a
                // transfer when that third value is at least 8 characters long.
                var status = OdlValues.U32(v.After(2), 0);
                if (Get(fbid, Direction.Up, t) is { } fb) { fb.Path = fpath; fb.State = TransferState.Waiting; fb.Note = HttpWords.For((int)status); fb.Last = t; }
                // 429 is shown as a warning and every other status as bad.
                Say(t, status == 429 ? FeedLevel.Warn : FeedLevel.Bad, "Upload of " + Path.GetFileName(fpath) + " held up: " + HttpWords.For((int)status), fpath);
                break;

            case "StartDownload":
                var di = v.Text.FindIndex(s => s.Contains('\\'));
                if (di >= 1 && Get(v.T(di - 1), Direction.Down, t) is { } d1)
                {
                    d1.Path = Full(v.T(di));
                    d1.Name = Path.GetFileName(d1.Path);
                    // A download that already finished and starts again counts its bytes from
                    // zero.
                    if (d1.State == TransferState.Done) { d1.Done = 0; d1.Since = t; }
                    d1.State = TransferState.Moving;
                    d1.Last = t;
                    Now(t, "Downloading " + d1.Name);
                }
                break;

            case "BlockDownloadCompleted":
                if (v.T(0) == "SUCCEEDED" && v.Text.Count >= 2)
                {
                    // The byte count sits at offset 17 of the last value. Anything outside 1 to
                    // 512,000,000 becomes 0.
                    var db = (long)OdlValues.U64(v.Last, 17);
                    if (db is <= 0 or > 512_000_000) db = 0;
                    if (Find(v.T(1), Direction.Down) is { } d2) { d2.Done += db; d2.State = TransferState.Moving; d2.Last = t; }
                    if (db > 0) Moved(t, Direction.Down, db);
                    // A successful block counts as progress even when its byte count could not be
                    // read.
                    Progress(t);
                }
                break;

            case "ReportPassiveProgressInternal":
                // OneDrive reporting on its own, downloads as well as changes it saw on this computer
                if (v.Text.Count == 0) break;
                var path = Full(v.T(0));
                // These entries carry only a path, so the download is found by comparing paths
                // without case.
                var d3 = _transfers.Values.FirstOrDefault(x => x.Direction == Direction.Down && x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
                if (d3 is null) break;                                   // an upload, which says the same thing in a different form
                var done = (long)OdlValues.U64(v.Last, 1);
                var size = (long)OdlValues.U64(v.Last, 9);
                // Readings with no plausible size, or with more done than the size, are ignored.
                if (size <= 0 || size >= 1L << 50 || done > size) break;
                d3.Done = done;
                d3.Size = size;
                break;
            case "CompleteDownload":
                // An empty first value, or one containing '+', is not taken as an outcome.
                if (v.Text.Count >= 2 && v.T(0).Length > 0 && !v.T(0).Contains('+') && Find(v.T(1), Direction.Down) is { } d4)
                {
                    if (v.T(0) == "SUCCEEDED") Finish(d4, t);
                    else { d4.State = TransferState.Waiting; d4.Note = "the download did not finish; OneDrive tries again"; }
                }
                break;

            case "ProcessRetryAfterHeader":
                // The server told OneDrive to go away and not come back yet, so everything OneDrive does is on hold,
                // not just the one file.
                if (v.Text.Count > 0 && int.TryParse(v.Text[^1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pause) && pause is >= 1 and <= 86_400)
                {
                    var until = t.AddSeconds(pause);
                    // Only a later deadline replaces the current one. Example: wait 30 at
                    // 10:00:00, then wait 10 at 10:00:05, still holds until 10:00:30.
                    if (_throttledUntil is null || until > _throttledUntil) _throttledUntil = until;
                    Say(t, FeedLevel.Warn, "The server told OneDrive to wait " + Words.Span(TimeSpan.FromSeconds(pause)) + " before it sends or fetches more");
                }
                break;

            case "ReportThrottledTransfer":
                // The last value is the reason OneDrive gives for holding back.
                if (v.Text.Count > 0 && v.Text[^1] is { Length: > 3 and < 80 } why) _throttleReason = why;
                break;

            case "AddToPeriodicRetryList":
                // OneDrive put a file on its own list for checking again later.
                if (v.Text.Count > 0 && v.T(0).Contains('\\'))
                {
                    var rp = Full(v.T(0));
                    // This is not a cannot-sync problem, so Tidy drops it after 20 minutes without
                    // news, and CheckIfFileIsUnlocked can clear it.
                    var rpr = Problem(rp, t, cannotSync: false);
                    rpr.Reason = "In use by a program, or still changing; OneDrive waits for it and tries again";
                    rpr.Attempts++;
                }
                break;
            case "CheckIfFileIsUnlocked":
                // A first value of 1 means the file is free again, so a problem that only waited for it clears.
                if (v.Text.Count > 0)
                {
                    var checkedPath = Full(v.T(0));
                    var after = v.After(0);
                    // Cannot-sync problems are left alone even when the file is free, because a
                    // lock was not their cause.
                    if (after is { Length: >= 1 } && after[0] == 1 && _problems.TryGetValue(checkedPath, out var ur) && !ur.CannotSync) _problems.Remove(checkedPath);
                }
                break;

            case "LogResponse":
                // The number before the host is the result OneDrive got, not how long the call took.
                var hi = v.Text.FindIndex(s => s is "https" or "http");
                if (hi >= 1)
                {
                    var statusCode = (int)OdlValues.U32(v.Before(hi), 0);
                    var what = OperationWords.For(v.T(0));
                    if (statusCode is >= 200 and < 400)
                    {
                        // A 2xx or 3xx result counts as progress only when the operation's name
                        // contains "load".
                        if (v.T(0).Contains("load", StringComparison.Ordinal)) Progress(t);
                    }
                    else if (statusCode >= 400 && statusCode != 429)
                    {
                        // 404, 409 and 412 are written at the Good level instead of Bad.
                        var optional = statusCode is 404 or 409 or 412;
                        Say(t, optional ? FeedLevel.Good : FeedLevel.Bad, what + ": " + HttpWords.For(statusCode));
                    }
                }
                break;

            case "ChangeStateInformation":
                if (OdlValues.U32(block.Rest, 0) != 1) break;
                // When the first number is 1, queued and moving transfers not heard from in the 2
                // seconds before this entry are dropped. ToList is needed because a dictionary
                // cannot be changed while it is being enumerated.
                foreach (var (key, x) in _transfers.Where(p => p.Value.State is TransferState.Queued or TransferState.Moving && p.Value.Last < t.AddSeconds(-2)).ToList())
                    _transfers.Remove(key);
                break;

            case "HandleScanningState":
                Now(t, "Looking through the folders for changes");
                break;
            case "WaitForWork":
                if (block.Function.Contains("Idle", StringComparison.Ordinal)) Now(t, "Nothing to do");
                // Every WaitForWork entry clears the local change count, including ones whose
                // function name lacks "Idle".
                _localChanges = 0;
                break;
            case "ProcessChanges":
                if (block.Function.StartsWith("Realizer", StringComparison.Ordinal) && v.Text.Count > 0)
                { _localChanges = (int)Math.Min(OdlValues.U32(v.After(0), 0), 9_999_999); Progress(t); }
                break;
        }
    }

    /// <summary>
    /// The same id can exist as an upload and as a download without the two colliding.
    /// </summary>
    private static string Key(string id, Direction dir) => id + (dir == Direction.Up ? "|up" : "|down");
    private Transfer? Find(string id, Direction dir) => _transfers.GetValueOrDefault(Key(id, dir));
    private Transfer? Get(string id, Direction dir, DateTime t)
    {
        if (id.Length < 8) return null;
        if (Find(id, dir) is { } x) return x;
        // Once 20,000 transfers are tracked, unknown ids are ignored instead of added.
        return _transfers.Count > 20_000 ? null : _transfers[Key(id, dir)] = new() { Id = id, Direction = dir, Since = t, Last = t };
    }

    private void Finish(Transfer x, DateTime t)
    {
        // A second completion report for the same transfer changes nothing, so nothing is counted
        // twice.
        if (x.State == TransferState.Done) return;
        x.State = TransferState.Done;
        x.Last = t;
        x.Note = "";
        // Uploads not marked ByBlocks add their size here, because no rate entry counted them. The
        // daily file counts change only when the completion falls on today.
        if (x.Direction == Direction.Up) { if (!x.ByBlocks && x.Size > 0) Moved(t, Direction.Up, x.Size); if (t.Date == _today) _upToday++; }
        else if (t.Date == _today) _downToday++;
        if (x.Size > 0) x.Done = x.Size;
        // A finished file no longer has a problem.
        if (x.Path.Length > 0) _problems.Remove(x.Path);
        Progress(t);
        Say(t, FeedLevel.Good, (x.Direction == Direction.Up ? "Uploaded" : "Downloaded") + " " + x.Name + (x.Size > 0 ? " (" + Words.Bytes(x.Size) + ")" : ""), x.Path);
    }

    private ProblemItem Problem(string path, DateTime t, bool cannotSync)
    {
        // A problem is created on first sight. CannotSync can be set by a later call but is never
        // cleared here.
        if (!_problems.TryGetValue(path, out var p)) _problems[path] = p = new() { Path = path, First = t };
        p.Last = t;
        p.CannotSync |= cannotSync;
        return p;
    }
    private void Moved(DateTime t, Direction dir, long bytes)
    {
        // Speeds reads this queue, and Tidy trims it after 20 seconds.
        _moved.Enqueue((t, dir, bytes));
        if (t.Date == _today) { if (dir == Direction.Up) _upBytes += bytes; else _downBytes += bytes; }
        Progress(t);
    }
    /// <summary>
    /// LastProgress only moves forward, except during the first Tick, when each call sets it to
    /// that entry's time.
    /// </summary>
    private void Progress(DateTime t) { if (t > LastProgress || _first) LastProgress = t; }
    private void Now(DateTime t, string what) { _activity = what; _activityAt = t; }
    private void Say(DateTime t, FeedLevel level, string text, string path = "")
    {
        // The feed is kept newest first and capped at 400 lines.
        _feed.AddFirst(new FeedLine(t, level, text, path));
        _feedCount++;
        while (_feed.Count > 400) _feed.RemoveLast();
    }

    private void ReadMounts(DateTime now)
    {
        _mountsAt = now;
        try
        {
            // Folders are only ever added, so a mount keeps every folder it has been seen with.
            foreach (var (name, folder) in SyncDb.Mounts(Account))
            {
                if (!_mounts.TryGetValue(name, out var list)) list = _mounts[name] = [];
                if (!list.Contains(folder, StringComparer.OrdinalIgnoreCase)) list.Add(folder);
            }
        }
        catch (Exception ex) { AppLog.Write(Account.Id + ": folders not read: " + ex.Message); }
    }

    private string Full(string p)
    {
        // Paths written as %MountPoint%[hex]\rest are joined to that mount's folder; any other
        // path is returned as it stands.
        var m = Mount.Match(p);
        if (!m.Success) return p;
        var rest = p[m.Length..];
        if (_mounts.TryGetValue(m.Groups[1].Value, out var folders))
        {
            // OneDrive keeps one row per time a file appears, and the copy that exists on disk now is not always the first
            foreach (var f in folders.Count <= 1 ? folders : folders.Where(r => Exists(Path.Combine(r, rest))))
                return Path.Combine(f, rest);
            // If none of them holds the file, the first folder is used.
            return Path.Combine(folders[0], rest);
        }
        // An unknown mount id falls back to the account's own folder.
        return Path.Combine(Account.Folder, rest);
    }
    private static bool Exists(string p) => File.Exists(p) || Directory.Exists(p);

    private static readonly string[] Wanted = ["AddFileToQueue", "StartUpload", "LogCurrentUpload", "BlockUploadCompleted", "CalculateUploadRates", "LogFullFileUploadComplete", "NotifyUploadRemoved", "BackoffUpload", "IncrementCount", "HandleUploadBlockFailedHttpStatus", "ProcessUploadedEntries", "StartDownload", "BlockDownloadCompleted", "CompleteDownload", "ReportPassiveProgressInternal", "ProcessRetryAfterHeader", "ReportThrottledTransfer", "AddToPeriodicRetryList", "CheckIfFileIsUnlocked", "LogResponse", "RecordStallErrorsSummary", "HandleScanningState", "WaitForWork", "ProcessChanges", "ChangeStateInformation"];
    /// <summary>Some transfers never say they finished. Once the sync record shows them done, they are dropped.</summary>
    private void DropFinished(DateTime now)
    {
        // Checked at most once a minute, but _ghostsAt only advances when there is something to
        // check.
        if (now - _ghostsAt < TimeSpan.FromSeconds(60)) return;
        // Stale means queued or moving, with a known path, and silent for more than 3 minutes.
        var stale = _transfers.Where(p => p.Value.State is TransferState.Queued or TransferState.Moving && p.Value.Path.Length > 0 && now - p.Value.Last > TimeSpan.FromMinutes(3)).ToList();
        if (stale.Count == 0) return;
        _ghostsAt = now;
        try
        {
            // One query covers every stale transfer, starting 2 seconds before the earliest of
            // them began.
            var rows = SyncDb.DoneSince(Account, stale.Min(p => p.Value.Since).AddSeconds(-2));
            foreach (var (key, x) in stale)
                if (rows.TryGetValue(x.Path, out var at) && at >= x.Since.AddSeconds(-2))
                {
                    AppLog.Write($"{Account.Id}: {x.Name} had finished at {at:HH:mm:ss}");
                    // The recorded completion time is treated as progress.
                    if (at > LastProgress) LastProgress = at;
                    _transfers.Remove(key);
                }
        }
        catch (Exception ex) { AppLog.Write(Account.Id + ": finished files not read: " + ex.Message); }
    }

    /// <summary>A problem that never clears, and one that is no longer on disk, is worse than no problem at all.</summary>
    private void Tidy(DateTime now)
    {
        // Finished transfers go after 45 seconds and failed ones after 3 minutes. Any transfer
        // silent for an hour goes too, unless its next try is in the future or less than 30
        // minutes past. Example: a transfer with a retry 10 minutes ahead survives two hours of
        // silence.
        foreach (var k in _transfers.Where(kv => kv.Value.State == TransferState.Done && now - kv.Value.Last > TimeSpan.FromSeconds(45)
            || kv.Value.State == TransferState.Failed && now - kv.Value.Last > TimeSpan.FromMinutes(3)
            || now - kv.Value.Last > TimeSpan.FromHours(1) && (kv.Value.NextTry is not { } r || r < now.AddMinutes(-30))).Select(kv => kv.Key).ToList()) _transfers.Remove(k);
        // Cannot-sync problems are kept 75 minutes without news, and others 20.
        foreach (var k in _problems.Where(kv => now - kv.Value.Last > (kv.Value.CannotSync ? TimeSpan.FromMinutes(75) : TimeSpan.FromMinutes(20))).Select(kv => kv.Key).ToList()) _problems.Remove(k);
        // A problem whose file is gone from disk is nothing OneDrive will ever clear, so it is cleared here.
        foreach (var p in _problems.Keys.Where(k => k.Length > 3 && k[1] == ':' && !OnDisk(k)).ToList())
        {
            _problems.Remove(p);
            Say(now, FeedLevel.Good, Path.GetFileName(p) + " is gone from the folder, so OneDrive has nothing to wait for", p);
            foreach (var k in _transfers.Where(t => t.Value.Path.Equals(p, StringComparison.OrdinalIgnoreCase)).Select(t => t.Key).ToList()) _transfers.Remove(k);
        }
        while (_moved.Count > 0 && now - _moved.Peek().At > TimeSpan.FromSeconds(20)) _moved.Dequeue();
        if (_throttledUntil is { } thr && thr < now) _throttledUntil = null;
    }

    private static bool OnDisk(string path)
    {
        // A file that cannot be asked about for any other reason is taken to be there.
        try { File.GetAttributes(path); return true; }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
        catch (Exception) { return true; }
    }

    /// <summary>Only what OneDrive has actually reported, averaged over the last twelve seconds. Nothing is interpolated.</summary>
    private (double Up, double Down) Speeds(DateTime now)
    {
        // Bytes from the last 12 seconds are summed and divided by 12. Example: 6,000,000 bytes
        // gives 500,000 bytes per second.
        const double window = 12;
        double up = 0, down = 0;
        foreach (var (at, dir, bytes) in _moved)
        {
            // Entries more than 5 seconds ahead of now are skipped.
            if (now - at > TimeSpan.FromSeconds(window) || at > now.AddSeconds(5)) continue;
            if (dir == Direction.Up) up += bytes; else down += bytes;
        }
        return (up / window, down / window);
    }

    private void Graph(DateTime now)
    {
        var (up, down) = Speeds(now);
        // The gap is the whole seconds since the last graph update, capped at 600. The first call
        // uses 1.
        var gap = _graphAt == default ? 1 : (int)Math.Min(600, Math.Max(0, (now - _graphAt).TotalSeconds));
        // A tick less than a second after the last one leaves the graph unchanged.
        if (gap == 0) return;
        _graphAt = now;
        // A second that passes with nothing moved is a zero, not the old value left in place.
        Array.Copy(_upSec, gap, _upSec, 0, 600 - gap);
        Array.Copy(_downSec, gap, _downSec, 0, 600 - gap);
        for (var i = 600 - gap; i < 600; i++) { _upSec[i] = up; _downSec[i] = down; }
    }

    private AccountSnapshot Snapshot(DateTime now)
    {
        var (up, down) = Speeds(now);
        // The graphs and the transfer and problem items are copies, so the caller never holds
        // state that later ticks change.
        return new AccountSnapshot
        {
            Account = Account,
            At = now,
            Pid = Process?.Pid ?? 0,
            Running = Process is not null,
            Started = Process?.Started,
            CpuPercent = Process?.CpuPercent ?? 0,
            Memory = Process?.Memory ?? 0,
            UpSpeed = up,
            DownSpeed = down,
            UpGraph = (double[])_upSec.Clone(),
            DownGraph = (double[])_downSec.Clone(),
            Transfers = [.. _transfers.Values.Where(t => t.Name.Length > 0 || t.Path.Length > 0)
            .OrderBy(t => t.State switch { TransferState.Moving => 0, TransferState.CannotSync => 1, TransferState.Waiting => 2, TransferState.InUse => 3, TransferState.Queued => 4, TransferState.Failed => 5, _ => 6 })
            .ThenByDescending(t => t.Last).Take(300).Select(t => t.Copy())],
            Problems = [.. _problems.Values.OrderByDescending(p => p.CannotSync).ThenByDescending(p => p.Last).Take(200).Select(p => p.Copy())],
            Feed = [.. _feed.Take(200)],
            FeedCount = _feedCount,
            ThrottledUntil = _throttledUntil,
            ThrottleReason = _throttledUntil is null ? "" : _throttleReason,
            LastProgress = LastProgress,
            LastLogEntry = _tail.LastEntry,
            LogFound = _tail.Found,
            NamesReadable = _cipher.HasKey,
            Diagnostics = _diag,
            CountsSince = _since,
            UploadedToday = _upToday,
            DownloadedToday = _downToday,
            BytesUpToday = _upBytes,
            BytesDownToday = _downBytes,
            Activity = now - _activityAt < TimeSpan.FromMinutes(6) ? _activity : "",
            LocalChangesLeft = _localChanges,
        };
    }

    private static readonly Regex Mount = new(@"^%MountPoint%\[([0-9a-fA-F]+)\]\\?", RegexOptions.Compiled);

    private readonly OdlTail _tail;
    private OdlCipher _cipher;
    private DateTime _mountsAt, _diagAt, _graphAt;
    private SyncDiagnostics? _diag;
    /// <summary>
    /// Keys are id plus direction, compared exactly; problem keys are full paths compared without
    /// case.
    /// </summary>
    private readonly Dictionary<string, Transfer> _transfers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ProblemItem> _problems = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<FeedLine> _feed = new();
    private readonly Queue<(DateTime At, Direction Dir, long Bytes)> _moved = new();
    /// <summary>
    /// One slot per second, covering the last 600 seconds, with the newest at the end.
    /// </summary>
    private readonly double[] _upSec = new double[600], _downSec = new double[600];
    private readonly Dictionary<string, List<string>> _mounts = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _today = DateTime.Today;
    private long _upToday, _downToday, _upBytes, _downBytes, _feedCount;
    private DateTime? _throttledUntil;
    private string _throttleReason = "", _lastStall = "";
    private readonly Dictionary<uint, string> _stallNames = new();      // learned from the record's own readable names, never guessed
    private string? _lastUploadId;
    private DateTime _since, _oldest, _ghostsAt, _activityAt;
    private int _localChanges;
    /// <summary>
    /// True until the first Tick finishes; Progress uses it to let that first batch set the clock
    /// freely.
    /// </summary>
    private bool _first = true;
    private string _activity = "";
}
