using System.Text.Json;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// Sends a program's job facts to the server, once the user has chosen to share them. The
/// records wait in an outbox file, one per line, and are sent in batches. The user's choice and
/// the count of refusals in a row are kept in a state file beside it.
/// </summary>
/// <remarks>
/// Both files live in <see cref="FeedbackPaths"/>.LocalFolder\job facts:
/// &lt;programId&gt;.jsonl is the outbox, and &lt;programId&gt;.json is the state.
/// </remarks>
public sealed partial class JobFactsSender
{
    /// <summary>How many un-sent records one outbox may hold.</summary>
    public const int MaxOutbox = 500;

    /// <summary>The most records one send may take.</summary>
    public const int MaxBatch = 50;

    /// <summary>The most bytes one send may take. A single record larger than this still goes
    /// on its own.</summary>
    public const int MaxBatchBytes = 60_000;

    private readonly object _gate = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly Func<FeedbackClient> _client;
    private readonly Action<string> _log;
    private Timer? _soon;
    private State _state;

    /// <summary>Whether the user shares job facts. Turning it off empties the outbox; turning
    /// it on sends what waits soon.</summary>
    public bool Sharing
        {
        get { lock (_gate) return _state.Share; }
        set {
            lock (_gate) {
                if (_state.Share == value) return;
                // Switching either way clears the revoked mark and the back-off, so the new choice
                // starts fresh.
                _state = _state with {
                    Share    = value,
                    Revoked  = false,
                    Failures = 0,
                    NotBefore = default,
                };
                Save();
                // Deleting under the gate means no record is left once sharing is off.
                if (!value) TryDelete(OutboxFile);
            }
            // Logging, the event and the timer run outside the gate, so handlers that read Sharing
            // do not run under the lock.
            _log($"job facts: sharing turned {(value ? "on" : "off")} for {ProgramId}");
            Changed?.Invoke();
            if (value) SendSoon();
        }
    }

    /// <summary>How many un-sent records are in the outbox right now.</summary>
    public int Waiting {
        get { lock (_gate) return ReadOutbox().Count; }
    }

    /// <summary>A sentence telling the user how sharing stands.</summary>
    public string StatusText {
        get {
            lock (_gate) {
                if (!_state.Share) return "Off.";
                if (_state.Revoked) return "On, but www.feedback-service.example does not take job facts from this program now.";
                int waiting = ReadOutbox().Count;
                string when = _state.NotBefore is { } nb && nb > DateTimeOffset.Now
                    ? $", next try at {nb.ToLocalTime():HH:mm}" : "";
                return waiting == 0 ? "On: nothing waiting."
                    : $"On: {waiting} waiting to be sent{when}.";
            }
        }
    }

    public JobFactsSender(FeedbackClient client, string programId, string what, Action<string>? log = null)
        : this(() => client, programId, what, log) { }

    /// <param name="what">What the records are, in words for the user.</param>
    public JobFactsSender(Func<FeedbackClient> client, string programId, string what, Action<string>? log = null)
    {
        _client    = client;
        ProgramId  = programId;
        What       = what;
        _log       = log ?? (_ => { });
        Folder     = System.IO.Path.Combine(FeedbackPaths.LocalFolder, "job facts");
        _state     = Load();
    }

    public string ProgramId { get; }
    /// <summary>What the records are, in words for the user.</summary>
    public string What { get; }
    /// <summary>The folder that holds the outbox and the state file.</summary>
    public string Folder { get; }
    public string OutboxFile => System.IO.Path.Combine(Folder, ProgramId + ".jsonl");
    private string StateFile  => System.IO.Path.Combine(Folder, ProgramId + ".json");

    /// <summary>Raised when <see cref="Sharing"/> changes.</summary>
    public event Action? Changed;

    /// <summary>Sends what is waiting after a short while: ten seconds unless
    /// <paramref name="after"/> says otherwise. A later call starts the wait again.</summary>
    public void SendSoon(TimeSpan? after = null)
    {
        lock (_gate) {
            _soon?.Dispose();
            // The timer runs once; replacing it drops the pending send, so bursts of calls send
            // only once.
            _soon = new Timer(state => _ = SendNow(), null,
                after ?? TimeSpan.FromSeconds(10), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>The first records waiting that fit in one send: at most <see cref="MaxBatch"/>
    /// of them and <see cref="MaxBatchBytes"/> in all, but at least one.</summary>
    private static List<string> Batch(List<string> waiting)
    {
        var batch = new List<string>();
        // The 64 bytes leave room for the request around the records; each line counts one more
        // for its separator.
        int bytes = 64;
        foreach (var line in waiting) {
            int size = System.Text.Encoding.UTF8.GetByteCount(line) + 1;
            // This check comes before the size check, so a batch never goes past MaxBatch even
            // with small lines.
            if (batch.Count == MaxBatch) break;
            // The first line is always taken, so a record bigger than MaxBatchBytes still goes on
            // its own and does not block the outbox.
            if (batch.Count > 0 && bytes + size > MaxBatchBytes) break;
            batch.Add(line);
            bytes += size;
        }
        return batch;
    }

    /// <summary>Takes a sent batch off the front of the outbox, if it is still there, and
    /// records the count of refusals in a row and the time before which no new try is made.</summary>
    private void Remove(List<string> batch, int failures, DateTimeOffset? notBefore)
    {
        lock (_gate) {
            var current = ReadOutbox();
            // The batch is removed only when the front of the outbox still matches it; if the
            // outbox was emptied or rewritten since the read, nothing is removed.
            if (current.Count >= batch.Count && current.Take(batch.Count).SequenceEqual(batch))
                WriteOutbox(current.Skip(batch.Count).ToList());
            _state = _state with {
                Failures  = failures,
                NotBefore = notBefore,
            };
            Save();
        }
    }

    /// <summary>Reads the outbox file, one record per line.</summary>
    private List<string> ReadOutbox()
    {
        if (!System.IO.File.Exists(OutboxFile)) return [];
        return [.. System.IO.File.ReadAllLines(OutboxFile, System.Text.Encoding.UTF8)
            .Where(l => l.Length > 0)];
    }

    /// <summary>Writes the whole outbox to a new file and moves it over the old one; an empty
    /// outbox deletes the file.</summary>
    private void WriteOutbox(List<string> lines)
    {
        if (lines.Count == 0) { TryDelete(OutboxFile); return; }
        System.IO.Directory.CreateDirectory(Folder);
        var file = OutboxFile + ".new";
        // Written without a byte-order mark so the first line reads the same as the others.
        System.IO.File.WriteAllText(file, string.Join("\n", lines) + "\n",
            new System.Text.UTF8Encoding(false));
        // Writing to a side file and moving it over means a reader sees either the old or the
        // whole new outbox.
        System.IO.File.Move(file, OutboxFile, overwrite: true);
    }

    private State Load()
    {
        try {
            return System.IO.File.Exists(StateFile)
                ? JsonSerializer.Deserialize<State>(System.IO.File.ReadAllText(StateFile)) ?? new State()
                : new State();
        } catch (Exception e) when (e is System.IO.IOException or JsonException or UnauthorizedAccessException) {
            // An unreadable state means sharing is off, so nothing is sent without a choice that
            // was saved.
            _log("job facts: the saved choice could not be read, so sharing is off: " + e.Message);
            return new State();
        }
    }

    private void Save()
    {
        try {
            System.IO.Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllText(StateFile, JsonSerializer.Serialize(_state));
        } catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) {
            _log("job facts: the choice could not be saved: " + e.Message);
        }
    }

    private static void TryDelete(string file)
    {
        try { System.IO.File.Delete(file); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
    }

    private sealed record State
    {
        /// <summary>Turned on by the user; off until then.</summary>
        public bool Share { get; init; }

        /// <summary>The server said it takes no job facts from this program.</summary>
        public bool Revoked { get; init; }

        /// <summary>How many refusals in a row.</summary>
        public int Failures { get; init; }

        /// <summary>The time before which no new try is made.</summary>
        public DateTimeOffset? NotBefore { get; init; }
    }
}
