using System.Windows;
using System.Windows.Threading;
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Licensing;
using BrameMex.AppKit.Wpf.Feedback;

namespace BrameMex.AppKit.Wpf.Licensing;

/// <summary>
/// Everything a program uses of licensing. It owns the <see cref="LicenseManager"/> and turns
/// its state into the window title and the "About" text. It keeps titles up to date while the
/// program runs, connects feedback to the license, and opens the licensing windows.
/// </summary>
public sealed class LicenseService : IFeedbackGate, IDisposable
{
    private readonly Dispatcher dispatcher;
    private bool started;
    private bool barClosed;

    public LicenseService(LicenseOptions options)
    {
        Options = options;
        // Taken at construction, so Changed always reaches handlers on this dispatcher even when
        // the manager raises it from a background thread; without an Application it falls back to
        // the dispatcher of the constructing thread.
        dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        var managerOptions = options.Manager ?? new LicenseManagerOptions();
        // A fresh options object, so Reminder and Log from LicenseOptions take precedence over
        // those in options.Manager while the caller's manager options stay untouched.
        Manager = new LicenseManager(options.Program, new LicenseManagerOptions
        {
            Trust = managerOptions.Trust,
            Store = managerOptions.Store,
            Local = managerOptions.Local,
            Client = managerOptions.Client,
            Clock = managerOptions.Clock,
            Reminder = options.Reminder ?? managerOptions.Reminder,
            Log = options.Log ?? managerOptions.Log,
        });

        // Marshalled with BeginInvoke because handlers such as the one in KeepTitle set
        // Window.Title, which only the window's own thread may do.
        Manager.Changed += (_, _) => dispatcher.BeginInvoke(() => Changed?.Invoke(this, EventArgs.Empty));
        Manager.StartWatching();
    }

    public LicenseOptions Options { get; }
    public LicenseManager Manager { get; }
    public LicenseState State => Manager.State;

    /// <summary>Raised when something a program would show has changed: the state, the text of the title, the text of the "About" window.</summary>
    public event EventHandler? Changed;

    /// <summary>The feedback service, once <see cref="Attach"/> was called.</summary>
    public FeedbackService? Feedback { get; private set; }

    internal void Log(string line)
        => Options.Log?.Invoke(line);

    // ----- the title and the "About" text -----------------------------------------

    /// <summary>What goes after the program's name in a title bar; empty when there is nothing to add.</summary>
    public string TitleText
        => State.TitleText;

    /// <summary>What the program's "About" window says about its license.</summary>
    public string AboutText
        => State.AboutText;

    /// <summary>The title a window should have: the given one with "- " and <see cref="TitleText"/> after it when there is anything to add.</summary>
    public string TitleFor(string baseTitle)
        => TitleText.Length == 0 ? baseTitle : baseTitle + " - " + TitleText;

    /// <summary>Keeps the title of <paramref name="window"/> up to date, from the <paramref name="baseTitle"/> it is given and the license.</summary>
    public void KeepTitle(Window window, Func<string> baseTitle)
    {
        window.Title = TitleFor(baseTitle());
        // Reads baseTitle again on each change, so a base title that changed meanwhile (a new
        // document name, say) is picked up too.
        void update(object? _, EventArgs __) => window.Title = TitleFor(baseTitle());
        Changed += update;
        // Unsubscribes on close; otherwise this service would keep the closed window alive and
        // keep setting its title.
        window.Closed += (_, _) => Changed -= update;
    }

    // ----- the reminder bar -------------------------------------------------------

    /// <summary>Whether the program should show its reminder bar now. <see cref="CloseBar"/> hides the bar for the rest of this run.</summary>
    public bool ShowsBar
        => !barClosed && Manager.Reminder.ShowsBar(State);

    /// <summary>Hides the reminder bar for the rest of this run of the program.</summary>
    public void CloseBar()
    {
        barClosed = true;
        // Raised directly, not through the dispatcher, so CloseBar is expected on the UI thread.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ----- feedback ---------------------------------------------------------------

    /// <summary>Connects feedback to the license: the feedback client sends the license along with each message, and this service decides what feedback may do.</summary>
    public void Attach(FeedbackService feedback)
    {
        Feedback = feedback;
        feedback.Gate = this;
        // Runs each time feedback is sent; returns null, so no license goes along, when the state
        // has no file or no license.
        feedback.Client.LicenseProvider = () =>
        {
            var state = State;
            if (state is null || state.File is null || state.License is null) return null;
            return new FeedbackLicense(state.File.ToJson(), state.License.Name, state.TierLabel.ToLowerInvariant());
        };
    }

    /// <summary>Whether the license allows the feedback feature named <paramref name="what"/>.</summary>
    public bool Allows(string what)
        => State.Allows(FeatureTable.ForFeedback(what));

    /// <summary>Shows the window that says why a feature is locked, or activates the one that is already open.</summary>
    public Window ShowLocked(string what)
    {
        // Only one locked-feature window at a time: an open one is reused and just gets the new
        // feature name.
        if (Application.Current?.Windows.OfType<LockedFeatureWindow>().FirstOrDefault() is { } existing)
        {
            existing.What = what;
            existing.Activate();
            return existing;
        }

        var window = new LockedFeatureWindow(this, what);
        Show(window);
        return window;
    }

    // ----- what the program does when it opens ------------------------------------

    /// <summary>Counts one start of the program, runs the activation and status checks in the background, and shows the reminder window when it is due. Does nothing after the first call.</summary>
    public void AtStart()
    {
        // Not thread-safe: the flag only guards repeat calls on the same thread.
        if (started) return;
        started = true;

        // Counted before the checks start, so the start count and day logged below already include
        // this run.
        var reminder = Manager.Reminder.RecordStart();
        Log($"license: {LicenseManager.Describe(State)}; start {reminder.Starts} of this program, day {reminder.Day}");

        // Network use follows the program's update-check setting; a missing setting means no
        // network.
        var network = Options.UpdateChecksOn?.Invoke() == true;
        // Fire and forget: the checks must not hold up the start, and any failure is only logged,
        // never thrown.
        _ = Task.Run(async () =>
        {
            try
            {
                await Manager.ActivateIfNeeded(network);
                var result = await Manager.StatusIfDue(network);
                // The routine results are not logged, to keep the log quiet on most starts.
                if (result != "off" && result != "not due" && result != "no license") Log($"license: status check: {result}");
            }
            catch (Exception ex)
            {
                Log($"license: the checks at start failed: {ex.Message}");
            }
        });

        // ApplicationIdle waits until the program has finished loading and rendering, so the owner
        // window is normally up when the reminder is decided.
        _ = dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => ShowReminderIfDue());
    }

    /// <summary>Shows the reminder window when it is due and the program's window is on a screen.</summary>
    public ReminderWindow? ShowReminderIfDue()
    {
        var decision = Manager.Reminder.Decide(State, Busy());
        if (!decision.Show) return null;
        var owner = OwnerWindow();
        if (owner is null || !LicenseTheme.OnAScreen(owner))
        {
            // Returns before MarkShown, so a reminder that could not be seen is still due next
            // time.
            Log("license: the reminder is due, but the program's window is not on a screen (a test or a picture run)");
            return null;
        }
        Log("license: reminder window, " + decision.Reason);
        Manager.Reminder.MarkShown();
        return OpenReminder();
    }

    /// <summary>Whether the program says it is busy; true when asking it fails.</summary>
    private bool Busy()
    {
        // A failing callback counts as busy, which holds the reminder back rather than
        // interrupting the user.
        try { return Options.IsBusy?.Invoke() == true; }
        catch (Exception) { return true; }
    }

    // ----- the windows ------------------------------------------------------------

    /// <summary>Opens the registration window, or activates an open one that is not done; with <paramref name="restore"/> it opens for restoring a registration.</summary>
    public RegisterWindow OpenRegister(bool restore = false)
    {
        // A finished registration window is ignored, so a new one opens instead of bringing a
        // "done" page back.
        if (Application.Current?.Windows.OfType<RegisterWindow>().FirstOrDefault(x => !x.IsDone) is { } existing)
        {
            existing.Activate();
            return existing;
        }
        var window = new RegisterWindow(this, restore);
        Show(window);
        return window;
    }

    /// <summary>Opens the license window, or activates the one that is already open.</summary>
    public LicenseWindow OpenLicense()
    {
        if (Application.Current?.Windows.OfType<LicenseWindow>().FirstOrDefault() is { } existing)
        {
            existing.Activate();
            return existing;
        }
        var window = new LicenseWindow(this);
        Show(window);
        return window;
    }

    /// <summary>Opens the reminder window, or activates the one that is already open.</summary>
    public ReminderWindow OpenReminder()
    {
        if (Application.Current?.Windows.OfType<ReminderWindow>().FirstOrDefault() is { } existing)
        {
            existing.Activate();
            return existing;
        }
        var window = new ReminderWindow(this);
        Show(window);
        return window;
    }

    /// <summary>Creates one of the named windows for a snapshot: register, register-code, register-done, restore, license, reminder or locked. Not shown.</summary>
    public Window CreateForSnapshot(string what)
    {
        // Each name maps to one window in one fixed state; an unknown name throws and lists the
        // accepted ones.
        Window window = what switch
        {
            "register" => RegisterWindow.Sample(this, "details"),
            "register-code" => RegisterWindow.Sample(this, "code"),
            "register-done" => RegisterWindow.Sample(this, "done"),
            "restore" => new RegisterWindow(this, restore: true),
            "license" => new LicenseWindow(this),
            "reminder" => new ReminderWindow(this),
            "locked" => new LockedFeatureWindow(this, "feature"),
            _ => throw new ArgumentException("register, register-code, register-done, restore, license, reminder or locked"),
        };
        Options.PrepareWindow?.Invoke(window);
        return window;
    }

    // ----- placing the windows on screen ------------------------------------------

    /// <summary>The window to show over: the one the options give, or <see cref="Application.MainWindow"/>.</summary>
    internal Window? OwnerWindow()
        => Options.Owner?.Invoke() ?? Application.Current?.MainWindow;

    /// <summary>Shows a window over the owner window when that is visible, or centered on the screen when it is not; when the owner is off every screen, the window is placed next to it without being activated.</summary>
    internal void Show(Window w)
    {
        var owner = OwnerWindow();
        // A window is never made its own owner, which WPF rejects; an owner that is hidden would
        // hide this window too, so it is centered on screen instead.
        if (owner is not null && owner.IsVisible && !ReferenceEquals(owner, w)) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // An owner that is visible yet off every screen, as in test or picture runs: the window
        // opens 40 pixels right of and below the owner, without taking the focus.
        var offScreen = owner is not null && owner.IsVisible && !LicenseTheme.OnAScreen(owner);
        if (offScreen)
        {
            w.ShowActivated = false;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = owner!.Left + 40;
            w.Top = owner.Top + 40;
        }

        // Called after the position is set, so PrepareWindow may still override it.
        Options.PrepareWindow?.Invoke(w);
        w.Show();
        if (!offScreen) w.Activate();
    }

    // ----- diagnostics ------------------------------------------------------------

    /// <summary>What the license and the reminder say about the program right now, for diagnostics.</summary>
    public Dictionary<string, object?> Describe()
    {
        var state = State;
        var info = Manager.Reminder.Info();
        var decision = Manager.Reminder.Decide(state, Busy());
        return new Dictionary<string, object?>
        {
            ["tier"] = state.Tier.ToString().ToLowerInvariant(),
            ["registered"] = state.IsRegistered,
            ["registeredTo"] = state.License?.Name,
            ["email"] = state.License?.Email,
            ["label"] = state.License?.Label,
            ["licenseId"] = state.License?.LicenseId,
            ["supporterUntil"] = state.License?.SupporterUntil?.ToString("yyyy-MM-dd"),
            ["supporterEnded"] = state.SupporterEnded,
            ["development"] = state.Development,
            ["issuer"] = state.Issuer?.KeyId,
            ["problemCode"] = state.ProblemCode,
            ["problem"] = state.Problem,
            ["title"] = state.TitleText,
            ["about"] = state.AboutText,
            ["feedbackFull"] = state.Allows(LicenseFeature.FeedbackFull),
            ["server"] = Manager.Client.Server.AbsoluteUri,
            ["testServer"] = LicensePaths.IsTestServer,
            ["devSwitch"] = LicensePaths.DevelopmentAllowed,
            ["testData"] = LicensePaths.IsTestData,
            ["licenseFile"] = Manager.Store.FilePath,
            ["installId"] = Manager.InstallId,
            ["pending"] = Manager.PendingMode,
            ["reminder"] = new Dictionary<string, object?>
            {
                ["bar"] = ShowsBar,
                ["barClosed"] = barClosed,
                ["day"] = info.Day,
                ["starts"] = info.Starts,
                ["startsSinceWindow"] = info.StartsSinceWindow,
                ["shownOn"] = info.ShownOn?.ToString("yyyy-MM-dd"),
                ["windowDue"] = decision.Show,
                ["window"] = decision.Reason,
            },
        };
    }

    // ----- diagnostic commands ----------------------------------------------------

    /// <summary>Answers a diagnostic command: license, licenseload, licenseclear, register, registercode or licensewindow.</summary>
    public async Task<object?> Remote(string command, string arg)
    {
        // Trimmed once here; licenseload additionally strips surrounding quotes from a path.
        arg = arg.Trim();
        switch (command.ToLowerInvariant())
        {
            case "license":
                return Describe();

            case "licenseload":
                if (arg.Length == 0) throw new ArgumentException("licenseload needs FILE");
                // Described first so that, on a failed load, the answer shows the state as it
                // stayed.
                var result = Describe();
                try
                {
                    await Manager.LoadFile(arg.Trim('"'));
                    result = Describe();
                    result["loaded"] = true;
                }
                catch (LicenseException ex)
                {
                    result["loaded"] = false;
                    result["error"] = ex.Code;
                    result["message"] = ex.Message;
                }
                return result;

            case "licenseclear":
                // Refused unless the data folder is a test folder, because Remove deletes the
                // license file.
                if (!LicensePaths.IsTestData) throw new InvalidOperationException("licenseclear works only with a test folder named by BRAMEMEX_LICENSE_DATA");
                Manager.Remove();
                return Describe();

            case "register":
                if (!LicensePaths.IsTestServer) throw new InvalidOperationException("register works only against a test server named by BRAMEMEX_LICENSE_URL");
                var at = arg.LastIndexOf(' ');
                if (at <= 0) throw new ArgumentException("register needs NAME EMAIL");
                var name = arg[..at].Trim();
                var email = arg[(at + 1)..].Trim();
                try
                {
                    await Manager.StartRegistration(name, email);
                    return new Dictionary<string, object?> { ["sent"] = true, ["email"] = email };
                }
                catch (LicenseException ex)
                {
                    return new Dictionary<string, object?> { ["sent"] = false, ["error"] = ex.Code, ["message"] = ex.Message };
                }

            case "registercode":
                if (!LicensePaths.IsTestServer) throw new InvalidOperationException("registercode works only against a test server named by BRAMEMEX_LICENSE_URL");
                try
                {
                    await Manager.FinishWithCode(arg);
                    return Describe();
                }
                catch (LicenseException ex)
                {
                    var answer = Describe();
                    answer["error"] = ex.Code;
                    answer["message"] = ex.Message;
                    return answer;
                }

            case "licensewindow":
                // An empty argument opens the license window.
                Window window = arg.ToLowerInvariant() switch
                {
                    "" or "license" => OpenLicense(),
                    "register" => OpenRegister(),
                    "restore" => OpenRegister(restore: true),
                    "reminder" => OpenReminder(),
                    "locked" => ShowLocked("feature"),
                    _ => throw new ArgumentException("licensewindow needs register, restore, license, reminder or locked"),
                };
                // Answers with the window's title, which also shows the license's title text.
                return new Dictionary<string, object?> { ["window"] = window.Title };

            default:
                throw new ArgumentException("not a licensing command: " + command);
        }
    }

    public void Dispose()
        => Manager.Dispose();
}
