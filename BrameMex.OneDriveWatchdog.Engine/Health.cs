/*
 * Judge turns an AccountSnapshot into a HealthReport by testing conditions in a fixed order and
 * returning the first that holds: no log, not running, a silent log, stuck pending work,
 * throttling, moving transfers, queued changes, blocked items, retries, files in use, and finally
 * up to date. The order sets priority, so a stuck transfer is reported even when items are also
 * blocked. Pending and Blocked build the shared detail text. Watchdog.WhyNot then reads that
 * report with the settings to decide whether an automatic restart may go ahead.
 */
namespace BrameMex.OneDriveWatchdog.Engine
{
    /// <summary>
    /// How to tell whether OneDrive is actually working, and what to do about it.
    /// </summary>
    public static class Health
    {
        /// <param name="stuckAfter">
        /// How long nothing may happen while work waits before OneDrive is called stuck.
        /// </param>
        public static HealthReport Judge(AccountSnapshot s, TimeSpan stuckAfter, DateTime now)
        {
            if (!s.LogFound)
                return new(HealthState.Unknown, "No log found",
                    "OneDrive has not written a log for this account on this PC yet", false);

            if (!s.Running)
                return new(HealthState.NotRunning, "OneDrive is not running",
                    "Nothing syncs until it starts", false);

            List<Transfer> moving = s.Transfers.Where(t => t.State == TransferState.Moving).ToList();
            List<Transfer> queued = s.Transfers.Where(t => t.State == TransferState.Queued).ToList();
            List<Transfer> waiting = s.Transfers.Where(t => t.State == TransferState.Waiting).ToList();
            List<ProblemItem> blocked = s.Problems.Where(p => p.CannotSync).ToList();
            int inUse = s.Problems.Count(p => !p.CannotSync);

            // Diagnostics count only while IsFresh(now). When they are stale, Pending leaves out
            // bytes and time left.
            SyncDiagnostics? d = s.Diagnostics is { } dd && dd.IsFresh(now) ? dd : null;

            TimeSpan sinceOneDriveLogged = now - s.LastLogEntry;
            // The silence limit is never below 12 minutes. A stuckAfter of 5 minutes gives 12, and
            // one of 20 gives 20.
            TimeSpan gone = stuckAfter > TimeSpan.FromMinutes(12) ? stuckAfter : TimeSpan.FromMinutes(12);
            // The process itself must also be older than the limit, so a freshly started OneDrive
            // is not called silent. When Started is null this check never fires.
            if (sinceOneDriveLogged > gone && s.Started is { } started && now - started > gone)
                return new(HealthState.Stuck, "OneDrive has stopped responding",
                    $"It runs, but has written nothing to its own log for {Words.Span(sinceOneDriveLogged)}; it normally does every five minutes",
                    true);

            // A waiting transfer counts as pending work only once its retry time has passed or
            // when it has none.
            bool waitingOnWork = moving.Count > 0 || queued.Count > 0 || waiting.Any(t => t.NextTry is null || t.NextTry < now);
            // The earliest moment pending work began: Since for queued and moving transfers, and
            // NextTry (or Since) for overdue waiting ones. With nothing pending it falls back to
            // now.
            DateTime oldestPending = new[]
                {
                    queued.Select(t => (DateTime?)t.Since).Concat(moving.Select(t => (DateTime?)t.Since)),
                    waiting.Where(t => t.NextTry is null || t.NextTry < now).Select(t => (DateTime?)(t.NextTry ?? t.Since)),
                }
                .SelectMany(c => c)
                .DefaultIfEmpty(now)
                .Min()!.Value;
            // Idle runs from the later of last progress and oldest pending work. With now 10:30,
            // LastProgress 10:05 and oldest pending 10:10, idle is 20 minutes, which is stuck when
            // stuckAfter is 15.
            TimeSpan idle = now - (s.LastProgress > oldestPending ? s.LastProgress : oldestPending);

            // While Microsoft is waiting an account out there is nothing to restart.
            bool throttled = s.ThrottledUntil is { } until && until > now;

            // Throttling suppresses this verdict. Only the two Stuck results pass true as the last
            // argument, which WhyNot requires before acting.
            if (waitingOnWork && !throttled && idle > stuckAfter)
                return new(HealthState.Stuck, "OneDrive is stuck",
                    $"{Words.Count(moving.Count + queued.Count + waiting.Count, "file waits", "files wait")}" +
                    $"{(moving.Concat(queued).Concat(waiting).Select(t => t.Name).FirstOrDefault(x => x.Length > 0) is { Length: > 0 } n ? $" ({n})" : "")}" +
                    $", and nothing has moved for {Words.Span(idle)}", true);

            // Built after the stuck checks because only the reports below use it.
            string pending = Pending(moving.Count, queued.Count + waiting.Count, d);

            if (throttled)
                return new(HealthState.Slowed, "The server told OneDrive to wait",
                    $"Microsoft is limiting this account until {s.ThrottledUntil:h:mm:ss tt}. {pending}OneDrive goes on by itself; a restart would not help");

            // Speeds count as activity only above 1, and each speed shown must pass that threshold
            // on its own.
            if (moving.Count > 0 || s.UpSpeed + s.DownSpeed > 1)
            {
                string speeds = string.Join(", ", new[]
                {
                    s.UpSpeed > 1 ? "up " + Words.Speed(s.UpSpeed) : "",
                    s.DownSpeed > 1 ? "down " + Words.Speed(s.DownSpeed) : "",
                }.Where(x => x.Length > 0));
                string file = moving.Select(t => t.Name).FirstOrDefault(x => x.Length > 0) ?? "files";
                return new(HealthState.Working,
                    $"Moving {file}{(moving.Count > 1 ? $" and {moving.Count - 1} more" : "")}",
                    ((speeds.Length > 0 ? speeds + ". " : "") + pending + Blocked(blocked.Count)).Trim());
            }

            // More than five local changes still counts as working even with nothing queued.
            if (queued.Count > 0 || s.LocalChangesLeft > 5)
                return new(HealthState.Working, "Working through changes", (pending + Blocked(blocked.Count)).Trim());

            // Blocked items lead only when nothing is moving or queued, and only the first one is
            // named.
            if (blocked.Count > 0)
                return new(HealthState.NeedsAttention, Words.Count(blocked.Count, "item", "items") + " can never sync",
                    $"{Path.GetFileName(blocked[0].Path)}: {blocked[0].Reason}. A restart does not help; see Attention");

            if (waiting.Count > 0)
            {
                // The earliest known retry. Without any NextTry it is now, so the text says
                // OneDrive retries by itself.
                DateTime next = waiting.Where(t => t.NextTry is not null).Select(t => t.NextTry!.Value)
                    .DefaultIfEmpty(now).Min();
                return new(HealthState.Working,
                    Words.Count(waiting.Count, "file waits", "files wait") + " for another try",
                    next > now ? $"The next try is at {next:h:mm:ss tt}" : "OneDrive tries again by itself");
            }

            if (inUse > 0)
                return new(HealthState.UpToDate, "Up to date",
                    Words.Count(inUse, "file is", "files are") + " in use and will follow when its program lets go");

            // OneDrive's own activity text is shown unless it is empty or "Nothing to do".
            return new(HealthState.UpToDate, "Up to date", s.Activity.Length > 0 && s.Activity != "Nothing to do" ? s.Activity : "Everything is in sync");
        }
        /// <summary>What OneDrive has declared, in one breath, for <see cref="HealthReport.Detail"/>.</summary>
        static string Pending(int moving, int waiting, SyncDiagnostics? d)
        {
            List<string> bits = [];
            // Parts are joined in order. BytesLeft set, two waiting files and an estimate of 90
            // seconds give bytes left, "2 files wait", then "about" the span, with a trailing ". "
            // so callers can append.
            if (d is { BytesLeft: > 0 })
                bits.Add(Words.Bytes(d.BytesLeft) + " left");
            if (waiting > 0)
                bits.Add(Words.Count(waiting, "file waits", "files wait"));
            if (d is { EstSeconds: > 0, BytesLeft: > 0 })
                bits.Add("about " + Words.Span(TimeSpan.FromSeconds(d.EstSeconds)));
            return bits.Count > 0 ? string.Join(", ", bits) + ". " : "";
        }

        /// <summary>
        /// Ends with a period, so Judge trims any trailing space after concatenation.
        /// </summary>
        static string Blocked(int n) => n == 0 ? "" : Words.Count(n, "item", "items") + " can never sync (see Attention).";
    }

    /// <summary>
    /// The automatic decision, and nothing else.
    /// </summary>
    public static class Watchdog
    {
        /// <summary>
        /// Why automatic action will not be taken, or <paramref name="busy"/> when nothing else
        /// holds it back.
        /// </summary>
        public static string? WhyNot(HealthReport h, MonitorSettings s, DateTime now, string? busy)
        {
            // Checks go from the report, to the setting, to the cooldown, and the first failing
            // one supplies the reason.
            if (h.State != HealthState.Stuck || !h.RestartHelps)
                return "not stuck";
            if (!s.AutoRestart)
                return "automatic restarts are off";

            // With RestartGapMinutes 30, a last restart at 10:00 and now 10:20, the restart is
            // refused.
            if (s.LastAutoRestart is { } last && now - last < TimeSpan.FromMinutes(s.RestartGapMinutes))
                return $"the last automatic restart was at {last:h:mm tt}";

            // A null result here means nothing holds the restart back.
            return busy;
        }
    }
}
