/*
 * Records tickets from successful submissions in one JSON file, newest first, capped at 500. Add
 * takes an exclusive .lock file beside the log, rereads the whole list and drops an earlier entry
 * with the same ticket at the same server. It then puts the new entry at the front and writes
 * everything back with AtomicFile.Write. For reads without the lock and filters by SameServer, so
 * entries under a retired address match the default server.
 */
using System.Globalization;
using System.Text.Json;

namespace BrameMex.AppKit.Feedback;

/// <summary>A ticket a submission came back with.</summary>
public sealed class SentTicket
{
    public string Server { get; set; } = "";
    public string Ticket { get; set; } = "";
    public string StatusUrl { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Program { get; set; } = "";
    public string SentAt { get; set; } = "";
}

/// <summary>The tickets of reports this client has sent, newest first, at most 500.</summary>
public sealed class FeedbackSentLog
{
    public FeedbackSentLog(string? file = null) => FilePath = file ?? FeedbackPaths.SentFile;
    public string FilePath { get; }

    public void Add(string server, FeedbackReport report, SubmitResult result)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Held until the write finishes, so two instances adding at once cannot overwrite each
            // other's entries.
            using var _ = Lock();
            var all = Read();
            // A resubmission that returns an already-logged ticket moves that ticket to the front
            // instead of duplicating it.
            all.RemoveAll(t => t.Ticket == result.Ticket && FeedbackPaths.SameServer(t.Server, server));
            all.Insert(0, new SentTicket
            {
                Server = server, Ticket = result.Ticket, StatusUrl = result.StatusUrl,
                Kind = report.Kind, Title = report.Title, Program = report.Program,
                SentAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            });
            // With 501 entries after the insert, the one at index 500, the oldest, is removed.
            if (all.Count > 500) all.RemoveRange(500, all.Count - 500);
            AtomicFile.Write(FilePath, JsonSerializer.SerializeToUtf8Bytes(all, FeedbackJson.Indented));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* keeping it is a courtesy */ }
    }

    /// <summary>The tickets sent to this server, a retired address counting as the default one.
    /// Read without the lock <see cref="Add"/> holds.</summary>
    public IReadOnlyList<SentTicket> For(string server)
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<SentTicket>();
            using var f = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file holding JSON null yields an empty list.
            return JsonSerializer.Deserialize<List<SentTicket>>(f, FeedbackJson.Options) is { } all
                ? all.Where(t => FeedbackPaths.SameServer(t.Server, server)).ToList() : new List<SentTicket>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            { return new List<SentTicket>(); }
    }

    private List<SentTicket> Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<SentTicket>();
            using var f = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<List<SentTicket>>(f, FeedbackJson.Options) ?? new List<SentTicket>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            { return new List<SentTicket>(); }
    }

    /// <summary>
    /// Retries every 50 ms for up to 10 seconds; after that the IOException reaches Add, which
    /// drops the entry. The lock file is left in place; only the open handle is the lock.
    /// </summary>
    private FileStream Lock()
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { return new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(50); }
        }
    }
}
