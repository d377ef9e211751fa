/*
 * Keeps unsent feedback reports on disk as a pair of files per id: a .json envelope with the
 * report, and a .state file with attempts, last error, hold flag and, once delivered, the ticket.
 * Save writes the state and then the envelope. List and SendAll walk the .json files in ordinal
 * name order, which follows the UTC timestamp prefix of each id. Both rebuild state from the
 * envelope when the state file is missing or unreadable. SendAll opens each report exclusively
 * before submitting, so concurrent instances skip it, then rereads state under that claim and
 * records the outcome in the state file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrameMex.AppKit.Feedback;

/// <summary>Reports that could not be sent yet, one <c>.json</c> file each, with a <c>.state</c> file
/// beside it for the attempts made.</summary>
public sealed class FeedbackOutbox
{
    public FeedbackOutbox(string? folder = null) => Folder = folder ?? FeedbackPaths.OutboxFolder;
    public string Folder { get; }

    public string Save(FeedbackReport report, string server, int attemptsSoFar = 0, string? lastError = null)
    {
        Directory.CreateDirectory(Folder);
        // A UTC timestamp to the second plus eight lowercase hex digits from four random bytes;
        // two saves in the same second get distinct names, and ordinal sorting still puts earlier
        // seconds first.
        var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
        var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        // State goes first, so an enumerated .json always has its state; a crash before the
        // envelope leaves only an orphan .state, which CleanOrphans removes after an hour.
        // LastTried is set only when the caller already tried (attemptsSoFar > 0).
        WriteState(id, new State
        {
            Server = server, Kind = report.Kind, Title = report.Title, Program = report.Program,
            SavedAt = now, Attempts = attemptsSoFar, LastError = lastError,
            LastTried = attemptsSoFar > 0 ? now : null,
        });
        AtomicFile.Write(ReportPath(id), JsonSerializer.SerializeToUtf8Bytes(
            new Envelope { Id = id, Server = server, SavedAt = now, Report = report }, FeedbackJson.Options));
        return id;
    }

    /// <summary>The reports still waiting, optionally only those for one server.</summary>
    public IReadOnlyList<OutboxItem> List(string? server = null)
    {
        var items = new List<OutboxItem>();
        if (!Directory.Exists(Folder)) return items;
        foreach (var path in Directory.GetFiles(Folder, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            var id = Path.GetFileNameWithoutExtension(path);
            // A missing or corrupt state file falls back to the envelope; if both fail the report
            // is skipped.
            var st = ReadState(id) ?? StateFromReport(path);
            // A recorded SentTicket means the report was delivered but its file could not be
            // deleted, so it no longer counts as waiting.
            if (st == null || st.SentTicket != null) continue;
            if (server != null && !FeedbackPaths.SameServer(st.Server, server)) continue;
            // An unparsable SavedAt leaves saved at default(DateTimeOffset) rather than dropping
            // the item.
            DateTimeOffset.TryParse(st.SavedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var saved);
            items.Add(new OutboxItem(id, st.Server, st.Kind, st.Title, st.Program, saved, st.Attempts, st.LastError, st.Held, IsClaimed(path)));
        }
        return items;
    }

    /// <summary>
    /// Builds the full list each time, reading every state file.
    /// </summary>
    public int Count(string? server = null) => List(server).Count;

    /// <summary>Sends what is waiting for the client's server, oldest first. A transient failure stops
    /// the round; any other failure holds that report until it is sent on purpose.</summary>
    public async Task<OutboxRound> SendAll(FeedbackClient client, FeedbackSentLog? sentLog = null, bool includeHeld = false, CancellationToken ct = default)
    {
        var round = new OutboxRound();
        if (!Directory.Exists(Folder)) return round;
        // Runs before enumeration so orphans from earlier crashes do not pile up.
        CleanOrphans();
        foreach (var path in Directory.GetFiles(Folder, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            var id = Path.GetFileNameWithoutExtension(path);
            var st = ReadState(id) ?? StateFromReport(path);
            if (st == null) continue;
            if (st.SentTicket != null)
            {
                TryDelete(path);
                DeleteState(id);
            }
            else if (!FeedbackPaths.SameServer(st.Server, client.ServerKey)) round.OtherServer++;
            else if (round.StoppedBecause != null) round.Left++;
            else if (st.Held && !includeHeld) round.Held++;
            else
            {
                // The claim stays open for the rest of the iteration, across the await, so no
                // other instance can claim this report while it is being submitted.
                using var claim = TryClaim(path);
                if (claim == null) { round.Busy++; continue; }
                Envelope? env;
                // Reads through the claimed stream itself, because on non-Windows platforms the
                // claim shares nothing and a second open would fail.
                try { env = JsonSerializer.Deserialize<Envelope>(claim, FeedbackJson.Options); }
                catch (JsonException) { env = null; }
                // An envelope that will not deserialize is held, not deleted, so it stays visible
                // in List with an explanation.
                if (env == null)
                {
                    st.Held = true;
                    st.LastError = "This saved report cannot be read.";
                    WriteState(id, st);
                    round.Held++;
                    continue;
                }
                // State is reread under the claim because another instance may have sent or held the
                // report since the first read.
                st = ReadState(id) ?? st;
                if (st.SentTicket != null) continue;
                if (st.Held && !includeHeld) { round.Held++; continue; }
                // The attempt count goes up before submitting. Only FeedbackException is caught
                // below, so any other exception leaves the loop with the increment unsaved.
                st.Attempts++;
                st.LastTried = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                // The attempt number travels with the submitted report; the envelope on disk is
                // not rewritten with it.
                env.Report.OutboxAttempt = st.Attempts;
                try
                {
                    var result = await client.Submit(env.Report, ct);
                    round.Sent.Add((id, env.Report.Title, result));
                    sentLog?.Add(client.ServerKey, env.Report, result);
                    // On Windows the claim allows FileShare.Delete, so this delete can succeed
                    // while the claim is still open.
                    if (TryDelete(path))
                    {
                        DeleteState(id);
                        continue;
                    }
                    // When deletion fails, the ticket is stored instead, so List hides the report
                    // and the next SendAll deletes it without resending.
                    st.SentTicket = result.Ticket;
                    WriteState(id, st);
                }
                catch (FeedbackException e)
                {
                    st.LastError = e.Message;
                    // A transient error sets StoppedBecause, so every later report for this server
                    // in the round is counted as Left and not tried.
                    if (e.IsTransient)
                    {
                        round.StoppedBecause = e.Message;
                        round.Left++;
                    }
                    else
                    {
                        // Non-transient errors hold the report; later rounds skip it unless
                        // includeHeld is passed.
                        st.Held = true;
                        round.Held++;
                    }
                    WriteState(id, st);
                }
            }
        }
        return round;
    }

    /// <summary>Removes a waiting report; false if another instance is sending it or it cannot be deleted.</summary>
    public bool Discard(string id)
    {
        var path = ReportPath(id);
        using var claim = TryClaim(path);
        // Without a claim, true only when the file is already gone; a file held by another sender
        // gives false.
        if (claim == null) return !File.Exists(path);
        var deleted = TryDelete(path);
        if (deleted) DeleteState(id);
        return deleted;
    }

    public FeedbackReport? Read(string id)
    {
        try
        {
            using var f = new FileStream(ReportPath(id), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<Envelope>(f, FeedbackJson.Options)?.Report;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            { return null; }
    }

    private string ReportPath(string id) => Path.Combine(Folder, id + ".json");
    private string StatePath(string id) => Path.Combine(Folder, id + ".state");

    /// <summary>Opens the report exclusively, so no other instance sends it at the same time; null if
    /// it is already taken.</summary>
    private static FileStream? TryClaim(string path)
    {
        // Exclusive except for delete on Windows, so the owner can remove the file while holding
        // it.
        try { return new FileStream(path, FileMode.Open, FileAccess.Read, OperatingSystem.IsWindows() ? FileShare.Delete : FileShare.None); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Opening with the widest sharing fails only when someone holds it exclusively, or when the
    /// file is gone; File.Exists tells those two apart.
    /// </summary>
    private static bool IsClaimed(string path)
    {
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return File.Exists(path); }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private State? ReadState(string id)
    {
        // Retries IOException up to 20 times, 25 ms apart, covering a concurrent atomic replace;
        // the 21st failure propagates. Corrupt JSON returns null so callers fall back to the
        // envelope.
        for (var tries = 0; ; tries++)
        {
            try
            {
                var path = StatePath(id);
                if (!File.Exists(path)) return null;
                using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return JsonSerializer.Deserialize<State>(f, FeedbackJson.Options);
            }
            catch (IOException) when (tries < 20) { Thread.Sleep(25); }
            catch (JsonException) { return null; }
        }
    }

    /// <summary>
    /// Indented output, unlike the envelope, which uses FeedbackJson.Options.
    /// </summary>
    private void WriteState(string id, State st) =>
        AtomicFile.Write(StatePath(id), JsonSerializer.SerializeToUtf8Bytes(st, FeedbackJson.Indented));

    private void DeleteState(string id)
    {
        try { File.Delete(StatePath(id)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The state of a report whose state file is missing, rebuilt from the report itself.</summary>
    private State? StateFromReport(string path)
    {
        try
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var env = JsonSerializer.Deserialize<Envelope>(f, FeedbackJson.Options);
            return env == null ? null : new State
            {
                Server = env.Server, Kind = env.Report.Kind, Title = env.Report.Title, Program = env.Report.Program,
                SavedAt = env.SavedAt, Attempts = Math.Max(0, env.Report.OutboxAttempt - 1),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            { return null; }
    }

    /// <summary>Removes state files without a report and leftover temporary files, once an hour old.</summary>
    private void CleanOrphans()
    {
        try
        {
            // The hour of grace keeps a state file that Save has just written, before its envelope
            // exists, from being deleted.
            var cutoff = DateTime.UtcNow.AddHours(-1);
            foreach (var state in Directory.GetFiles(Folder, "*.state"))
                if (!File.Exists(Path.ChangeExtension(state, ".json")) && File.GetLastWriteTimeUtc(state) < cutoff)
                    File.Delete(state);
            foreach (var tmp in Directory.GetFiles(Folder, "*.tmp"))
                if (File.GetLastWriteTimeUtc(tmp) < cutoff)
                    File.Delete(tmp);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// On-disk layout of a saved report; Format is written as 1.
    /// </summary>
    private sealed class Envelope
    {
        public int Format { get; set; } = 1;
        public string Id { get; set; } = "";
        public string Server { get; set; } = "";
        public string SavedAt { get; set; } = "";
        public FeedbackReport Report { get; set; } = new();
    }

    /// <summary>
    /// Kind, Title and Program are copied here so List can show a report without deserializing its
    /// envelope.
    /// </summary>
    private sealed class State
    {
        public int Attempts { get; set; }
        public string? LastError { get; set; }
        public string? LastTried { get; set; }
        public bool Held { get; set; }
        public string? SentTicket { get; set; }
        public string Server { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Program { get; set; } = "";
        public string SavedAt { get; set; } = "";
    }
}
