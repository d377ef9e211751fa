using BrameMex.AppKit.Setup;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class SetupFixAllTests
{
    static SetupItem Row(string id, SetupStatus status, string? action, string? action2 = null) =>
        new(id, SetupGroup.Required, status, id, "",
            action == null ? null : new SetupFix("fix " + id, null, action),
            action2 == null ? null : new SetupFix("fix2 " + id, null, action2));

    [Fact]
    public void Plan_follows_the_work_order_once_per_action_over_open_rows_only()
    {
        var items = new List<SetupItem>
        {
            Row("restart", SetupStatus.Update, SetupFixAll.RestartAction),
            Row("ffmpeg", SetupStatus.Missing, "install:ffmpeg"),
            Row("libs", SetupStatus.Missing, "install:libs"),
            Row("again", SetupStatus.Off, "install:ffmpeg"),                 // same action: one step
            Row("fine", SetupStatus.Ok, "install:fine"),                     // not open: no step
            Row("second", SetupStatus.Missing, "unknown", "settings"),       // its second fix matches
            Row("person", SetupStatus.Critical, null),                       // no fix: needs a person
        };
        var order = new[] { "settings", "install:", SetupFixAll.RestartAction };

        var plan = SetupFixAll.Plan(items, order);
        // Nothing tried yet: the restart still waits for a person, as does the row with no fix.
        var forYou = SetupFixAll.ForYou(items, order, tried: new List<string>()).Select(i => i.Id).ToList();

        Assert.Equal(["settings", "install:ffmpeg", "install:libs", SetupFixAll.RestartAction], plan.Select(s => s.Fix.Action));
        Assert.Equal("fix2 second", plan[0].Fix.Label);
        Assert.Contains("restart", forYou);
        Assert.Contains("person", forYou);
        Assert.DoesNotContain("ffmpeg", forYou);
    }
}
