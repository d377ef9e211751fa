/*
 * Runs a command-line front end: the first argument without a leading dash picks a subcommand, and
 * an optional --account option narrows the OneDrive accounts it works on. The status and watch
 * commands build an AccountMonitor per account, call Tick on each, and pass each snapshot through
 * Health.Judge before printing. Status prints once, as text or JSON, while watch repeats once per
 * second and prints only feed entries added since its previous pass. The other commands call
 * SyncDb, FolderScan, WhoHasIt, LinkInfo or Fixer directly and return an exit code.
 */
using System.Text.Json;

using BrameMex.OneDriveWatchdog.Engine;

internal class Program
{
  private static int Main(string[] args)
  {
    bool json = args.Contains("--json");
    // With no positional argument the command is "help", which prints usage and returns 0; an
    // unrecognised word prints the same usage but returns 2.
    string cmd = args.FirstOrDefault(a => !a.StartsWith('-')) ?? "help";
    // Only StuckMinutes is read below; int.Parse throws if --stuck is not a whole number.
    var settings = new MonitorSettings
    {
      AutoRestart = false,
      StuckMinutes = int.Parse(Arg(args, "stuck", "15"))
    };

    // Arg falls back to each account's own Id, so without --account every account matches; with it
    // the match ignores case, so --account=business1 keeps Business1. If nothing matches, each
    // command prints no account lines.
    var all = OneDriveAccount.All()
      .Where(a => Arg(args, "account", a.Id).Equals(a.Id, StringComparison.OrdinalIgnoreCase)).ToList();

    Console.OutputEncoding = System.Text.Encoding.UTF8;
    switch (cmd)
    {
      case "status":
      case "watch":
      {
        // An empty --now= counts as absent; when set, the same fixed time goes to Tick and Judge
        // on every pass.
        DateTime? now = Arg(args, "now", null) is string d && d.Length > 0
          ? DateTime.Parse(d) : null;
        var monitors = all.Select(a => new AccountMonitor(a)).ToList();
        // Watch makes --seconds passes (default 30), each followed by a one-second sleep; status
        // makes one pass and returns before sleeping.
        int ticks = cmd == "watch" ? int.Parse(Arg(args, "seconds", "30")) : 1;
        // Maps each account Id to the FeedCount already printed for it.
        var seen = new Dictionary<string, long>();
        for (int i = 0; i < ticks; i++)
        {
          var snaps = monitors.Select(m => m.Tick(now ?? DateTime.Now)).ToList();
          foreach (var s in snaps)
          {
            // Judge gets the stuck threshold from --stuck, 15 minutes by default.
            s.Health = Health.Judge(s, TimeSpan.FromMinutes(settings.StuckMinutes), now ?? DateTime.Now);
          }
          if (cmd == "status")
          {
            if (json)
              Console.WriteLine(JsonSerializer.Serialize(snaps.Select(s => new
              {
                account = s.Account.Id,
                health = s.Health.State.ToString(),
                headline = s.Health.Headline,
                detail = s.Health.Detail,
                restartHelps = s.Health.RestartHelps,
                running = s.Running, pid = s.Pid,
                upSpeed = s.UpSpeed, downSpeed = s.DownSpeed,
                uploadedToday = s.UploadedToday, downloadedToday = s.DownloadedToday,
                bytesUpToday = s.BytesUpToday,
                lastProgress = s.LastProgress, lastLogEntry = s.LastLogEntry,
                throttledUntil = s.ThrottledUntil, throttleReason = s.ThrottleReason,
                namesReadable = s.NamesReadable,
                transfers = s.Transfers.Select(t => new
                {
                  name = t.Name, path = t.Path, direction = t.Direction.ToString(),
                  state = t.State.ToString(), size = t.Size, done = t.Done,
                  note = t.Note, attempts = t.Attempts, speed = t.Speed, id = t.Id
                }),
                problems = s.Problems.Select(p => new
                {
                  path = p.Path, cannotSync = p.CannotSync, reason = p.Reason,
                  attempts = p.Attempts, code = p.Code, nextTry = p.NextTry
                }),
                recentFeed = s.Feed.Take(20).Select(f => f.Text),
                localChangesLeft = s.LocalChangesLeft,
                activity = s.Activity
              })));
            else
              foreach (var s in snaps)
              {
                Console.WriteLine($"{s.Account.Id}  {s.Account.Title}  {s.Account.Folder}");
                Console.WriteLine($"   {s.Health.State}: {s.Health.Headline}. {s.Health.Detail}");
                Console.WriteLine($"   process {s.Pid}, {Words.Bytes(s.Memory)}, last log entry {s.LastLogEntry:HH:mm:ss}, last progress {s.LastProgress:HH:mm:ss}, activity: {s.Activity}");
                Console.WriteLine($"   today: {s.UploadedToday:N0} uploaded ({Words.Bytes(s.BytesUpToday)}), {s.DownloadedToday:N0} downloaded ({Words.Bytes(s.BytesDownToday)})");
                foreach (var t in s.Transfers.Take(15))
                  Console.WriteLine($"   {t.Direction,-4} {t.State,-10} {Words.Bytes(t.Done)} of {Words.Bytes(t.Size)}  {t.Name}  {t.Note}");
                foreach (var p in s.Problems.Take(15))
                  Console.WriteLine($"   PROBLEM {(p.CannotSync ? "cannot sync" : "in use")} x{p.Attempts}  {p.Path}: {p.Reason}");
                foreach (var f in s.Feed.Take(12))
                  Console.WriteLine($"   {f.Time:HH:mm:ss} {f.Text}");
              }
            return 0;
          }
          else
          {
            foreach (var s in snaps)
            {
              // On the first pass the fallback is the current FeedCount, so the difference is zero
              // and older entries are not replayed.
              long prev = seen.GetValueOrDefault(s.Account.Id, s.FeedCount);
              // The count of new entries is capped at 200, taken from the front of Feed and
              // reversed before printing; for example prev 40 and FeedCount 43 print three
              // entries.
              foreach (var f in s.Feed.Take((int)Math.Min(200, s.FeedCount - prev)).Reverse())
                Console.WriteLine($"{f.Time:HH:mm:ss} {s.Account.Id,-10} {f.Level,-4} {f.Text}");
              seen[s.Account.Id] = s.FeedCount;
              // Prints the health line on passes 0, 5, 10 and so on, roughly every five seconds.
              if (i % 5 == 0)
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {s.Account.Id,-10} [{s.Health.State}] {s.Health.Headline} | {s.Health.Detail}");
            }
          }
          Thread.Sleep(1000);
        }
        return 0;
      }
      case "summary":
        foreach (var account in all)
          Console.WriteLine($"{account.Id}: {JsonSerializer.Serialize(SyncDb.Summary(account))}");
        return 0;

      case "libraries":
        foreach (var account in all)
          foreach (var l in SyncDb.Libraries(account))
            Console.WriteLine($"{account.Id}  {Words.Bytes(l.Bytes),10}  {l.Files,9:N0}  {l.Name}  {l.Path}");
        return 0;

      case "recent":
        foreach (var account in all)
          foreach (var r in SyncDb.Recent(account, 20))
            Console.WriteLine($"{r.Time:MM-dd HH:mm:ss}  {r.Path}  {r.What}");
        return 0;

      case "errors":
        foreach (var account in all)
        {
          foreach (var e in SyncDb.Errors(account))
            Console.WriteLine($"{account.Id}  {e.Last:MM-dd HH:mm}  {e.Count,6}  {e.What}: {e.Meaning}");
          foreach (var t in SyncDb.Throttles(account).Take(10))
            Console.WriteLine($"{account.Id}  {t.Start:MM-dd HH:mm:ss}  wait {t.Seconds} s  {t.Reason}");
        }
        return 0;

      case "files":
        foreach (var account in all)
          foreach (var f in SyncDb.Files(account, Arg(args, "name", ""), args.Contains("--problems"), 30))
            Console.WriteLine($"{f.State,-16} {Words.Bytes(f.Size),10}  {f.Folder}\\{f.Name}");
        return 0;

      case "tree":
        foreach (var account in all)
          foreach (var library in SyncDb.Libraries(account).Take(1))
          {
            var node = SyncDb.Tree(account, library);
            Console.WriteLine($"{node.Name}  {Words.Bytes(node.Bytes)}  {node.Files:N0} files");
            foreach (var child in node.Children.Take(8))
              Console.WriteLine($"   {Words.Bytes(child.Bytes),10}  {child.Path}");
          }
        return 0;

      case "scan":
      {
        // Positional arguments after the command word are the folders to scan; with none, each
        // account's mount paths plus its own folder are scanned.
        var wanted = args.Where(a => !a.StartsWith('-')).Skip(1).ToList();
        if (wanted.Count == 0)
          wanted = all.SelectMany(a => SyncDb.Mounts(a).Select(m => m.Path).Append(a.Folder)).ToList();
        var started = DateTime.Now;
        long progress = 0;
        // The callback keeps only the latest count, which goes to standard error so standard
        // output holds just the hits.
        foreach (var hit in FolderScan.Run(wanted, (n, p) => progress = n, CancellationToken.None))
          Console.WriteLine($"{hit.Why}: {hit.Path}");
        Console.Error.WriteLine($"{progress:N0} items in {(DateTime.Now - started).TotalSeconds:0} s");
        return 0;
      }

      case "who":
        // Who, link and removelink take the last argument as the path; with only the command word
        // given, that argument is the command itself.
        foreach (var (pid, name) in WhoHasIt.Find(args.Last()))
          Console.WriteLine($"{pid}  {name}");
        return 0;

      case "link":
        Console.WriteLine(LinkInfo.Kind(args.Last()) ?? "not a link");
        return 0;

      case "removelink":
      {
        var (ok, msg) = Fixer.RemoveLink(args.Last());
        Console.WriteLine(msg);
        // Returns 1 when Fixer reports failure, so scripts can check the exit code.
        return ok ? 0 : 1;
      }

      default:
        Console.WriteLine("OneDrive Watchdog by BrameMex " + MonitorInfo.Full +
          "\n\n" +
          "status [--json] | watch [--seconds=30] | summary | libraries | recent | errors | files [--name=X] [--problems] | tree | scan [FOLDER] | who FILE | link FILE\n" +
          "--account=Business1   one account only");
        return cmd == "help" ? 0 : 2;
    }
  }

  /// <summary>
  /// Finds the first argument starting with "--name=" (case-sensitive) and slices off that prefix,
  /// whose length is name.Length plus three for the two dashes and the equals sign; "--stuck=20"
  /// yields "20". Absent options return the fallback.
  /// </summary>
  internal static string? Arg(string[] args, string name, string? fallback) =>
    args.FirstOrDefault(x => x.StartsWith("--" + name + "=", StringComparison.Ordinal))?[(name.Length + 3)..] ?? fallback;
}
