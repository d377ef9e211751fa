using BrameMex.AppKit.Licensing;
using StandInServers;
using Xunit;

namespace BrameMex.Tests.Licensing;

/// <summary>The license manager's jobs, against the license server stand-in, which refuses every license.</summary>
public sealed class LicenseManagerTests : IDisposable
{
    private readonly LicenseTestEnv _env = new();
    private readonly TestSigner _signer = new();

    public void Dispose()
    {
        _signer.Dispose();
        _env.Dispose();
    }

    [Fact]
    public void NewManager_IsUnregistered_AndAllowsOnlyTheUnregisteredRows()
    {
        // Without options the manager uses the built-in trust, which knows no test key.
        using var manager = new LicenseManager(LicenseTestEnv.Program);

        Assert.False(manager.State.IsRegistered);
        Assert.Null(manager.State.ProblemCode);
        Assert.Equal("unregistered", LicenseManager.Describe(manager.State));
        // Feedback of kind "bug" is open to unregistered users; "suggest" is not.
        Assert.True(manager.State.Allows(FeatureTable.ForFeedback("bug")));
        Assert.False(manager.State.Allows(FeatureTable.ForFeedback("suggest")));
        foreach (FeatureRow row in FeatureTable.Rows)
        {
            // A row is allowed exactly when it starts at the Unregistered tier.
            Assert.Equal(row.From == LicenseTier.Unregistered, manager.State.Allows(row.Feature));
        }
    }

    [Fact]
    public async Task StartRegistrationAndRestore_ComeBackWithTheServersRefusal_AndLeaveNoLicense()
    {
        using var manager = new LicenseManager(LicenseTestEnv.Program);

        var register = await Assert.ThrowsAsync<LicenseException>(() => manager.StartRegistration("Ann Example", "ann@example.com"));
        var restore = await Assert.ThrowsAsync<LicenseException>(() => manager.StartRestore("ann@example.com"));

        foreach (LicenseException refusal in new[] { register, restore })
        {
            Assert.Equal(LicenseServer.Refused, refusal.Code);
            Assert.Equal(LicenseServer.RefusedMessage, refusal.Message);
            // The refusal is final, not a passing failure that would be worth retrying.
            Assert.False(refusal.IsTransient);
        }
        Assert.Null(manager.PendingEmail);
        Assert.False(manager.Store.Exists);
        Assert.False(manager.State.IsRegistered);
    }

    [Fact]
    public async Task LoadFile_OfAFileThatIsNotALicense_IsRefused()
    {
        using var manager = new LicenseManager(LicenseTestEnv.Program);
        // Valid JSON without a license's shape, so it fails before any check runs.
        string path = _env.Write("copy.json", "{\"hello\": 1}"u8.ToArray());

        var ex = await Assert.ThrowsAsync<LicenseException>(() => manager.LoadFile(path));

        Assert.Equal("bad_license", ex.Code);
        Assert.Equal("This is not a BrameMex license file.", ex.Message);
        Assert.False(manager.Store.Exists);
        Assert.False(manager.State.IsRegistered);
    }

    // The built-in trust has no production root, and refuses a development license without the
    // development switch before any signature is read; with the switch, the unknown root fails.
    [Theory]
    [InlineData("prod", null, "no_root")]
    [InlineData("dev", null, "dev_not_allowed")]
    [InlineData("dev", "1", "issuer_signature")]
    public async Task LoadFile_OfALicenseSignedByAnUnknownRoot_IsRefusedWithTheChecksProblem(string environment, string? devSwitch, string code)
    {
        // Set through _env so Dispose puts the variable back; null clears it.
        _env.Set(LicensePaths.DevVariable, devSwitch);
        using var manager = new LicenseManager(LicenseTestEnv.Program);
        LicenseFile file = _signer.Sign(_signer.Certificate(environment), _signer.License(environment));
        string path = _env.Write("copy.json", file.ToBytes());

        var ex = await Assert.ThrowsAsync<LicenseException>(() => manager.LoadFile(path));

        // The check is rerun with the manager's own trust, so its problem text must match the
        // message the load reported.
        LicenseCheck check = file.Verify(manager.Trust);
        Assert.Equal(code, check.Code);
        Assert.Equal("bad_license", ex.Code);
        Assert.Equal(check.Problem, ex.Message);
        Assert.False(manager.Store.Exists);
        Assert.False(manager.State.IsRegistered);
    }

    // A license for another program passes the signature checks only with a trusted root, so the
    // test hands in its own trust; the file is stored, and the state says why it does not count.
    [Fact]
    public async Task LoadFile_OfALicenseForAnotherProgram_LeavesTheStateUnregistered()
    {
        using var manager = new LicenseManager(LicenseTestEnv.Program, new LicenseManagerOptions { Trust = _signer.Trust });
        string path = _env.Write("copy.json", _signer.Sign(_signer.Certificate(), _signer.License("dev", "other-program")).ToBytes());

        LicenseState state = await manager.LoadFile(path);

        Assert.False(state.IsRegistered);
        Assert.Equal("product", state.ProblemCode);
        Assert.Null(state.File);
        // Describe names the problem code of a stored license that does not count.
        Assert.Equal("unregistered (stored license not used: product)", LicenseManager.Describe(manager.State));
    }

    [Fact]
    public async Task StoredFile_ReplacedByHand_TakesEffectWhileWatching()
    {
        using var manager = new LicenseManager(LicenseTestEnv.Program);
        // Watching picks up hand edits to the store file, so the asserts below poll instead of
        // reloading.
        manager.StartWatching();
        // A prod certificate under the test root, which the built-in trust lacks, so it reads as
        // no_root.
        byte[] unknownRoot = _signer.Sign(_signer.Certificate("prod"), _signer.License("prod")).ToBytes();

        File.WriteAllText(manager.Store.FilePath, "not json");
        await Until(() => manager.State.ProblemCode == "unreadable");
        File.WriteAllBytes(manager.Store.FilePath, unknownRoot);
        await Until(() => manager.State.ProblemCode == "no_root");
        // Remove deletes the file and clears the problem it left.
        manager.Remove();

        Assert.False(manager.Store.Exists);
        Assert.Null(manager.State.ProblemCode);
        Assert.False(manager.State.IsRegistered);
    }

    [Fact]
    public void Reminders_FollowTheScheduleOverStartsAndDays()
    {
        // 10:00 local time, so adding whole days never crosses a date boundary in between.
        var now = new DateTimeOffset(new DateTime(2030, 3, 1, 10, 0, 0, DateTimeKind.Local));
        using var manager = new LicenseManager(LicenseTestEnv.Program, new LicenseManagerOptions
        {
            Clock = () => now,
            Reminder = new ReminderPolicy { FirstWindowDay = 3, EveryNthStart = 2 },
        });
        ReminderSchedule reminder = manager.Reminder;
        bool Due(bool busy = false) => reminder.Decide(manager.State, busy).Show;

        // The bar shows from the start, before the window is due.
        Assert.True(reminder.ShowsBar(manager.State));
        reminder.RecordStart();
        reminder.RecordStart();
        Assert.Equal("day 1; the window starts on day 3", reminder.Decide(manager.State, false).Reason);

        now = now.AddDays(2);
        ReminderInfo info = reminder.RecordStart();
        // Two days on, it is day 3; with no reminder shown yet, all 3 starts count since the
        // window.
        Assert.Equal((new DateOnly(2030, 3, 1), 3, 3, 3), (info.FirstStart, info.Day, info.Starts, info.StartsSinceWindow));
        // A busy program holds back a reminder that is otherwise due.
        Assert.False(Due(busy: true));
        Assert.True(Due());
        reminder.MarkShown();

        reminder.RecordStart();
        // MarkShown reset the count, so one start is not yet the 2 needed.
        Assert.Equal("1 of 2 starts since the last reminder", reminder.Decide(manager.State, false).Reason);
        reminder.RecordStart();
        // The second start meets EveryNthStart, but one reminder per day is the limit.
        Assert.Equal("already shown today", reminder.Decide(manager.State, false).Reason);

        now = now.AddDays(1);
        // A new day frees the window, and 2 starts have passed since it was shown.
        Assert.True(Due());
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times 50 ms (about 5 s), then asserts once more, so a timeout fails on
        // the condition itself.
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
