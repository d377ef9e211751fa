namespace BrameMex.AppKit.Setup;

/// <summary>Where one row of a first start's progress display stands.</summary>
public enum FirstStartState { Waiting, Running, Done, Failed }

/// <summary>One thing the first start is doing.</summary>
public sealed class FirstStartRow
{
    public FirstStartRow(string action, string label)
    {
        Action = action;
        Label = label;
    }

    /// <summary>The fix's Action, so progress reports can be matched to the row they concern.</summary>
    public string Action { get; }

    public string Label { get; }
    public FirstStartState State { get; internal set; }

    /// <summary>What the row is doing right now, or what happened to it.</summary>
    public string Detail { get; internal set; } = "";

    /// <summary>The fraction of what the fix is doing it has done, when the fix can measure it.</summary>
    public double? Fraction { get; internal set; }

    /// <summary>
    /// A fraction of 0 or none shows "working" rather than "0%".
    /// </summary>
    public string StateText => State switch
    {
        FirstStartState.Waiting => "waiting",
        FirstStartState.Done => "done",
        FirstStartState.Running => Fraction is { } f and > 0 ? $"{Math.Round(f * 100)}%" : "working",
        _ => "did not finish",
    };
}

/// <summary>A question the first start has for the person who started the program.</summary>
public sealed class FirstStartQuestion
{
    public FirstStartQuestion(string id, string heading, string text, string yes, string no,
        Func<bool, Task> answered)
    {
        Id = id;
        Heading = heading;
        Text = text;
        Yes = yes;
        No = no;
        Answered = answered;
    }

    public string Id { get; }

    /// <summary>A few words that say what the question is about.</summary>
    public string Heading { get; }

    public string Text { get; }
    public string Yes { get; }
    public string No { get; }
    public Func<bool, Task> Answered { get; }

    /// <summary>Null until the person has answered.</summary>
    public bool? Answer { get; internal set; }
}

/// <summary>First start, as a program describes it and the package runs it: rows moving from waiting to
/// running to done, the questions for the person, and a summary.</summary>
public sealed class FirstStartRun
{
    // The job that checks and installs; by default its restart step is left out.
    private readonly SetupFixAllJob _job;
    private readonly IReadOnlyCollection<string> _leaveOut;
    private bool _again;

    public FirstStartRun(string program, SetupFixAllJob job, IReadOnlyCollection<string> leaveOut = null)
    {
        Program = program;
        _job = job;
        // By default the restart step is not run during a first start.
        _leaveOut = leaveOut ?? [SetupFixAll.RestartAction];
        _job.Checked += OnChecked;
        _job.StepStarted += OnStarted;
        _job.StepEnded += OnEnded;
    }

    public event Action Changed;

    public string Program { get; }

    /// <summary>The steps the run has planned or started.</summary>
    public IReadOnlyList<FirstStartRow> Rows => _rows;

    private readonly List<FirstStartRow> _rows = new List<FirstStartRow>();
    private readonly List<FirstStartQuestion> _questions = new List<FirstStartQuestion>();
    public IReadOnlyList<FirstStartQuestion> Questions => _questions;

    /// <summary>True while the rows are being installed.</summary>
    public bool Running { get; private set; }

    /// <summary>True once a run has finished: cleared again when another run starts.</summary>
    public bool Finished { get; private set; }

    public IEnumerable<FirstStartRow> Failed => _rows.Where(r => r.State == FirstStartState.Failed);
    public bool QuestionsWaiting => _questions.Any(q => q.Answer is null);

    /// <summary>True when there is at least one thing the person has to do: a question to answer, a step
    /// that did not finish, or something the package could not install from here.</summary>
    public bool NeedsPerson => QuestionsWaiting || Failed.Any() || ForYou.Count > 0;

    /// <summary>Adds a question to the run. Its <see cref="FirstStartQuestion.Answered"/> is what answering
    /// it does.</summary>
    public void Ask(FirstStartQuestion q)
    {
        _questions.Add(q);
        Changed?.Invoke();
    }

    /// <summary>Reports how far the running row for an action has got. Ignored when no row for that action
    /// is running.</summary>
    public void Progress(string action, string text, double? fraction)
    {
        FirstStartRow row = _rows.FirstOrDefault(r => r.Action == action && r.State == FirstStartState.Running);
        if (row is null)
        {
            return;
        }

        row.Detail = text ?? "";
        row.Fraction = fraction;
        Changed?.Invoke();
    }

    /// <summary>Why the run did nothing at all, when it was skipped.</summary>
    public string Note { get; private set; }

    /// <summary>Stops the run without doing anything. The note is what it says instead of doing something.
    /// Does nothing once the rows are running.</summary>
    public void Skip(string note)
    {
        if (Running)
        {
            return;  // too late: the rows are already in use
        }

        Note = note;
        Finished = true;
        ForYou = Array.Empty<SetupItem>();
        Changed?.Invoke();
    }

    /// <summary>What is happening now, or once the run has finished, what happened.</summary>
    public string Summary
    {
        get
        {
            // A skip note only stands in for the summary when nothing needs the person.
            if (Finished && Note is { } note && !NeedsPerson)
            {
                return note;
            }

            if (!Finished)
            {
                // Counts finished rows; the row shown is the next one, capped at the total, e.g. 3
                // of 3 done shows "3 of 3".
                int busy = _rows.Count(r => r.State is FirstStartState.Done or FirstStartState.Failed);
                return _rows.Count == 0
                    ? "Checking what this PC already has..."
                    : $"Installing {Math.Min(busy + 1, _rows.Count)} of {_rows.Count}. You do not need to do anything.";
            }

            if (!NeedsPerson)
            {
                return _rows.Count == 0
                    ? "Everything " + Program + " needs is already on this PC."
                    : "All set.";
            }

            var things = new List<string>();
            int failed = Failed.Count();
            if (failed > 0)
            {
                things.Add(failed == 1 ? "One part did not finish." : $"{failed} parts did not finish.");
            }

            if (ForYou.Count > 0)
            {
                things.Add(ForYou.Count == 1 ? "One thing needs you." : $"{ForYou.Count} things need you.");
            }

            if (QuestionsWaiting)
            {
                int waiting = _questions.Count(q => q.Answer is null);
                things.Add(waiting == 1 ? "One question above needs your answer." : $"{waiting} questions above need your answer.");
            }

            return string.Join(" ", things);
        }
    }

    /// <summary>Runs the rows. When the job is already running, this waits for it instead of starting it a
    /// second time. An answer given while running makes it go around once more.</summary>
    public async Task Run()
    {
        if (Running)
        {
            return;
        }

        // Set before any await, so a second call during this run returns at once.
        Running = true;
        Finished = false;

        // The install-count question is added once, when it is due.
        if (InstallCount.ShouldAsk)
        {
            if (!_questions.Any(q => q.Id == "install-count"))
            {
                // Only one install-count question is ever held, even across repeated runs.
                _questions.Add(InstallCount.Question(null));
            }
        }
        Changed?.Invoke();
        try
        {
            do
            {
                // Cleared before each pass; an answer during the pass sets it to go around again.
                _again = false;

                // Joins whatever is installing right now rather than installing a second copy of the same tools.
                if (_job.Running)
                {
                    await WaitForJob();
                }
                else
                {
                    await _job.Run(_leaveOut);
                }
            }
            while (_again);

            // Whatever is still needed and was not tried as a row.
            var tried = _rows.Select(r => r.Action).ToHashSet();
            // Needed items whose fix has no action, or whose action never became a row, are left
            // for the person.
            ForYou = _job.Items
                .Where(i => i.Status == SetupStatus.Needed && (i.Fix?.Action is not { } a
                    || !tried.Contains(a)))
                .ToList();
        }
        finally
        {
            // Finally, so a throwing job still ends the run as finished and not stuck running.
            Running = false;
            Finished = true;
            Changed?.Invoke();
        }
    }

    /// <summary>What is still needed once the run has finished and no row of the run covered.</summary>
    public IReadOnlyList<SetupItem> ForYou { get; private set; } = Array.Empty<SetupItem>();

    /// <summary>Waits for a job already running to finish.</summary>
    private async Task WaitForJob()
    {
        var done = new TaskCompletionSource();
        void OnChanged()
        {
            if (!_job.Running)
            {
                done.TrySetResult();
            }
        }
        _job.Changed += OnChanged;
        try
        {
            // Checked once after subscribing, or a job that ended before the subscription would
            // never complete the wait.
            OnChanged();    // it may have finished while this was setting up
            await done.Task;
        }
        finally
        {
            _job.Changed -= OnChanged;
        }
    }

    /// <summary>Records an answer and does what it means. A "yes" while the run is going makes it go around
    /// once more; a "yes" after it finished runs it again, unless the run was skipped.</summary>
    public async Task Answer(FirstStartQuestion q, bool yes)
    {
        // Recorded before the handler runs, so the answer counts even if the handler throws.
        q.Answer = yes;
        await q.Answered(yes);

        Changed?.Invoke();
        if (!yes)
        {
            return;
        }

        // During a run this only asks for another pass; awaiting Run here would return at once.
        if (Running)
        {
            _again = true;
        }
        else if (Note is null)
        {
            // Not running: run again with what the answer turned on. Not after a skip.
            await Run();
        }
    }

    /// <summary>The run's state as a plain object, for a content to show.</summary>
    public object Describe() => new
    {
        Running,
        Finished,
        NeedsPerson,
        Summary,
        Rows = _rows.Select(r => new { r.Action, r.Label, r.StateText, r.Detail }),
        ForYou = ForYou.Select(i => new { i.Id, i.Title, i.Detail }),
        Questions = _questions.Select(q => new { q.Id, q.Heading, q.Answer }),
    };

    private void OnChecked(IReadOnlyList<SetupItem> items)
    {
        // Checks from outside a running job add no rows.
        if (!_job.Running)
        {
            return;
        }

        bool added = false;
        foreach (SetupFixStep step in SetupFixAll.Plan(items, _job.Order))
        {
            // A step already listed keeps its row and state across repeated checks and passes.
            if (!SetupFixAll.IsLeftOut(step.Fix.Action, _job.LeftOut) && !_rows.Any(r => r.Action == step.Fix.Action))
            {
                _rows.Add(new FirstStartRow(step.Fix.Action, step.Fix.Label));
                added = true;
            }
        }

        if (added)
        {
            Changed?.Invoke();
        }
    }

    private void OnStarted(SetupFixStep step)
    {
        FirstStartRow row = _rows.FirstOrDefault(r => r.Action == step.Fix.Action);
        if (row is null)
        {
            // A step started without being planned still gets a row.
            _rows.Add(row = new FirstStartRow(step.Fix.Action, step.Fix.Label));
        }

        row.State = FirstStartState.Running;
        row.Detail = "";
        row.Fraction = null;
        Changed?.Invoke();
    }

    private void OnEnded(SetupFixStep step, string why)
    {
        FirstStartRow row = _rows.FirstOrDefault(r => r.Action == step.Fix.Action);
        // An end for an action with no row is ignored.
        if (row is null)
        {
            return;
        }

        // A null reason means success; any text is the failure shown in the row.
        row.State = why == null ? FirstStartState.Done : FirstStartState.Failed;
        row.Detail = why ?? "";
        row.Fraction = null;
        Changed?.Invoke();
    }
}
