/*
 * Code-behind of the main window: it builds a view model from the host, connects the view model's
 * events to the graph and the treemap, and uses a 20-second timer to keep the current view fresh
 * while the window is visible. Tab changes and GoTo both pass through LoadTab, which turns the
 * selected tab's Tag string into a view-model load. Window position, size, maximized state and a
 * zoom factor are kept in the host's settings: they are restored at construction and saved by
 * Remember. Ctrl with plus, minus or 0, and Ctrl with the mouse wheel, change the zoom. Menu and
 * button handlers hand repair actions to the host's monitor, confirm the risky ones through a
 * dialog, and open folders, web pages and secondary windows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using BrameMex.AppKit.Wpf;
using BrameMex.OneDriveWatchdog.Engine;
using BrameMex.OneDriveWatchdog.Infrastructure;
using BrameMex.OneDriveWatchdog.Views;

namespace BrameMex.OneDriveWatchdog;

public partial class MainWindow : Window
{
    private readonly AppHost _host;
    /// <summary>
    /// Token source of the newest treemap load, replaced on each library choice so that an older
    /// load finishing late does not draw over the newer tree.
    /// </summary>
    private CancellationTokenSource? _treeLoad;
    /// <summary>
    /// Polls every 20 seconds from construction on, but each tick does nothing while the window is
    /// not visible.
    /// </summary>
    private readonly DispatcherTimer _reload = new() { Interval = TimeSpan.FromSeconds(20) };

    public MainWindow(AppHost host)
    {
        _host = host;
        Vm = new MainViewModel(host);
        InitializeComponent();
        this.DataContext = Vm;
        Title = $"OneDrive Watchdog by BrameMex {MonitorInfo.Full}";
        // SourceInitialized is raised once the native window handle exists, so colouring the title
        // bar waits until then.
        SourceInitialized += (_, _) => AppKit.Wpf.Feedback.FeedbackTheme.ColourTitleBar(this);

        host.Feedback.AttachMenu(FeedbackMenu, FeedbackMineItem);
        // Each tick hands over a snapshot whose upload and download series are redrawn on the
        // graph.
        Vm.Ticked += s => Graph.Show(s.UpGraph, s.DownGraph);
        // A different account makes both the "now" data and the current tab stale, so both are
        // reloaded; the returned tasks are not awaited.
        Vm.SelectedChanged += () =>
        {
            Vm.Load("now", "", false);
            _ = LoadTab();
        };
        // When a node is opened in the treemap, its path, size and file count replace the status
        // text.
        Tree.Opened += n => Vm.TreeText = Describe(n);
        _reload.Tick += (_, _) =>
        {
            if (!IsVisible) return;
            Vm.Load("now", "", false);
            // Only the "recent" and "activity" tabs are reloaded on the timer; the other tabs load
            // when selected or when asked.
            if (TabName is "recent" or "activity") _ = LoadTab();
        };
        _reload.Start();
        PreviewKeyDown += OnKey;
        PreviewMouseWheel += OnWheel;
        Place();
        ApplyScale();
    }

    public MainViewModel Vm { get; }
    /// <summary>
    /// Empty when no tab is selected or the selected tab's Tag is not a string.
    /// </summary>
    public string TabName => (Tabs.SelectedItem as TabItem)?.Tag as string ?? "";

    public async Task GoTo(string tab)
    {
        // Selects the first tab whose Tag matches; with no match the selection stays and the
        // current tab is reloaded.
        foreach (TabItem t in Tabs.Items)
            if ((string)t.Tag == tab)
            {
                Tabs.SelectedItem = t;
                break;
            }
        // Loading explicitly covers the case where the tab was already selected and raised no
        // SelectionChanged, and it lets callers await the load.
        await LoadTab();
    }

    private void Place()
    {
        var s = _host.Settings;
        // Stored sizes are forced into a usable range, so a stored width of 500 opens at 760.
        Width = Math.Clamp(s.WindowWidth, 760, 4000);
        Height = Math.Clamp(s.WindowHeight, 480, 3000);
        var vr = SystemParameters.VirtualScreenLeft;
        // A stored position is used only when the window would land inside the virtual screen.
        // With the virtual screen at left 0 and width 1920, Left must lie between -50 and 1800,
        // exclusive. NaN or infinite values fall back to centring.
        if (double.IsFinite(s.WindowLeft) && double.IsFinite(s.WindowTop)
            && s.WindowLeft > vr - 50 && s.WindowLeft < vr + SystemParameters.VirtualScreenWidth - 120
            && s.WindowTop > SystemParameters.VirtualScreenTop - 10
            && s.WindowTop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 80)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = s.WindowLeft;
            Top = s.WindowTop;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Test runs never start maximized.
        if (s.WindowMaximized && !AppHost.TestMode) WindowState = WindowState.Maximized;
    }

    public void Remember()
    {
        if (AppHost.TestMode) return;
        var s = _host.Settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // RestoreBounds is the normal-state rectangle even while maximized, so reopening
        // un-maximized gets a sensible size. It is empty before the window has been shown, and
        // then the saved bounds stay as they were.
        var r = RestoreBounds;
        if (!r.IsEmpty)
        {
            s.WindowLeft = r.Left;
            s.WindowTop = r.Top;
            s.WindowWidth = r.Width;
            s.WindowHeight = r.Height;
        }
        s.Save();
    }

    // The whole window grows or shrinks as one picture (DPI independent).
    private void ApplyScale()
    {
        var k = _host.Settings.WindowScale;
        // A factor within 0.001 of 1 uses the identity transform, so no scaling work is done at
        // normal size.
        Root.LayoutTransform = Math.Abs(k - 1.0) < 0.001 ? Transform.Identity : new ScaleTransform(k, k);
        // Minimum sizes grow with the factor, so the scaled content never gets less than its
        // 760×480 layout; at 1.2 MinWidth becomes 912.
        MinWidth = 760 * k;
        MinHeight = 480 * k;
    }

    public void SetScale(double k)
    {
        // Rounding to two decimals keeps repeated 0.1 steps from drifting. The clamp caps the
        // range, so 1.45 + 0.1 = 1.55 is stored as 1.5.
        _host.Settings.WindowScale = Math.Clamp(Math.Round(k, 2), 0.6, 1.5);
        _host.Settings.Save();
        ApplyScale();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // F1 opens the manual whatever modifiers are held.
        if (e.Key == Key.F1)
        {
            _host.OpenManual();
            e.Handled = true;
            return;
        }
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        switch (e.Key)
        {
            case Key.OemPlus or Key.Add:
                SetScale(_host.Settings.WindowScale + 0.1);
                break;
            case Key.OemMinus or Key.Subtract:
                SetScale(_host.Settings.WindowScale - 0.1);
                break;
            case Key.D0 or Key.NumPad0:
                SetScale(1.0);
                break;
            default:
                // Any other Ctrl key is left unhandled so controls still receive their own
                // shortcuts.
                return;
        }
        e.Handled = true;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        // The wheel steps by 0.05, half the keyboard step. Marking it handled stops the content
        // under the pointer from scrolling as well.
        SetScale(_host.Settings.WindowScale + (e.Delta > 0 ? 0.05 : -0.05));
        e.Handled = true;
    }

    /// <summary>Prepares a window to open in front of this one, or centred on the screen while this one is hidden.</summary>
    public T Own<T>(T w) where T : Window
    {
        if (IsVisible) w.Owner = this;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (AppHost.TestMode) TestWindows.Prepare(w);
        return w;
    }

    private bool Ask(string title, string text, string yes)
    {
        // Every question is logged before it is answered, so test runs record it too.
        _host.Events.Add($"ask: {title}");
        // Only the exact value "yes" confirms; an unset variable counts as no.
        if (AppHost.TestMode) return Environment.GetEnvironmentVariable("BRAMEMEX_ODW_ANSWER") == "yes";
        // Closing the dialog without choosing yields null, which counts as no.
        return Own(new AskWindow(title, text, yes)).ShowDialog() == true;
    }

    private void Tell(string title, string text)
    {
        _host.Events.Add($"tell: {title}: {text}");
        if (AppHost.TestMode) return;
        Own(new AskWindow(title, text)).ShowDialog();
    }

    // --- tabs -----------------------------------------------------------

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tabs, such as grids and the
        // library list, so only the tab control's own changes count. Changes before the window has
        // loaded are ignored.
        if (e.OriginalSource == Tabs && IsLoaded) _ = LoadTab();
    }

    private async Task LoadTab()
    {
        switch (TabName)
        {
            case "files":
                // The search text is trimmed, and the problems-only flag is true only when the box
                // is checked, not when it is null.
                await Vm.Load("files", FindBox.Text.Trim(), ProblemsOnly.IsChecked == true);
                break;
            case "treemap":
                await Vm.Load("treemap", "");
                // Selecting the first library raises TreeLibrary_SelectionChanged, which builds
                // the tree.
                if (TreeLibrary.SelectedItem is null && Vm.Libraries.Count > 0) TreeLibrary.SelectedIndex = 0;
                break;
            case "attention":
                Vm.RefreshFixes();
                break;
            case "":
            // The "now" data is kept fresh by the timer and by account changes, so these tabs need
            // no load here.
            case "now":
                break;
            default:
                await Vm.Load(TabName);
                break;
        }
    }

    private void Find_Click(object sender, RoutedEventArgs e) => _ = LoadTab();
    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _ = LoadTab();
    }

    private void Transfer_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TransferGrid.SelectedItem is TransferVm t && !string.IsNullOrEmpty(t.Path)) _host.ShowInFolder(t.Path);
    }

    private void Feed_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FeedList.SelectedItem is FeedVm f && !string.IsNullOrEmpty(f.Path)) _host.ShowInFolder(f.Path);
    }

    private void Recent_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RecentGrid.SelectedItem is RecentRow r && !string.IsNullOrEmpty(r.Path)) _host.ShowInFolder(r.Path);
    }

    // --- attention ------------------------------------------------------

    private ProblemVm? PickedProblem()
    {
        if (ProblemGrid.SelectedItem is ProblemVm p) return p;
        // With nothing selected and exactly one problem listed, that one is used; otherwise the
        // user is told to pick one.
        if (Vm.Problems.Count == 1) return Vm.Problems[0];
        Tell("Attention", "Click an item in the list first.");
        return null;
    }

    private void ProblemFolder_Click(object sender, RoutedEventArgs e)
    {
        // A mouse-button event with nothing selected, such as a click outside any row, does
        // nothing, instead of falling back to the single problem or showing the prompt.
        if (e is MouseButtonEventArgs && ProblemGrid.SelectedItem is null) return;
        var p = PickedProblem();
        if (p is not null) _host.ShowInFolder(p.Path);
    }

    private async void ProblemWho_Click(object sender, RoutedEventArgs e)
    {
        var p = PickedProblem();
        if (p is null) return;
        // Looking for processes that hold the file runs on the thread pool so the window stays
        // responsive.
        var who = await Task.Run(() => WhoHasIt.Find(p.Path));
        Tell("Who has it open?", who.Count == 0
            ? $"No program on this PC has {p.Name} open just now."
            : $"{p.Name} is open in:\n\n{string.Join("\n", who.Select(w => $"{w.Name} (process {w.Pid})"))}\n\nOneDrive sends the file when that program closes it.");
    }

    private async void ProblemRemoveLink_Click(object sender, RoutedEventArgs e)
    {
        var p = PickedProblem();
        if (p is not null) await RemoveLink(p);
    }

    public async Task RemoveLink(ProblemVm p)
    {
        var kind = LinkInfo.Kind(p.Path);
        // A path that is not a link is never passed to the fixer.
        if (kind is null)
        {
            Tell("Remove this link", p.Name + " is not a link, so it is left alone.");
            return;
        }
        // An unreadable target is shown as "?" in the question.
        var target = LinkInfo.Target(p.Path) ?? "?";
        if (!Ask("Remove this link?",
            $"{p.Path}\n\nThis is a {kind}. It points to:\n{target}\n\nOnly the link is removed. What it points to is not touched. The log keeps where it pointed, so it can be made again.",
            "Remove the link")) return;
        // The path is given as the reason for the fix, and the progress callback is not used. The
        // finding is dropped only after the fix has been awaited.
        await _host.Monitor.Fix("Removed a link", p.Path, _ => Task.FromResult(Fixer.RemoveLink(p.Path)));
        Vm.ForgetFinding(p.Path);
    }

    private void Scan_Click(object sender, RoutedEventArgs e)
    {
        // The tab switch is not awaited, so the scan starts at once.
        _ = GoTo("attention");
        Vm.Scan();
    }

    private void StopScan_Click(object sender, RoutedEventArgs e) => Vm.StopScan();

    private void GoAttention_Click(object sender, RoutedEventArgs e) => _ = GoTo("attention");

    // --- libraries ------------------------------------------------------

    private LibraryVm? PickedLibrary => LibraryGrid.SelectedItem as LibraryVm;

    private void Library_DoubleClick(object sender, MouseButtonEventArgs e) => LibraryFolder_Click(sender, e);

    private void LibraryFolder_Click(object sender, RoutedEventArgs e)
    {
        var l = PickedLibrary;
        if (l is not null && !string.IsNullOrEmpty(l.Path)) _host.OpenFile(l.Path);
    }

    private void LibrarySite_Click(object sender, RoutedEventArgs e)
    {
        var l = PickedLibrary;
        if (l is not null && l.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) _host.OpenFile(l.Url);
    }

    private async void LibraryTree_Click(object sender, RoutedEventArgs e)
    {
        var l = PickedLibrary;
        if (l is null) return;
        await GoTo("treemap");
        // Matched by Suffix rather than by reference; setting it starts the tree load, and no
        // match leaves the selection null, which the handler ignores.
        TreeLibrary.SelectedItem = Vm.Libraries.FirstOrDefault(x => x.Row.Suffix == l.Row.Suffix);
    }

    // --- treemap --------------------------------------------------------

    private async void TreeLibrary_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A tree needs both a library and a selected account.
        if (TreeLibrary.SelectedItem is not LibraryVm lib || Vm.Selected is not { } account) return;
        _treeLoad?.Cancel();
        // The earlier token is cancelled, but it is not passed to SyncDb.Tree. The older read
        // still runs to the end, and only its result is thrown away.
        var mine = _treeLoad = new CancellationTokenSource();
        Vm.TreeText = "Adding up the folders...";
        try
        {
            var root = await Task.Run(() => SyncDb.Tree(account.Account, lib.Row));
            if (mine.IsCancellationRequested) return;
            Tree.Show(root);
        }
        catch (Exception ex)
        {
            // Failures are logged and shown in place of the tree text, and the window keeps
            // working.
            AppLog.Error("treemap", ex);
            Vm.TreeText = "Could not be read just now: " + ex.Message;
        }
    }

    private static string Describe(FolderNode n) =>
        $"{(n.Path.Length > 0 ? n.Path : n.Name)}    {Words.Bytes(n.Bytes)}, {Words.Count(n.Files, "file", "files")}";

    private void TreeUp_Click(object sender, RoutedEventArgs e) => Tree.Up();

    // --- the fix menu ---------------------------------------------------

    private string Why => Vm.Now is { } s ? $"{s.Account.Title}: {s.Health.Headline}" : "asked for";

    /// <summary>
    /// Restart and Start run without a question, unlike End-and-start and Reset.
    /// </summary>
    private async void Restart_Click(object sender, RoutedEventArgs e) =>
        await _host.Monitor.Fix("Restarted OneDrive", Why, say => Fixer.Restart(say));

    private async void StartOneDrive_Click(object sender, RoutedEventArgs e) =>
        await _host.Monitor.Fix("Started OneDrive", Why, say => Fixer.Start(say));

    private async void EndStart_Click(object sender, RoutedEventArgs e)
    {
        if (!Ask("End OneDrive and start it?",
            "OneDrive's processes are ended at once, without asking it to finish, and it is started again. Use this when Restart OneDrive did not help. No file is lost; an unfinished upload goes on from where it was.",
            "End and start")) return;
        await _host.Monitor.Fix("Ended and started OneDrive", Why, say => Fixer.EndAndStart(say));
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Zero when diagnostics are missing; the count is added to the text only when positive and
        // is shown with group separators.
        var tracked = Vm.Now?.Diagnostics?.Files ?? 0;
        if (!Ask("Reset OneDrive?",
            "This is Microsoft's own reset. OneDrive forgets its records and compares every file with the server again" +
            (tracked > 0 ? $", {tracked:N0} of them" : "") + ". No file is lost, but it can take hours, and libraries you chose to leave out can need choosing again.\n\nTry Restart OneDrive first.",
            "Reset OneDrive")) return;
        await _host.Monitor.Fix("Reset OneDrive", Why, say => Fixer.Reset(say));
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Vm.Selected is { } a) _host.OpenFile(a.Account.Folder);
    }

    private void OpenWeb_Click(object sender, RoutedEventArgs e) =>
        _host.OpenFile(Vm.Selected?.Account.IsBusiness == true ? "https://www.office.com/launch/onedrive" : "https://onedrive.live.com");

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Own(new SettingsWindow(_host)).ShowDialog();
        // The list of fixes is rebuilt once the modal settings dialog returns.
        Vm.RefreshFixes();
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();
    private void Exit_Click(object sender, RoutedEventArgs e) => _host.Exit();

    private void Larger_Click(object sender, RoutedEventArgs e) => SetScale(_host.Settings.WindowScale + 0.1);
    private void Smaller_Click(object sender, RoutedEventArgs e) => SetScale(_host.Settings.WindowScale - 0.1);
    private void NormalSize_Click(object sender, RoutedEventArgs e) => SetScale(1.0);

    /// <summary>
    /// Shown modelessly, unlike the dialogs that use ShowDialog.
    /// </summary>
    private void SetupCheck_Click(object sender, RoutedEventArgs e) => Own(new SetupCheckWindow(_host)).Show();
    private void LogFolder_Click(object sender, RoutedEventArgs e) => _host.OpenFile(AppLog.Folder);
    private void Manual_Click(object sender, RoutedEventArgs e) => _host.OpenManual();
    private void Channel_Click(object sender, RoutedEventArgs e) => _host.OpenFile("https://www.youtube.com/@ExampleChannel");
    private void Site_Click(object sender, RoutedEventArgs e) => _host.OpenFile("https://www.author.example");
    private void Page_Click(object sender, RoutedEventArgs e) => _host.OpenFile("https://www.vendor.example/apps/onedrive-watchdog/");
    private void Privacy_Click(object sender, RoutedEventArgs e) => _host.OpenFile("https://www.vendor.example/apps/onedrive-watchdog/privacy-policy.html");
    private void WhatsNew_Click(object sender, RoutedEventArgs e) =>
        Own(new WhatsNewWindow(MonitorInfo.Version, _host.WhatsNewAll)).Show();

    private void Terms_Click(object sender, RoutedEventArgs e) =>
        TermsGate.ShowFull(this, "OneDrive Watchdog by BrameMex", _host.Settings.AcceptedTermsVersion, _host.Settings.AcceptedTermsAt,
            w => { if (AppHost.TestMode) TestWindows.Prepare(w); });

    private void About_Click(object sender, RoutedEventArgs e) => Own(new AboutWindow()).ShowDialog();
    private void RestartUpdate_Click(object sender, RoutedEventArgs e) => _host.RestartForUpdate();

    private async void Updates_Click(object sender, RoutedEventArgs e)
    {
        await _host.CheckForUpdates("menu");
        // The check always runs first. Copies not installed by Setup then get their own message,
        // whatever the check found.
        if (!_host.Updater.IsInstalled)
        {
            Tell("Check for updates", "This copy was not installed with Setup, so it does not update itself.");
            return;
        }
        // When an update is ready, nothing is said here.
        if (!_host.UpdateReady)
        {
            var error = _host.Updater.Error;
            Tell("Check for updates", error is { Length: > 0 }
                ? "The check did not work: " + error
                : "OneDrive Watchdog by BrameMex " + MonitorInfo.Version + " is the newest version.");
        }
    }

    /// <summary>
    /// The menu item's Tag selects which kind of feedback to open.
    /// </summary>
    private void Feedback_Click(object sender, RoutedEventArgs e) => _host.Feedback.Open((string?)((MenuItem)sender).Tag);
    private void FeedbackMine_Click(object sender, RoutedEventArgs e) => _host.Feedback.OpenMine();
    private void FeedbackPrivacy_Click(object sender, RoutedEventArgs e) => _host.Feedback.OpenPrivacy();
}
