/*
 * Unit tests for the watchdog engine's rules: how Health.Judge turns one account snapshot into a
 * health state, when Watchdog.WhyNot lets an automatic restart go ahead, how Treemap.Layout places
 * boxes, and which names FolderScan reports. The first three build their input in memory against
 * the fixed clock Now. The FolderScan test builds a real folder tree in the temp folder and
 * deletes it afterwards.
 */
using Xunit;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.Tests.Engine;

public class RuleTests
{
    /// <summary>
    /// A fixed clock, passed as "now" to Judge and WhyNot, so results do not depend on when the
    /// tests run; every timestamp below is an offset from it.
    /// </summary>
    static readonly DateTime Now = new(2025, 3, 4, 12, 0, 0);

    /// <summary>
    /// Each situation changes only a few fields of one snapshot. For example, "silent log" moves
    /// the last log entry to 20 minutes ago, past the 15-minute span given to Judge, and expects
    /// Stuck. Stuck is the only state where a restart is expected to help.
    /// </summary>
    [Theory]
    [InlineData("no log", HealthState.Unknown, false)]
    [InlineData("not running", HealthState.NotRunning, false)]
    [InlineData("silent log", HealthState.Stuck, true)]
    [InlineData("nothing moves", HealthState.Stuck, true)]
    [InlineData("server says wait", HealthState.Slowed, false)]
    [InlineData("moving", HealthState.Working, false)]
    [InlineData("cannot sync", HealthState.NeedsAttention, false)]
    [InlineData("idle", HealthState.UpToDate, false)]
    public void Judge_gives_each_state(string situation, HealthState state, bool restartHelps)
    {
        // Builds one upload transfer in the given state whose Since and Last are both 30 minutes
        // old, twice the 15-minute span given to Judge.
        Transfer T(TransferState s) => new() { Id = "transfer-1", Name = "a.txt", Direction = Direction.Up, State = s, Since = Now.AddMinutes(-30), Last = Now.AddMinutes(-30) };
        // With no situation matched, the log is found, the process runs, the last entry is 10
        // seconds old, there are no transfers or problems and the speed is zero; the "idle" row
        // expects UpToDate from exactly this.
        var snap = new AccountSnapshot
        {
            Account = new OneDriveAccount { Id = "Personal" },
            LogFound = situation != "no log",
            Running = situation != "not running",
            Started = Now.AddHours(-2),
            LastLogEntry = situation == "silent log" ? Now.AddMinutes(-20) : Now.AddSeconds(-10),
            LastProgress = situation == "moving" ? Now : Now.AddMinutes(-30),
            ThrottledUntil = situation == "server says wait" ? Now.AddMinutes(5) : null,
            UpSpeed = situation == "moving" ? 2_000_000 : 0,
            Transfers = situation switch
            {
                "nothing moves" or "server says wait" => [T(TransferState.Queued)],
                "moving" => [T(TransferState.Moving)],
                _ => [],
            },
            Problems = situation == "cannot sync" ? [new ProblemItem { Path = "/x/b.txt", CannotSync = true, Reason = "bad name" }] : [],
        };
        HealthReport h = Health.Judge(snap, TimeSpan.FromMinutes(15), Now);
        Assert.Equal(state, h.State);
        Assert.Equal(restartHelps, h.RestartHelps);
    }

    /// <summary>
    /// Each row blocks the restart for one reason. Only the last row expects null: the account is
    /// stuck, restarts are on, nothing is busy, and the last restart was 90 minutes ago against the
    /// 60-minute gap. In the third row, 10 minutes is inside that gap.
    /// </summary>
    [Theory]
    [InlineData(HealthState.Working, true, null, null, "not stuck")]
    [InlineData(HealthState.Stuck, false, null, null, "automatic restarts are off")]
    [InlineData(HealthState.Stuck, true, 10, null, "the last automatic restart was at")]
    [InlineData(HealthState.Stuck, true, null, "busy", "busy")]
    [InlineData(HealthState.Stuck, true, 90, null, null)]
    public void WhyNot_is_null_only_when_a_restart_may_go_ahead(HealthState state, bool auto, int? minutesSinceLast, string? busy, string? why)
    {
        // The "?? 0" only gives null rows a value to construct with; the next line clears it, so
        // null means no automatic restart was ever recorded.
        var settings = new MonitorSettings { AutoRestart = auto, RestartGapMinutes = 60, LastAutoRestart = Now.AddMinutes(-minutesSinceLast ?? 0) };
        if (minutesSinceLast is null) settings.LastAutoRestart = null;
        // RestartHelps is always true here, so only the state, the settings and the busy text
        // vary. Only the start of the reason is compared, because it can go on with details such
        // as the time.
        string? reason = Watchdog.WhyNot(new HealthReport(state, "", "", RestartHelps: true), settings, Now, busy);
        if (why is null) Assert.Null(reason);
        else Assert.StartsWith(why, reason);
    }

    [Fact]
    public void Treemap_areas_follow_the_values_and_stay_inside()
    {
        // The sizes add up to 24, the same as the 6 by 4 area, so each box's area must equal its
        // value to 6 decimal places.
        double[] sizes = [6, 6, 4, 3, 2, 2, 1];
        var area = new Treemap.Box(10, 20, 6, 4);
        Treemap.Box[] boxes = Treemap.Layout(sizes, area);
        for (int i = 0; i < sizes.Length; i++)
        {
            Assert.Equal(sizes[i], boxes[i].W * boxes[i].H, 6);
            // Each box must lie inside x 10 to 16 and y 20 to 24, with 1e-9 allowed for rounding.
            Assert.True(boxes[i].X >= 10 - 1e-9 && boxes[i].Y >= 20 - 1e-9 && boxes[i].X + boxes[i].W <= 16 + 1e-9 && boxes[i].Y + boxes[i].H <= 24 + 1e-9);
            // Two boxes overlap only when their ranges overlap on both axes; the tolerance lets
            // neighbouring boxes share an edge.
            for (int k = 0; k < i; k++)
                Assert.False(boxes[i].X < boxes[k].X + boxes[k].W - 1e-9 && boxes[k].X < boxes[i].X + boxes[i].W - 1e-9
                          && boxes[i].Y < boxes[k].Y + boxes[k].H - 1e-9 && boxes[k].Y < boxes[i].Y + boxes[i].H - 1e-9, $"{i} overlaps {k}");
        }
        // Values that add up to zero must give default (all-zero) boxes.
        Assert.All(Treemap.Layout([0, 0], area), b => Assert.Equal(default, b));
    }

    [Fact]
    public void FolderScan_finds_the_names_OneDrive_refuses_and_walks_into_folders()
    {
        // A fresh temp tree for each run; the finally block removes it even when an assertion
        // fails.
        string root = Directory.CreateTempSubdirectory("odw-scan-").FullName;
        try
        {
            // "sub/" entries make a nested folder through the CreateDirectory call. "~$file",
            // "desktop.ini", "ok.txt" and "sub/fine.txt" must not be reported, since the expected
            // dictionary is compared whole; the ~$ rule is expected only for the folder "~$dir".
            foreach (string f in new[] { "CON", "CON.txt", "dot.", "space ", "q?x", "~$file", "desktop.ini", "ok.txt", "sub/AUX", "sub/fine.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f))!);
                File.WriteAllText(Path.Combine(root, f), "x");
            }
            Directory.CreateDirectory(Path.Combine(root, "~$dir"));
            var walked = new List<string>();
            // The callback records each folder the scan reports. Findings are keyed by path
            // relative to root, so the comparison does not depend on where the temp folder is.
            var found = FolderScan.Run([root], (n, folder) => walked.Add(folder), CancellationToken.None)
                .ToDictionary(h => Path.GetRelativePath(root, h.Path), h => h.Why);
            Assert.Equal(new Dictionary<string, string>
            {
                ["CON"] = "A name Windows keeps for itself",
                ["CON.txt"] = "A name Windows keeps for itself",
                ["dot."] = "A name that ends with a space or a dot",
                ["space "] = "A name that ends with a space or a dot",
                ["q?x"] = "A name with a character OneDrive refuses",
                ["~$dir"] = "A folder name that starts with ~$",
                [Path.Combine("sub", "AUX")] = "A name Windows keeps for itself",
            }, found);
            // The last callback passes an empty folder name.
            Assert.Equal("", walked[^1]);
        }
        finally { Directory.Delete(root, true); }
    }
}
