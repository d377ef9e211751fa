/*
 * Drives FirstStartRun over a SetupFixAllJob whose check lists four rows and whose fixer succeeds
 * for install:a but fails install:b with a message. Changed copies every row's state each time it
 * fires, so the test sees the waiting and running states as well as the final ones.
 */
using BrameMex.AppKit.Setup;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class FirstStartRunTests
{
    [Fact]
    public async Task Rows_go_from_waiting_through_running_to_done_or_failed()
    {
        Environment.SetEnvironmentVariable(InstallCount.DataVariable, null);
        // With no data folder and testCopy set, install counting is off, so the run asks no
        // question.
        InstallCount.Enable(testCopy: true);    // no install-count question in this run
        var fixedOnes = new HashSet<string>();
        // The check reports row a as Ok once its action is recorded as fixed, so any check after
        // that fix sees the row closed.
        var job = new SetupFixAllJob(["install:", SetupFixAll.RestartAction],
            () => Task.FromResult(new List<SetupItem>
            {
                new("a", SetupGroup.Required, fixedOnes.Contains("install:a") ? SetupStatus.Ok : SetupStatus.Missing, "A", "", new SetupFix("Install A", null, "install:a")),
                new("b", SetupGroup.Required, SetupStatus.Missing, "B", "", new SetupFix("Install B", null, "install:b")),
                new("restart", SetupGroup.Updates, SetupStatus.Update, "Restart", "", new SetupFix("Restart", null, SetupFixAll.RestartAction)),
                new("manual", SetupGroup.Optional, SetupStatus.Needed, "Manual", "", new SetupFix("Open the page", "https://example.invalid/")),
            }),
            (step, _) =>
            {
                // A non-null string is the failure text; null means the step worked.
                if (step.Fix.Action == "install:b") return Task.FromResult<string>("no network");
                fixedOnes.Add(step.Fix.Action!);
                return Task.FromResult<string>(null!);
            });
        var run = new FirstStartRun("Test", job);
        var seen = new List<(string, FirstStartState)>();
        run.Changed += () => seen.AddRange(run.Rows.Select(r => (r.Action, r.State)));

        await run.Run();

        Assert.Contains(("install:a", FirstStartState.Waiting), seen);
        Assert.Contains(("install:a", FirstStartState.Running), seen);
        Assert.Equal(FirstStartState.Done, run.Rows.Single(r => r.Action == "install:a").State);
        var b = run.Rows.Single(r => r.Action == "install:b");
        // The fixer's message becomes the row's Detail, while its StateText reads "did not
        // finish".
        Assert.Equal((FirstStartState.Failed, "no network", "did not finish"), (b.State, b.Detail, b.StateText));
        Assert.DoesNotContain(run.Rows, r => r.Action == SetupFixAll.RestartAction);   // left out on a first start
        // The manual row has only a link and no action, so it is the single item left for a
        // person. The restart row is neither run nor listed.
        Assert.Equal(["manual"], run.ForYou.Select(i => i.Id));
        Assert.True(run.Finished && run.NeedsPerson);
        // One failed part and one item for a person give this summary.
        Assert.Equal("One part did not finish. One thing needs you.", run.Summary);
    }
}
