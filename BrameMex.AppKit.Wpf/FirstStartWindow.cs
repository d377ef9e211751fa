/*
 * Shows a first-start run live and redraws itself from the run's state each time the run raises
 * Changed. Fill rebuilds the unanswered questions, the rows and, once the run has finished, what
 * needs the person, and then picks which buttons show. The answer buttons pass the choice back to
 * the run, and the run's next change redraws the window. Leaving while the run is going only hides
 * the window, and Fill shows it again when the run needs the person. Once the run finishes and
 * needs no one, a timer closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using BrameMex.AppKit.Setup;

namespace BrameMex.AppKit.Wpf;

/// <summary>
/// First start, said openly. A small window that shows each piece of first start as
/// it runs — its questions, each row and how it went. When something there needs
/// the person, it lands here in full.
/// </summary>
public sealed class FirstStartWindow : Window
{
    /// <summary>
    /// Wait between a finished run that needs no one and the window closing itself. It is static,
    /// so it is shared by every window, and it is read when Fill makes the timer.
    /// </summary>
    public static TimeSpan CloseAfter { get; set; } = TimeSpan.FromSeconds(1.2);

    private readonly FirstStartRun _run;
    private readonly Action? _openSetupCheck;
    private readonly TextBlock _heading;
    private readonly TextBlock _summary;
    private readonly StackPanel _questions = new();
    private readonly StackPanel _rows = new();
    private readonly StackPanel _forYou = new();
    private readonly Button _setup;
    private readonly Button _go;
    /// <summary>
    /// Set once the close timer starts. From then on Fill does nothing, so a later change can
    /// neither start a second timer nor show the window again.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True only while the window is hidden by Leave during a run, so Fill knows it may show it
    /// again.
    /// </summary>
    private bool _hidden;
    private bool _beforeMain;

    public FirstStartWindow(FirstStartRun run, Action? openSetupCheck, Action<Window>? prepare = null)
    {
        _run = run;
        _openSetupCheck = openSetupCheck;
        Title = "Setting up " + run.Program;
        Width = 540;
        SizeToContent = SizeToContent.Height;
        MinHeight = 200;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references rather than fixed brushes, so the colours follow whatever "Bg" and
        // "Ink" resolve to later.
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");

        _heading = Text("Getting " + run.Program + " ready", "Ink", 16);
        _heading.FontWeight = FontWeights.SemiBold;
        _summary = Text("", "Ink2");
        _summary.Margin = new Thickness(0, 4, 0, 12);

        _setup = new Button { Content = "Open the setup check", MinWidth = 150, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
        // The window closes before the callback runs, so the setup check does not open behind it.
        _setup.Click += (_, _) => { Close(); _openSetupCheck?.Invoke(); };
        _go = new Button { Content = "Keep working", MinWidth = 120, IsDefault = true };
        // The accent style is looked up once, here, before prepare runs. Without a resource named
        // AccentButton, the button keeps its default style.
        if (TryFindResource("AccentButton") is Style accent)
        {
            _go.Style = accent;
        }

        _go.Click += (_, _) => Leave();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(_setup);
        buttons.Children.Add(_go);

        var body = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        body.Children.Add(_heading);
        body.Children.Add(_summary);
        body.Children.Add(_questions);
        body.Children.Add(_rows);
        body.Children.Add(_forYou);
        body.Children.Add(buttons);
        Content = body;
        prepare?.Invoke(this);

        // Hide does not raise Closed, so a hidden window keeps listening, which is how it can come
        // back.
        _run.Changed += OnChanged;
        // Unsubscribing on Closed stops the run from calling back into a closed window.
        Closed += (_, _) => _run.Changed -= OnChanged;
        // The first full draw waits for Loaded. Changes before then still reach Fill through
        // OnChanged.
        Loaded += (_, _) => Fill();
    }

    /// <summary>
    /// Set when the window opens before the program's main window. It then shows in
    /// the taskbar, centred on the screen, and only offers to go on once first start
    /// has finished.
    /// </summary>
    public bool BeforeMainWindow
    {
        get => _beforeMain;
        set
        {
            _beforeMain = value;
            ShowInTaskbar = value;
            WindowStartupLocation = value ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            _heading.Text = value ? "Setting up " + _run.Program + " for the first time" : "Getting " + _run.Program + " ready";
            // A window that is not yet visible is drawn by its Loaded handler instead.
            if (IsVisible)
            {
                Fill();
            }
        }
    }

    /// <summary>What the window says now, for the door's own test.</summary>
    public object Describe() => new
    {
        visible = IsVisible,
        hidden = _hidden,
        before_main = _beforeMain,
        heading = _heading.Text,
        go = _go.Visibility == Visibility.Visible ? _go.Content?.ToString() : null,
        setup = _setup.Visibility == Visibility.Visible,
        run = _run.Describe()
    };

    private void OnChanged()
    {
        // The run may raise Changed off the UI thread. The call is queued on the window's
        // dispatcher, and the return keeps Fill from touching controls on the wrong thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnChanged);
            return;
        }

        Fill();
    }

    /// <summary>
    /// Leaving the window while first start is still running only puts it away; it
    /// comes back when something needs the person. Once the run is over the window
    /// really closes.
    /// </summary>
    private void Leave()
    {
        if (_run.Running)
        {
            // _hidden is set before Hide, so a Fill triggered by the next change can bring the
            // window back.
            _hidden = true;
            Hide();
            return;
        }

        Close();
    }

    private void Fill()
    {
        if (_closing)
        {
            return;
        }

        _summary.Text = _run.Summary;

        // Each pass clears and rebuilds every list. An answered question drops out because its
        // Answer now has a value.
        _questions.Children.Clear();
        foreach (var question in _run.Questions.Where(question => !question.Answer.HasValue))
        {
            _questions.Children.Add(Question(question));
        }

        _rows.Children.Clear();
        foreach (var row in _run.Rows)
        {
            _rows.Children.Add(Row(row));
        }

        _forYou.Children.Clear();
        // Items that need the person are listed only after the run has finished, even if some
        // exist earlier.
        if (_run.Finished && _run.ForYou.Count > 0)
        {
            var head = Text("Needs you:", "Ink");
            head.FontWeight = FontWeights.SemiBold;
            head.Margin = new Thickness(0, 10, 0, 4);
            _forYou.Children.Add(head);
            foreach (var item in _run.ForYou)
            {
                var line = Text(item.Title + ". " + item.Detail, "Ink2", 12.5);
                line.Margin = new Thickness(0, 0, 0, 4);
                _forYou.Children.Add(line);
            }
        }

        var done = _run.Finished;
        _go.Content = done ? "Continue to " + _run.Program : "Keep working";
        // The go button always shows when the window is not before the main window. Before the
        // main window it stays hidden until the run finishes, so the person cannot go on early,
        // and then it reads "Continue to" plus the program name.
        _go.Visibility = done || !_beforeMain ? Visibility.Visible : Visibility.Collapsed;
        // The setup button needs all three: a finished run, a failure or an item for the person,
        // and a setup callback to call.
        _setup.Visibility = done && (_run.Failed.Any() || _run.ForYou.Count > 0) && _openSetupCheck != null
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The return skips the re-show check, so a finished run that needs no one never shows a
        // hidden window again; only the timer closes it.
        if (done && !_run.NeedsPerson)
        {
            _closing = true;
            var close = new System.Windows.Threading.DispatcherTimer { Interval = CloseAfter };
            // Stopping on the first tick keeps the timer from calling Close again.
            close.Tick += (_, _) => { close.Stop(); Close(); };
            close.Start();
            return;
        }

        // A hidden window comes back only if the run needs the person and either has finished or
        // has questions waiting.
        if (_hidden && _run.NeedsPerson && (done || _run.QuestionsWaiting))
        {
            _hidden = false;
            Show();
        }
    }

    private FrameworkElement Question(FirstStartQuestion question)
    {
        var panel = new StackPanel();
        var heading = Text(question.Heading, "Ink", 13.5);
        heading.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(heading);
        var text = Text(question.Text, "Ink", 12.5);
        text.Margin = new Thickness(0, 4, 0, 8);
        panel.Children.Add(text);

        var yes = new Button { Content = question.Yes, MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
        if (TryFindResource("AccentButton") is Style accent)
        {
            yes.Style = accent;
        }

        var no = new Button { Content = question.No, MinWidth = 110 };
        // The window does not redraw after an answer. It waits for the run's Changed, which
        // removes the answered card.
        yes.Click += async (_, _) => await _run.Answer(question, true);
        no.Click += async (_, _) => await _run.Answer(question, false);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        panel.Children.Add(buttons);

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 10, 12, 12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = panel
        };
        card.SetResourceReference(Border.BorderBrushProperty, "Ink2");
        return card;
    }

    private static FrameworkElement Row(FirstStartRow row)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Waiting rows use the dimmer ink. A failed row's state text uses the main ink and
        // semibold, so it stands out.
        var label = Text(row.Label, row.State == FirstStartState.Waiting ? "Ink2" : "Ink");
        grid.Children.Add(label);

        var state = Text(row.StateText, row.State == FirstStartState.Failed ? "Ink" : "Ink2");
        state.FontWeight = row.State is FirstStartState.Failed ? FontWeights.SemiBold : FontWeights.Normal;
        state.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(state, 1);
        grid.Children.Add(state);

        var stack = new StackPanel();
        stack.Children.Add(grid);
        // A bar shows only for a running row that has a fraction. For example, a fraction of 0.4
        // gives Value 40 of Maximum 100.
        if (row.State == FirstStartState.Running && row.Fraction is { } fraction)
        {
            stack.Children.Add(new ProgressBar
            {
                Value = fraction * 100,
                Maximum = 100,
                Height = 4,
                Margin = new Thickness(0, 2, 0, 2)
            });
        }

        if (row.Detail.Length > 0)
        {
            stack.Children.Add(Text(row.Detail, "Ink2", 12));
        }

        return stack;
    }

    /// <summary>
    /// Shared text maker. The ink is a resource key, and long text wraps instead of widening the
    /// fixed 540-wide window.
    /// </summary>
    private static TextBlock Text(string text, string ink, double size = 13)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size };
        block.SetResourceReference(TextBlock.ForegroundProperty, ink);
        return block;
    }
}
