using System.Globalization;
using System.Text.Json;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// Tells a user there is news about their tickets: a question the program is waiting on, or a
/// change of status. The tickets are kept in a small cache file, one entry per server. The
/// server is read whole at most once in <see cref="FullReadEvery"/>. In between, only what
/// changed since the last read is asked for.
/// </summary>
public sealed class FeedbackTickets
{
    /// <summary>How long a full read of the server's tickets is trusted before the next check
    /// reads them all again: a day.</summary>
    public static readonly TimeSpan FullReadEvery = TimeSpan.FromHours(24);
    private readonly FeedbackClient _client;

    /// <param name="client">The program's client for the feedback server.</param>
    /// <param name="file">The cache file; by default tickets.json in the local feedback folder.</param>
    public FeedbackTickets(FeedbackClient client, string? file = null)
    {
        _client = client;
        FilePath = file ?? Path.Combine(FeedbackPaths.LocalFolder, "tickets.json");
    }

    /// <summary>The cache file.</summary>
    public string FilePath { get; }

    /// <summary>The cached tickets, newest first, possibly empty.</summary>
    public IReadOnlyList<FeedbackTicket> Cached =>
        Entry(Read())?.Items ?? [];

    /// <summary>The cached tickets whose news has not been cleared yet.</summary>
    public IReadOnlyList<string> Changed => Entry(Read())?.Changed ?? [];

    /// <summary>How many of the cached tickets have a question waiting for the user.</summary>
    public int QuestionsWaiting => Cached.Count(t => t.Question != null);

    /// <summary>How many tickets need the user's attention: their question is waiting, or they
    /// have changed since the changes were last cleared.</summary>
    public int Attention {
        get {
            var entry = Entry(Read());
            if (entry == null) return 0;
            return entry.Changed
                .Union(entry.Items.Where(t => t.Question != null).Select(t => t.Ticket))
                .Distinct().Count();
        }
    }

    /// <summary>The text with the count in brackets after it, or the text alone when the count
    /// is zero or less.</summary>
    public static string WithCount(string text, int count)
        => count <= 0 ? text : $"{text} ({count})";

    /// <summary>Asks the server for the user's tickets - all of them at most once in
    /// <see cref="FullReadEvery"/> or when <paramref name="full"/> is set, otherwise only what
    /// changed since the last read - and reports the cached tickets now and the ones whose
    /// status or question changed. Those stay flagged until <see cref="ClearChanged"/> or an
    /// answer. Without a registration nothing is asked: the cache, unchanged, and nothing flagged.</summary>
    public async Task<TicketCheck> Check(bool full = false, CancellationToken ct = default)
    {
        if (!_client.IsRegistered)
            return new TicketCheck(Cached, [], false, false);
        var cached = Entry(Read());
        // A partial read needs both a server time and a full read that parses and is less than
        // FullReadEvery old; any missing or unreadable value falls back to a full read.
        var useSince = !full && cached?.ServerTime != null && cached.FullAt is { } fullAt
            && DateTimeOffset.TryParse(fullAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at)
            && DateTimeOffset.UtcNow - at < FullReadEvery;
        // The lower bound is one below the last server time, so a change stamped at that same time
        // is read again rather than missed; a repeat only overwrites the same ticket.
        var answer = await _client.MineSince(useSince ? cached!.ServerTime - 1 : null, ct);

        var newly = new List<string>();
        // Set again inside Change; this value is only returned when the cache cannot be written.
        var items = Newest(answer.Items);
        Change(entry => {
            // An empty cache means a first check: only a waiting question is news then.
            var first = entry.FullAt == null && entry.Items.Count == 0;
            // Duplicate ticket ids in the cache keep the first one, which is the newest after
            // Newest sorted them.
            var old = entry.Items.GroupBy(i => i.Ticket).ToDictionary(g => g.Key, g => g.First());
            foreach (var item in answer.Items) {
                bool news;
                if (!old.TryGetValue(item.Ticket, out var before))
                    news = first ? item.Question != null : item.Status != "new" || item.Question != null;
                else
                    news = before.Status != item.Status || before.ServerLabel != item.ServerLabel
                        || before.FixedIn != item.FixedIn || before.Question?.Id != item.Question?.Id;
                if (news) newly.Add(item.Ticket);
            }

            // A partial read changes only the tickets it names; a full read replaces the cache.
            if (useSince) {
                foreach (var item in answer.Items) old[item.Ticket] = item;
                entry.Items = Newest(old.Values);
            } else {
                entry.Items = Newest(answer.Items);
                entry.FullAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture);
            }
            // A partial read without a server time keeps the old one so the next partial read
            // still has a lower bound; a full read without one leaves none, which forces a full
            // read next time.
            entry.ServerTime = answer.ServerTime ?? (useSince ? entry.ServerTime : null);

            var kept = entry.Items.Select(i => i.Ticket).ToHashSet();
            // Flags build up across checks until cleared, and flags of tickets no longer in the
            // cache are dropped.
            entry.Changed = entry.Changed.Concat(newly).Distinct().Where(kept.Contains).ToList();
            items = entry.Items;
        });
        return new TicketCheck(items, newly, true, useSince);
    }

    /// <summary>Answers the question on one of the tickets, and clears the question and the
    /// ticket's "changed" flag in the cache. When the server says there is no question any more,
    /// the cached question is cleared too and the error is passed on.</summary>
    public async Task<AnswerResult> Answer(string ticket, string text,
        IReadOnlyList<FeedbackAttachment>? attachments = null, CancellationToken ct = default)
    {
        try {
            var result = await _client.Answer(ticket, text, attachments, ct);
            Change(entry => {
                var item = entry.Items.FirstOrDefault(i => i.Ticket == ticket);
                if (item != null) {
                    item.Question = null;
                    // An empty status from the server leaves the cached status and label as they
                    // were.
                    if (result.Status.Length > 0) {
                        item.Status = result.Status;
                        item.ServerLabel = result.StatusLabel.Length > 0 ? result.StatusLabel : null;
                    }
                }
                entry.Changed.Remove(ticket);
            });
            return result;
        } catch (FeedbackException e) when (e.Code == "no_question") {
            Change(entry => {
                var item = entry.Items.FirstOrDefault(i => i.Ticket == ticket);
                if (item != null) item.Question = null;
            });
            throw;
        }
    }

    /// <summary>Removes the "changed" flag from the cached tickets without a new fetch, for
    /// when the program has shown its user what changed.</summary>
    public void ClearChanged() => Change(entry => entry.Changed.Clear());

    /// <summary>
    /// Ordinal descending on SubmittedAt puts the newest first only while the timestamps share one
    /// sortable text form; the ticket id breaks ties so the order is stable.
    /// </summary>
    private static List<FeedbackTicket> Newest(IEnumerable<FeedbackTicket> items)
        => items.OrderByDescending(i => i.SubmittedAt, StringComparer.Ordinal)
            .ThenByDescending(i => i.Ticket, StringComparer.Ordinal).ToList();

    private TicketCacheEntry? Entry(List<TicketCacheEntry> all)
        => all.FirstOrDefault(e => FeedbackPaths.SameServer(e.Server, _client.ServerKey));

    // Reads, changes and writes the cache under a lock file, so two programs do not overwrite
    // each other's changes. A cache that cannot be written is left as it was.
    private void Change(Action<TicketCacheEntry> change)
    {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The lock is taken before reading, so the read, change and write happen as one step
            // against other processes.
            using var fileLock = Lock();
            var all = Read();
            var entry = Entry(all);
            if (entry == null) {
                entry = new TicketCacheEntry { Server = _client.ServerKey };
                all.Add(entry);
            }
            change(entry);
            // Any read failure gives an empty list, so a damaged cache is replaced by this one
            // entry instead of stopping the write.
            AtomicFile.Write(FilePath, JsonSerializer.SerializeToUtf8Bytes(all, FeedbackJson.Indented));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
        }
    }

    private List<TicketCacheEntry> Read()
    {
        try {
            if (!File.Exists(FilePath)) return [];
            // Share modes let the file be read while another process writes or replaces it.
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return JsonSerializer.Deserialize<List<TicketCacheEntry>>(stream, FeedbackJson.Options) ?? [];
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) {
            return [];
        }
    }

    // Waits up to ten seconds for the lock file.
    private FileStream Lock()
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true) {
            try {
                return new FileStream(FilePath + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            } catch (IOException) when (DateTime.UtcNow < until) {
                Thread.Sleep(50);
            }
        }
    }
}
