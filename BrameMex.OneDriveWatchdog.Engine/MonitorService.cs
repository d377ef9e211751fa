namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// Reads every account each second and fixes what it finds.
/// </summary>
public sealed class MonitorService : IDisposable
{
    private readonly MonitorSettings _settings;
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, AccountMonitor> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _accountsAt;
    private DateTime _lastTick;
    private readonly HashSet<string> _seenRunning = new(StringComparer.OrdinalIgnoreCase);  // seen up; now down
    private readonly Dictionary<string, DateTime> _stuckSince = new(StringComparer.OrdinalIgnoreCase);    // stuck, and since when
    // A stall has to be there this long, so that a restart is not fired while the files are still moving
    // and only looked frozen. Three minutes is the recorded value. The environment variable lets a test
    // machine settle for a second, since no automated test can stall OneDrive and wait three minutes behind it.
    private static readonly TimeSpan Confirm = TimeSpan.FromSeconds(MonitorInfo.TestMode && int.TryParse(
        Environment.GetEnvironmentVariable("BRAMEMEX_ODW_CONFIRM"), out int s) ? s : 180);

    public IReadOnlyList<AccountSnapshot> Latest { get; private set; } = Array.Empty<AccountSnapshot>();
    public string FixStatus { get; private set; } = "";
    public bool Fixing => _fixing;
    public event Action? Changed;                     // every reading, success or not
    public event Action<FixRecord>? Fixed;            // a repair has just been written down
    private volatile bool _fixing;

    public MonitorService(MonitorSettings settings) => _settings = settings;

    /// <summary>
    /// LongRunning gives the loop its own thread. Once is synchronous, so it would otherwise hold a
    /// pool thread for the whole pass.
    /// </summary>
    public void Start() => Task.Factory.StartNew(Loop, _stop.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    private async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { Once(DateTime.Now); }
            catch (Exception ex) { AppLog.Error("monitor", ex); }
            try { await Task.Delay(1000, _stop.Token); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// One pass. Public and synchronous on purpose, so a test can do one pass, look at the result, and move the
    /// clock, without waiting a real second.
    /// </summary>
    public void Once(DateTime now)
    {
        // After a long gap between passes the elapsed time would carry the whole gap, so the clocks are
        // reset and nothing is repaired on that pass.
        bool gap = _lastTick != default && now - _lastTick > TimeSpan.FromSeconds(90);
        _lastTick = now;

        // The account list is read again at most once a minute. The first pass always reads it,
        // because _accountsAt starts at its default.
        if (now - _accountsAt > TimeSpan.FromSeconds(60))
        {
            _accountsAt = now;
            var all = OneDriveAccount.All();
            foreach (var a in all)
                if (!_accounts.ContainsKey(a.Id)) _accounts[a.Id] = new AccountMonitor(a);
            // The list is copied with ToList before any entry is removed, because a dictionary
            // cannot be changed while its keys are being enumerated.
            foreach (string gone in _accounts.Keys.Where(k => all.All(a => !a.Id.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList())
                _accounts.Remove(gone);
        }

        var list = new List<AccountSnapshot>();
        foreach (var m in _accounts.Values.OrderBy(m => m.Account.Id, StringComparer.OrdinalIgnoreCase))
        {
            // The gap is checked against the previous pass, so _lastTick is updated before any
            // account reads it.
            if (gap) m.ResetClock(now);
            var snap = m.Tick(now);
            snap.Health = Health.Judge(snap, TimeSpan.FromMinutes(_settings.StuckMinutes), now);
            list.Add(snap);
        }
        Latest = list;
        Changed?.Invoke();

        if (!_fixing && !gap) Watch(list, now);
    }

    private void Watch(List<AccountSnapshot> list, DateTime now)
    {
        // Only a stall that holds on for the confirmation time becomes a restart.
        foreach (var s in list)
            if (s.Health.State != HealthState.Stuck) _stuckSince.Remove(s.Account.Id);
            else _stuckSince.TryAdd(s.Account.Id, now);
        // The dictionary lookup cannot miss, because the loop above has just added every Stuck
        // account. Only the first confirmed stall is acted on in a pass.
        AccountSnapshot? stalled = list.FirstOrDefault(s => s.Health.State == HealthState.Stuck && now - _stuckSince[s.Account.Id] >= Confirm);
        if (stalled is not null && Watchdog.WhyNot(stalled.Health, _settings, now, QuietCheck.Reason()) is null)
        {
            // The reason is the stall, not the count behind it: by the time the fix writes it the count has moved on.
            _settings.LastAutoRestart = now;
            _ = Fix("Restarted OneDrive", stalled.Account.Title + ": " + stalled.Health.Detail, say => Fixer.Restart(say), byItself: true);
            return;
        }

        foreach (var s in list)
        {
            // An account has to be seen running once before it can be started again. Remove clears
            // that mark, so one crash leads to only one start.
            if (s.Running) { _seenRunning.Add(s.Account.Id); continue; }
            // Not while QuietCheck gives a reason, such as a session that is ending.
            if (s.Health.State == HealthState.NotRunning && _seenRunning.Remove(s.Account.Id)
                && _settings.StartAfterCrash && QuietCheck.Reason() is null)
            {
                _ = Fix("Started OneDrive", s.Account.Title + ": it had ended by itself", say => Fixer.Start(say), byItself: true);
                return;
            }
        }
    }

    /// <summary>
    /// Runs one fix at a time, whatever asks for it.
    /// </summary>
    public async Task<(bool ok, string message)> Fix(string what, string why,
        Func<Action<string>, Task<(bool ok, string message)>> work, bool byItself = false)
    {
        // The check and the set are one step, so the background loop and a caller cannot both get
        // past this line together.
        if (Interlocked.Exchange(ref _fixing, true)) return (false, "another fix is running");
        AppLog.Write($"fix: {what}; {why}; by itself {byItself}");
        (bool ok, string message) result;
        try { result = await work(t => { FixStatus = t; AppLog.Write("fix: " + t); Changed?.Invoke(); }); }
        catch (Exception ex) { AppLog.Error("fix", ex); result = (false, ex.Message); }
        finally { _fixing = false; FixStatus = ""; }

        var record = new FixRecord(DateTime.Now, what, why, result.message, byItself);
        // The history may be read on other threads, so the insert takes the list's lock. The
        // newest record goes first, and Clamp then trims the list.
        lock (_settings.FixHistory) _settings.FixHistory.Insert(0, record);
        _settings.Clamp();
        _settings.Save();
        AppLog.Write("fix: " + (result.ok ? "done" : "FAILED") + ": " + result.message);
        Fixed?.Invoke(record);
        Changed?.Invoke();
        return result;
    }

    public void Dispose()
    {
        _stop.Cancel();
    }
}
