/*
 * Writes a three-entry file, then checks that Load orders the versions numerically with the newest
 * first, and that ToShow picks what came after the last seen version.
 */
using BrameMex.AppKit.Updates;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class WhatsNewTests
{
    [Fact]
    public void Load_sorts_newest_first_and_ToShow_gives_what_came_since_the_last_seen()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("appkit-whatsnew").FullName, WhatsNew.FileName);
        File.WriteAllText(path, """
            [ {"version": "1.9", "items": ["nine"]},
              {"version": "1.10", "date": "2026-10-01", "items": ["ten", ""]},
              {"version": "1.11", "items": ["not out yet"]} ]
            """);

        var all = WhatsNew.Load(path);
        var show = WhatsNew.ToShow(all, "1.9", "1.10", settingsExisted: true);

        // As text "1.9" would sort highest; compared by number, 1.11 comes first and 1.9 last.
        Assert.Equal(["1.11", "1.10", "1.9"], all.Select(e => e.Version));
        // With 1.9 seen and 1.10 running, only 1.10 is shown: 1.11 is newer than the running
        // version, and 1.10's empty item is dropped.
        Assert.Equal(["ten"], Assert.Single(show).Items);
        // With no settings file before and no version seen, nothing is shown.
        Assert.Empty(WhatsNew.ToShow(all, null!, "1.10", settingsExisted: false));
    }
}
