using BrameMex.OneDriveWatchdog.Engine;
using Stubs.OneDrive;
using Xunit;

namespace BrameMex.Tests.Engine;

public class MonitorServiceTests : EngineTest
{
    [Fact]
    public void A_confirmed_stall_is_restarted_once_and_a_crash_is_started_again()
    {
        // One second of confirmation instead of three minutes; QuietCheck as the program sets it from BRAMEMEX_ODW_QUIET.
        Environment.SetEnvironmentVariable("BRAMEMEX_ODW_CONFIRM", "1");
        QuietCheck.TestOverride = "no";
        OneDriveStandIn.Write(Root, "Personal", Folder("a.txt", "b.txt"));
        Fixer.TestActions.Clear();
        var settings = new MonitorSettings { AutoRestart = true, StartAfterCrash = true };
        using var service = new MonitorService(settings);
        // An hour on, OneDrive has written nothing to its log for an hour while it runs.
        DateTime now = DateTime.Now.AddHours(1);

        service.Once(now);
        Assert.Equal(HealthState.Stuck, service.Latest.Single().Health.State);
        Assert.Empty(Fixer.TestActions);
        service.Once(now.AddSeconds(2));
        Assert.Equal(["restart"], Fixer.TestActions);
        Assert.Equal((now.AddSeconds(2), true), (settings.LastAutoRestart, settings.FixHistory[0].ByItself));
        Assert.Contains("Restarted OneDrive", File.ReadAllText(MonitorInfo.SettingsPath));
        service.Once(now.AddSeconds(4));
        Assert.Equal(["restart"], Fixer.TestActions);

        File.Delete(Path.Combine(Root, "running"));
        service.Once(now.AddSeconds(6));
        service.Once(now.AddSeconds(8));
        Assert.Equal(["restart", "start"], Fixer.TestActions);
        QuietCheck.TestOverride = null;
    }
}
