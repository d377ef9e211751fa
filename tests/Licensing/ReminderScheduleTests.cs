using System.Text.Json.Nodes;
using BrameMex.AppKit.Licensing;
using Xunit;

namespace BrameMex.Tests.Licensing;

/// <summary>The reminder schedule's rules, and the local state (state.json) they are kept in.</summary>
public sealed class ReminderScheduleTests : IDisposable
{
    private readonly LicenseTestEnv _env = new();
    /// <summary>
    /// 23:30 local time, so one hour later falls on the next local date.
    /// </summary>
    private DateTimeOffset _now = new(new DateTime(2030, 3, 1, 23, 30, 0, DateTimeKind.Local));

    public void Dispose() => _env.Dispose();

    private ReminderSchedule Schedule(string programId, ReminderPolicy? policy = null) =>
        new(new LicenseLocalState(), programId, policy ?? new ReminderPolicy { FirstWindowDay = 1, EveryNthStart = 1 }, () => _now);

    [Fact]
    public void RecordStart_KeepsTheFirstDay_AndCountsDaysByLocalDate()
    {
        ReminderSchedule schedule = Schedule("a");
        schedule.RecordStart();
        _now = _now.AddHours(1);

        ReminderInfo info = schedule.RecordStart();

        // Only an hour has passed, yet it counts as day 2 because the local date changed.
        Assert.Equal((new DateOnly(2030, 3, 1), 2, 2, 2), (info.FirstStart, info.Day, info.Starts, info.StartsSinceWindow));
    }

    [Fact]
    public void MarkShown_UsesUpTheDayForEveryProgram()
    {
        // Both schedules keep their data in the same state.json in the data folder.
        ReminderSchedule a = Schedule("a"), b = Schedule("b");
        a.RecordStart();
        b.RecordStart();

        a.MarkShown();

        // Showing resets a's start count; b keeps its count but loses the day.
        Assert.Equal(0, a.Info().StartsSinceWindow);
        Assert.Equal(1, b.Info().StartsSinceWindow);
        Assert.Equal("already shown today", b.Decide(LicenseState.Unregistered(null, null), busy: false).Reason);
    }

    [Theory]
    [InlineData(true, true, true, "due: day 1, 1 starts since the last reminder")]
    [InlineData(true, false, false, "the reminder window is switched off")]
    [InlineData(false, true, true, "due: day 1, 1 starts since the last reminder")]
    public void Decide_AndShowsBar_FollowThePolicy(bool bar, bool window, bool shows, string reason)
    {
        LicenseState state = LicenseState.Unregistered(null, null);
        ReminderSchedule schedule = Schedule("a", new ReminderPolicy { Bar = bar, Window = window, FirstWindowDay = 1, EveryNthStart = 1 });
        schedule.RecordStart();

        ReminderDecision decision = schedule.Decide(state, busy: false);

        Assert.Equal((shows, reason), (decision.Show, decision.Reason));
        Assert.Equal(bar, schedule.ShowsBar(state));
    }

    [Fact]
    public void DamagedState_ReadsAsEmpty_AndTheNextUpdateReplacesIt()
    {
        var local = new LicenseLocalState();
        // A state file that does not parse.
        File.WriteAllText(local.FilePath, "{ not json");

        Assert.Empty(local.Read());
        ReminderInfo info = Schedule("a").RecordStart();

        Assert.Equal((1, null), (info.Starts, info.ShownOn));
        // The rewritten file parses again and holds the new count.
        Assert.Equal(1, LicenseLocalState.Int(JsonNode.Parse(File.ReadAllText(local.FilePath))!["programs"]!["a"]!["starts"]));
    }

    [Fact]
    public void WrongTypedSections_AreStartedAfresh()
    {
        // programs.a and reminderShownOn have the wrong JSON types; both are replaced rather than
        // read.
        File.WriteAllText(new LicenseLocalState().FilePath, "{\"programs\": {\"a\": 5}, \"reminderShownOn\": 7}");

        ReminderInfo info = Schedule("a").RecordStart();

        Assert.Equal((1, 1, null), (info.Starts, info.StartsSinceWindow, info.ShownOn));
    }

    [Fact]
    public void InstallId_IsMadeOnce_AndKept()
    {
        string id = new LicenseLocalState().InstallId;

        Assert.Matches("^[0-9a-f]{32}$", id);
        // A second instance reads the id back from the file instead of making a new one.
        Assert.Equal(id, new LicenseLocalState().InstallId);
        using var manager = new LicenseManager(LicenseTestEnv.Program);
        Assert.Equal(id, manager.InstallId);
    }

    [Fact]
    public void Updates_FromManyThreads_LoseNothing()
    {
        // Two instances over the same file: the count reaches 40 only if updates from different
        // instances never overwrite one another.
        LicenseLocalState[] states = [new(), new()];

        Parallel.For(0, 40, i => states[i % 2].Update(root => root["n"] = LicenseLocalState.Int(root["n"]) + 1));

        Assert.Equal(40, LicenseLocalState.Int(new LicenseLocalState().Read()["n"]));
    }
}
