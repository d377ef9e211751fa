namespace BrameMex.AppKit.Setup;

/// <summary>
/// Plans and words for the Setup window's Fix all button.
/// </summary>
public static class SetupFixAll
{
    public const string RestartAction = "update-restart";

    /// <summary>
    /// An entry ending in ':' is a prefix; for example "install:" matches "install:tool" but not
    /// "install". A null action never matches.
    /// </summary>
    static bool Matches(string entry, string action) =>
        action != null && (entry.EndsWith(':') ? action.StartsWith(entry, StringComparison.Ordinal) : action == entry);

    /// <summary>True when the action matches an entry of <paramref name="leaveOut"/> (an action, or a prefix ending in ':').</summary>
    public static bool IsLeftOut(string action, IReadOnlyCollection<string> leaveOut) => leaveOut.Any(e => Matches(e, action));

    /// <summary>The row still wants its fix button.</summary>
    static bool Open(SetupItem i) => i.Status is SetupStatus.Missing or SetupStatus.Update or SetupStatus.Off;

    /// <summary>
    /// What Fix all does, in which order: for each entry of the work order, the fixes of the open rows that
    /// match it, each action done once.
    /// </summary>
    public static List<SetupFixStep> Plan(IEnumerable<SetupItem> items, IReadOnlyList<string> order)
    {
        // Only rows still showing a fix button take part; rows in other states add no steps.
        var open = items.Where(Open).ToList();
        var done = new HashSet<string>();
        var steps = new List<SetupFixStep>();
        // The outer loop over the work order sets the step order; rows in the same entry keep
        // their input order.
        foreach (var entry in order)
            foreach (var item in open)
            {
                // The first fix is preferred; the second is used only when the first does not
                // match this entry.
                var fix = Matches(entry, item.Fix?.Action) ? item.Fix : Matches(entry, item.Fix2?.Action) ? item.Fix2 : null;
                // done.Add fails for a repeated action, so two rows sharing one action produce a
                // single step.
                if (fix != null && done.Add(fix.Action)) steps.Add(new(item, fix));
            }
        return steps;
    }

    /// <summary>
    /// The problem rows that need a person: those Fix all has no step for, and an update-restart row whose
    /// restart has not been tried yet (tried holds the actions Fix all ran).
    /// </summary>
    public static List<SetupItem> ForYou(IEnumerable<SetupItem> items, IReadOnlyList<string> order, ICollection<string> tried = null)
    {
        var rows = items.ToList();
        var steps = Plan(rows, order).Select(s => s.Item.Id).ToHashSet();
        // A restart row still counts as needing a person while Fix all has not tried it, for
        // example after a failed step blocked the restart.
        return rows.Where(i => i.IsProblem && (!steps.Contains(i.Id) || (i.Fix?.Action is { } a && a == SetupFixAll.RestartAction && tried != null && !tried.Contains(a)))).ToList();
    }

    /// <summary>The label shown on the control in each of its states.</summary>
    public static string ButtonText(int steps) => steps == 0 ? "Nothing to fix" : $"Fix all ({steps})";

    /// <summary>The pending action as words for the window, work order first and rows a person still needs after.</summary>
    public static string PlanText(IReadOnlyList<SetupFixStep> plan, IReadOnlyList<SetupItem> forYou)
    {
        var forPerson = forYou.Count == 0 ? "" : "Needs you, with the button on its line: " + string.Join("; ", forYou.Select(i => i.Title)) + ".";
        // With no plan and no rows for a person the text reports everything as in place.
        if (plan.Count == 0) return forPerson.Length > 0 ? forPerson : "Everything the program can install is in place.";
        var list = "In this order: " + string.Join(", then ", plan.Select(s => s.Fix.Label)) + ".";
        return list + (forPerson.Length > 0 ? " " + forPerson : "");
    }

    /// <summary>What the confirmation asks, naming each step in order with what it does to the computer.</summary>
    public static string Consent(IReadOnlyList<SetupFixStep> plan, Func<SetupFix, string> explain)
    {
        // Steps are numbered from 1; a step whose explanation is blank shows only its label.
        List<string> parts = new() { plan.Count == 1 ? "Fix all does this:" : $"Fix all does these {plan.Count} things, in this order:" };
        var n = 0;
        foreach (var step in plan)
        {
            n++;
            var words = explain(step.Fix);
            parts.Add(string.IsNullOrWhiteSpace(words) ? $"{n}. {step.Fix.Label}." : $"{n}. {step.Fix.Label}.\n{words}");
        }
        parts.Add("Do this now?");
        return string.Join("\n\n", parts);
    }
}

/// <summary>
/// The step-by-step work behind the Setup window's Fix all button: one step at a time with a fresh check
/// after each. The engine here is headless so the tests drive it without the window.
/// </summary>
public sealed class SetupFixAllJob
{
    readonly IReadOnlyList<string> _order;
    readonly Func<Task<List<SetupItem>>> _check;
    readonly Func<SetupFixStep, CancellationToken, Task<string>> _run;
    readonly Action<string> _log;
    CancellationTokenSource _cts;

    /// <summary>The work order given at construction.</summary>
    public IReadOnlyList<string> Order => _order;

    public bool Running { get; private set; }

    public IReadOnlyList<SetupItem> Items { get; private set; } = Array.Empty<SetupItem>();

    public string Text { get; private set; } = "";

    public SetupFixAllResult Result { get; private set; }

    /// <summary>The entries left out of the current run.</summary>
    public IReadOnlyCollection<string> LeftOut { get; private set; } = Array.Empty<string>();

    /// <summary>Fires when the report text changes.</summary>
    public event Action Changed;

    /// <summary>Each freshly read set of rows.</summary>
    public event Action<IReadOnlyList<SetupItem>> Checked;

    /// <summary>Fires before a step's action and after its end.</summary>
    public event Action<SetupFixStep> StepStarted;
    public event Action<SetupFixStep, string> StepEnded;

    /// <param name="check">Re-tests the rows.</param>
    /// <param name="run">Runs one step's action; null is done, text is why it did not finish.</param>
    public SetupFixAllJob(IReadOnlyList<string> order, Func<Task<List<SetupItem>>> check, Func<SetupFixStep, CancellationToken, Task<string>> run, Action<string> log = null) =>
        (_order, _check, _run, _log) = (order, check, run, log);

    async Task<List<SetupItem>> CheckNow()
    {
        var fresh = await _check();
        Checked?.Invoke(fresh);
        return fresh;
    }

    void Say(string text) { Text = text; Changed?.Invoke(); }

    /// <summary>Stops between steps; a running action is given the token.</summary>
    public void Stop() => _cts?.Cancel();

    public Task Run() => Run(null);

    /// <summary>
    /// The pass: steps in the work order, a fresh check after each, until nothing is left to do or the pass
    /// is stopped. Each action runs at most once; the restart step does not run after a step failed.
    /// Actions matching <paramref name="leaveOut"/> are skipped.
    /// </summary>
    public async Task Run(IReadOnlyCollection<string> leaveOut)
    {
        // A second call while a pass is running returns at once and does not wait for it.
        if (Running) return;
        Running = true;
        Result = null;
        LeftOut = leaveOut ?? Array.Empty<string>();
        SetupFixAllResult result = new();
        List<string> tried = new();
        using var cts = new CancellationTokenSource();
        try
        {
            // Set inside the try so the finally always clears it, and Stop after the pass ends
            // does nothing.
            _cts = cts;
            _log?.Invoke(LeftOut.Count == 0 ? "setup: Fix all started" : "setup: Fix all started, leaving out " + string.Join(", ", LeftOut));
            Say("Checking what is needed...");
            var items = await CheckNow();
            while (true)
            {
                // A step is not tried again within the same run, so a step that fails every time cannot loop.
                var plan = SetupFixAll.Plan(items, _order).Where(s => !tried.Contains(s.Fix.Action) && !SetupFixAll.IsLeftOut(s.Fix.Action, LeftOut)).ToList();
                if (plan.Count == 0) break;
                // Stopping is checked only after an empty plan, so a stop that comes at the very
                // end still reads as finished.
                if (cts.IsCancellationRequested) { result.Stopped = true; break; }
                var step = plan[0];
                // Ends the pass instead of skipping the step, so any step ordered after the
                // restart also does not run.
                if (step.Fix.Action == SetupFixAll.RestartAction && result.Failed.Count > 0) break;
                var action = step.Fix.Action;
                tried.Add(action);
                // The total is the steps tried so far plus those still planned; for example, after
                // 2 tried with 3 left planned it reads "Step 3 of 5".
                Say($"Step {tried.Count} of {tried.Count + plan.Count - 1}: {step.Fix.Label}...");
                _log?.Invoke($"setup: Fix all step {tried.Count}: {action}");
                StepStarted?.Invoke(step);
                string error;
                // Exceptions from the action become the step's error, so one failing step does not
                // end the pass.
                try { error = await _run(step, cts.Token); }
                catch (OperationCanceledException) { error = "stopped"; }
                catch (Exception ex) { error = ex.Message; }
                // A stop during the action is reported as stopped even when the action returned
                // success.
                if (cts.IsCancellationRequested)
                {
                    result.Stopped = true;
                    StepEnded?.Invoke(step, "stopped");
                    break;
                }
                if (error != null)
                {
                    result.Failed.Add(step.Fix.Label + ": " + error);
                    _log?.Invoke("setup: Fix all: " + action + " did not finish: " + error);
                    StepEnded?.Invoke(step, error);
                    // The rows are checked again after a failure too, because a failed step may
                    // still have changed other rows.
                    items = await CheckNow();
                    continue;
                }
                items = await CheckNow();
                // Compared against the whole plan, ignoring tried and left-out, so a claimed
                // success is checked against the fresh state.
                if (SetupFixAll.Plan(items, _order).Any(s => s.Fix.Action == action))
                {
                    // "Done", but the fresh check still plans the same action.
                    result.Failed.Add(step.Fix.Label + ": it finished, but the line still reports a problem");
                    StepEnded?.Invoke(step, "it finished, but the line still reports a problem");
                    continue;
                }
                result.Fixed.Add(step.Fix.Label);
                StepEnded?.Invoke(step, null);
            }
            Items = items;
            // What Fix all could not do, apart from the steps it already tried, is left to the person.
            foreach (var item in SetupFixAll.ForYou(items, _order, tried)
                .Where(i => i.Fix?.Action is not { } a || !tried.Contains(a)))
                result.ForYou.Add(item.Title);
        }
        catch (Exception ex) { result.Failed.Add("the setup check stopped: " + ex.Message); }
        finally { Running = false; _cts = null; }
        // Set after the finally, so Running is already false when Result and the final text
        // appear.
        Result = result;
        _log?.Invoke("setup: Fix all finished: " + result.Text);
        Say(result.Text);
    }
}

/// <summary>One step of Fix all: the row whose state it repairs and the fix that repairs it.</summary>
public sealed record SetupFixStep(SetupItem Item, SetupFix Fix);

/// <summary>What one Fix all run did: what finished, what reported a problem afterwards, and what still needs the person.</summary>
public sealed class SetupFixAllResult
{
    public List<string> Fixed { get; } = new();
    public List<string> Failed { get; } = new();
    public List<string> ForYou { get; } = new();
    public bool Stopped { get; set; }

    public string Text
    {
        get
        {
            List<string> parts = new();
            // A stopped run reports its fixed steps in the stopped sentence and never also says
            // "Fixed".
            if (Stopped) parts.Add(Fixed.Count == 0 ? "Stopped; nothing was finished." : $"Stopped after {Fixed.Count}: {string.Join(", ", Fixed)}.");
            else if (Fixed.Count > 0) parts.Add($"Fixed {Fixed.Count}: {string.Join(", ", Fixed)}.");
            if (Failed.Count > 0) parts.Add("Did not finish: " + string.Join("; ", Failed) + ".");
            if (ForYou.Count > 0) parts.Add("Still needs you, with the button on its line: " + string.Join("; ", ForYou) + ".");
            // With every list empty and no stop, the run reports that nothing needed fixing.
            return parts.Count == 0 ? "Nothing needed fixing." : string.Join(" ", parts);
        }
    }
}

/// <summary>One button a row offers to fix its problem: a label, and what pressing it does.</summary>
public sealed record SetupFix(string Label, string Uri = null, string Action = null);
