using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BrameMex.OneDriveWatchdog.Engine;
using BrameMex.OneDriveWatchdog.Services;

namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// Owns the running state of this copy: the monitor, the tray icon, the
/// control pipe and the main window. Started once per user session.
/// </summary>
public sealed class AppHost : IDisposable
{
    public const string DefaultPipe = "BrameMex.OneDriveWatchdog.Control";

    private readonly string[] _args;
    private Mutex? _single;
    private TrayIcon? _tray;
    private ControlServer? _control;
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private readonly Dictionary<string, HealthState> _lastStates = new(StringComparer.OrdinalIgnoreCase);

    public static bool TestMode => MonitorInfo.TestMode;

    /// <summary>What this copy has done, for the test reports.</summary>
    public List<string> Events { get; } = new();

    public AppHost(string[] args)
    {
        _args = args;
        string? pipe = Environment.GetEnvironmentVariable("BRAMEMEX_ODW_PIPE");
        PipeName = string.IsNullOrEmpty(pipe) ? DefaultPipe : pipe;
        if (TestMode)
        {
            string? quiet = Environment.GetEnvironmentVariable("BRAMEMEX_ODW_QUIET");
            if (!string.IsNullOrEmpty(quiet)) QuietCheck.TestOverride = quiet;
        }

        Settings = MonitorSettings.Load();
        Monitor = new MonitorService(Settings);
        WhatsNewAll = AppKit.Updates.WhatsNew.Load(AppKit.Updates.WhatsNew.PathHere);
        Updater = new AppKit.Updates.AppUpdater(AppKit.Updates.AppUpdater.FeedFor(null, MonitorInfo.UpdateFeed), AppLog.Write);

        Feedback = new AppKit.Wpf.Feedback.FeedbackService(new AppKit.Wpf.Feedback.FeedbackOptions
        {
            Program = new AppKit.Feedback.FeedbackProgram("OneDrive Watchdog by BrameMex", "onedrivewatchdog", MonitorInfo.Version, MonitorInfo.BuildStamp),
            LogFile = () => AppKit.Feedback.LogTail.Newest(AppLog.Folder, "onedrivewatchdog-*.log"),
            Pictures = () =>
            {
                MainWindow? main = Window;
                byte[]? shot = main is not null && main.IsVisible ? AppKit.Wpf.Feedback.FeedbackPictures.Capture(main) : null;
                return shot is null ? Array.Empty<AppKit.Wpf.Feedback.FeedbackPicture>()
                                    : new[] { new AppKit.Wpf.Feedback.FeedbackPicture("main window.png", shot) };
            },
            Log = AppLog.Write,
            Environment = TestMode ? "test" : null,
            Owner = () => Window is { IsVisible: true } ? Window : null,
            PrepareWindow = w =>
            {
                if (w.Owner is null) w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                if (TestMode) AppKit.Wpf.TestWindows.Prepare(w);     // a test run must never bring up an entry form on anyone's desk
            },
        });
    }

    public string PipeName { get; }
    public MonitorSettings Settings { get; }
    public MonitorService Monitor { get; }
    public AppKit.Updates.AppUpdater Updater { get; }
    public AppKit.Wpf.Feedback.FeedbackService Feedback { get; }
    public IReadOnlyList<AppKit.Updates.WhatsNewEntry> WhatsNewAll { get; }

    public MainWindow? Window { get; private set; }
    private bool _whatsNewDone;
    private bool _exiting;

    private bool HasArg(string name) => _args.Any(a => a.Equals("--" + name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first copy starts here; a second one simply asks the first to
    /// show its window and goes away again.
    /// </summary>
    public bool Start()
    {
        // The mutex is named after the pipe, so a test run with its own pipe name also gets its
        // own single-copy lock and can run beside a normal copy. Holding it until Dispose is what
        // keeps every later start a second copy.
        _single = new Mutex(true, @"Local\" + PipeName, out bool first);
        if (!first)
        {
            // A second login start gives up quietly instead of asking the running copy to show its
            // window.
            if (HasArg("background")) return false;         // a login start does not jump up and say hello
            AskRunningCopy("show");
            return false;
        }

        // Test runs may take the terms version from the environment.
        if (TestMode && Settings.AcceptedTermsVersion == 0
            && int.TryParse(Environment.GetEnvironmentVariable("BRAMEMEX_ODW_TERMS"), out int termsSeed))
            Settings.AcceptedTermsVersion = termsSeed;

        // When the gate reports no acceptance, Start returns false and OnStartup shuts the app
        // down.
        if (!AppKit.Wpf.TermsGate.Run(new AppKit.Terms.TermsGateOptions
        {
            AppName = "OneDrive Watchdog by BrameMex",
            PrivacyUrl = "https://www.bramemex.org/apps/onedrive-watchdog/privacy-policy.html",
            AcceptedVersion = Settings.AcceptedTermsVersion,
            Accepted = (version, at) => {
                Settings.AcceptedTermsVersion = version;
                Settings.AcceptedTermsAt = at;
                Settings.Save();
            },
        }, w => { if (TestMode || AppKit.Wpf.TestWindows.TestCopy) AppKit.Wpf.TestWindows.Prepare(w); }))
        {
            AppLog.Write("the Terms of Use were not accepted: closing");
            return false;
        }

        AppLog.Write($"OneDrive Watchdog by BrameMex {MonitorInfo.Full} starting as process {Environment.ProcessId} ({Environment.OSVersion}, .NET {Environment.Version}, args: {string.Join(' ', _args)})");
        // Monitor events may come from other threads; they are moved to the UI thread before
        // touching the window or tray.
        Monitor.Changed += () => Application.Current?.Dispatcher.BeginInvoke(OnMonitor);
        Monitor.Fixed += r => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Events.Add("fixed: " + r.What + ": " + r.Result);
            if (r.ByItself) Notify(r.What, r.Why + "\n" + r.Result);
            Window?.Vm.RefreshFixes();
        });
        if (!TestMode) _tray = new TrayIcon(this);
        if (!HasArg("no-control"))
        {
            _control = new ControlServer(this, PipeName);
            _control.Start();
        }
        Monitor.Start();

        Updater.Changed += () => Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Window?.Vm.RefreshUpdate();
            _tray?.Update();
        });
        _updateTimer.Tick += (_, _) => _ = CheckForUpdates("every 30 minutes");
        _updateTimer.Start();
        _ = CheckUpdatesSoon();

        // Test runs always show the window, even with --background, so it can be checked.
        if (TestMode || !HasArg("background")) ShowWindow();

        // In a test run feedback is only sent when the feedback client points at the test server.
        if (TestMode && !AppKit.Feedback.FeedbackPaths.IsTestServer) return true;
        // A login start handles feedback quietly; a visible copy sends the outbox.
        if (HasArg("background")) _ = QuietFeedback();
        else Feedback.SendOutboxAtStart();
        return true;
    }

    /// <summary>
    /// With several accounts the tray shows the worst one, by Rank; ties keep the first in
    /// Monitor.Latest because OrderByDescending is stable.
    /// </summary>
    public HealthReport Worst =>
        Monitor.Latest.Count != 0
            ? Monitor.Latest.Select(s => s.Health).OrderByDescending(h => Rank(h.State)).First()
            : HealthReport.Unknown;

    private static int Rank(HealthState s) => s switch
    {
        HealthState.Stuck => 6,
        HealthState.NotRunning => 5,
        HealthState.NeedsAttention => 4,
        HealthState.Slowed => 3,
        HealthState.Working => 2,
        HealthState.UpToDate => 1,
        _ => 0,
    };

    /// <summary>
    /// The monitor's picture changed. Update the window and tray, write
    /// every change of state to the log, and give a notice on an error.
    /// </summary>
    private void OnMonitor()
    {
        foreach (AccountSnapshot snap in Monitor.Latest)
        {
            // An account not seen before counts as Unknown, so its first state is logged only when
            // it is something else. The dictionary ignores case in ids.
            if (_lastStates.GetValueOrDefault(snap.Account.Id, HealthState.Unknown) != snap.Health.State)
            {
                _lastStates[snap.Account.Id] = snap.Health.State;
                AppLog.Write(snap.Account.Id + ": " + snap.Health.State + ": " + snap.Health.Headline + ". " + snap.Health.Detail);
                // Only a change into Stuck gives a notice; staying in Stuck does not repeat it.
                if (snap.Health.State == HealthState.Stuck) Notify(snap.Health.Headline, snap.Account.Title + ": " + snap.Health.Detail);
            }
        }
        _tray?.Update();
        MainWindow? main = Window;
        if (main is not null && main.IsVisible) main.Vm.Update();
    }

    private void Notify(string title, string text)
    {
        Events.Add("notify: " + title);
        // The event is recorded even when no balloon is shown, so test reports see every notice.
        if (TestMode || !Settings.ShowBalloons || QuietCheck.Reason() != null) return;
        _tray?.Balloon(title, text);
    }

    // --- windows ----------------------------------------------------------

    /// <summary>A login start quietly sends waiting feedback, checks the
    /// tickets and checks in the install.</summary>
    private async Task QuietFeedback()
    {
        try
        {
            if (Feedback.Outbox.Count(Feedback.Client.ServerKey) > 0)
                await Feedback.SendOutbox(includeHeld: false);
            await Feedback.CheckTickets(full: false);
            await AppKit.Feedback.InstallCheckIn.Run(Feedback.Client, AppLog.Write);
        }
        catch (Exception ex)
        {
            AppLog.Write("feedback at start: " + ex.Message);
        }
    }

    public void ShowWindow()
    {
        if (Window is null)
        {
            Window = new MainWindow(this);
            Window.Closing += (_, e) =>
            {
                // Only Exit sets _exiting; every other close hides the window instead, so the app
                // lives on in the tray.
                if (_exiting) return;
                e.Cancel = true;            // the tray keeps it ticking over
                Window.Remember();
                Window.Hide();
            };
        }
        if (TestMode) AppKit.Wpf.TestWindows.Prepare(Window);
        if (!Window.IsVisible) Window.Show();
        if (!TestMode)
        {
            if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
            Window.Activate();
        }
        Window.Vm.Update();
        ShowWhatsNewOnce();
    }

    /// <summary>
    /// After an update the new version's highlights appear once, as a small
    /// window of their own, the first time the window comes up this session.
    /// </summary>
    private void ShowWhatsNewOnce()
    {
        if (_whatsNewDone) return;
        // Set before anything else so that reopening the window in the same session never shows
        // the highlights again.
        _whatsNewDone = true;
        IReadOnlyList<AppKit.Updates.WhatsNewEntry> show = AppKit.Updates.WhatsNew.ToShow(
            WhatsNewAll, Settings.LastSeenVersion, MonitorInfo.Version, Settings.Existed);
        // The version is stored even when nothing is shown, so the same entries do not come back
        // next start.
        Settings.LastSeenVersion = MonitorInfo.Version;
        Settings.Save();
        if (show.Count == 0) return;
        Events.Add("whatsnew: " + string.Join(", ", show.Select(e => e.Version)));
        // Waiting for ApplicationIdle lets the main window finish showing before its owned
        // highlights window appears.
        Window!.Dispatcher.BeginInvoke(new Action(() =>
            Window!.Own(new AppKit.Wpf.WhatsNewWindow(MonitorInfo.Version, show))
                .Show()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    public void OpenManual() => OpenFile(Path.Combine(AppContext.BaseDirectory, "OneDrive Watchdog by BrameMex Manual.html"));

    public void OpenFile(string target)
    {
        Events.Add("open: " + target);
        if (TestMode) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { AppLog.Error("open " + target, ex); }
    }

    public void ShowInFolder(string path)
    {
        Events.Add("folder: " + path);
        if (TestMode) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false })?.Dispose(); }
        catch (Exception ex) { AppLog.Error("folder " + path, ex); }
    }

    // --- updates ----------------------------------------------------------

    private async Task CheckUpdatesSoon()
    {
        await Task.Delay(TimeSpan.FromSeconds(TestMode ? 1 : 30));
        await CheckForUpdates("start");
    }

    public bool UpdateReady => Updater.State == AppKit.Updates.UpdateState.Ready;

    public async Task CheckForUpdates(string why)
    {
        if (Updater.IsInstalled)
        {
            AppLog.Write("updates: check (" + why + ")");
            await Updater.CheckAndDownload(CancellationToken.None);
        }
        // Runs even when the app is not installed, so the window still refreshes; TryInstallUpdate
        // needs the UI thread to read the window state.
        Application.Current?.Dispatcher.Invoke(() => { Window?.Vm.RefreshUpdate(); TryInstallUpdate(why); });
    }

    /// <summary>
    /// Put a downloaded update on by itself: only with the user's agreement,
    /// and never while the window is in use, the machine is busy, or a fix
    /// is under way.
    /// </summary>
    public void TryInstallUpdate(string why)
    {
        // Any one of these stops the automatic install: nothing ready, no agreement, a fix
        // running, or a reason to stay quiet.
        if (!UpdateReady || !Settings.InstallUpdatesBySelf || Monitor.Fixing || QuietCheck.Reason() != null) return;
        if (!TestMode) { MainWindow? main = Window; if (main is not null && main.IsVisible) return; }   // working in it
        AppLog.Write("updates: installing " + Updater.NewVersion + " by itself (" + why + ")");
        RestartForUpdate();
    }

    /// <summary>
    /// Put the downloaded update on and start again by itself.
    /// </summary>
    public void RestartForUpdate()
    {
        // If the update cannot be put on, the app keeps running instead of exiting.
        if (!Updater.ApplyOnExit(relaunch: true)) return;
        Events.Add("restart for update");
        Exit();
    }

    public void Exit()
    {
        _exiting = true;
        Window?.Remember();
        // Application.Current.Shutdown leads to OnExit, which disposes the host.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Speak to the copy that is already running. If it cannot be reached,
    /// write that to the log.
    /// </summary>
    private void AskRunningCopy(string command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            // Waits at most two seconds for the running copy; if it never connects, the exception
            // is logged below and this copy still closes.
            pipe.Connect(2000);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            using var reader = new StreamReader(pipe);
            writer.WriteLine(command);
            // Reading one line waits for the running copy to answer, so the pipe is not closed
            // before the command is taken in.
            reader.ReadLine();
        }
        catch (Exception ex)
        {
            AppLog.Write("could not reach the running copy: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _updateTimer.Stop();
        // A ready update that was not already applied for a restart is still put on at exit,
        // without starting again. Dispose runs from OnExit, so this happens on every normal
        // shutdown.
        if (UpdateReady && !Events.Contains("restart for update")) Updater.ApplyOnExit(false);
        Monitor.Dispose();
        _control?.Dispose();
        _tray?.Dispose();
        // ReleaseMutex throws if this thread does not own the mutex, as when Start found another
        // copy; that case is caught and ignored.
        try { _single?.ReleaseMutex(); }
        catch (ApplicationException) { /* already released */ }
        _single?.Dispose();
    }
}
