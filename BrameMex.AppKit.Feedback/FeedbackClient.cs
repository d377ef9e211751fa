using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// Sends a report or a question to the feedback service.
///
/// Keep one instance for the program's whole run. Every instance made without its own handler
/// shares one connection, so a connection opened for one request serves the ones that come
/// later. The connection follows no redirects.
/// </summary>
public sealed partial class FeedbackClient
{
    /// <summary>
    /// The protocol revision this library sends. A program too old to speak it is refused with
    /// client_too_old, which the caller reports as "update the program".
    /// </summary>
    public const int ClientApi = 1;

    /// <summary>
    /// The most characters a single answer may carry. It is checked before anything is sent.
    /// </summary>
    public const int MaxAnswerChars = 5000;

    private readonly HttpClient _http;
    private readonly ClientIdentityStore _store;
    private readonly Action<string> _log;
    private FeedbackLimits? _limits;
    private DateTime _limitsAt;

    public FeedbackClient(
        FeedbackProgram program,
        Uri? server = null,
        ClientIdentityStore? store = null,
        HttpMessageHandler? handler = null,
        Action<string>? log = null)
    {
        Program = program;
        Server = server ?? FeedbackPaths.Server;

        var testServer = FeedbackPaths.IsTestServer
            && FeedbackPaths.Key(FeedbackPaths.Server) == FeedbackPaths.Key(Server);
        // The server is checked as a test server only when the test flag is on and its key equals
        // the default server's key, so a caller-named address never inherits test-server
        // treatment.
        Server = FeedbackPaths.Check(Server.AbsoluteUri, testServer);

        _store = store ?? new ClientIdentityStore();
        _log = log ?? (_ => { });

        // A program passing its own handler — a test, or a host with a proxy — gets an HttpClient
        // made for that one connection which only that one connection uses, because a shared
        // HttpClient keeps its own handler. The default goes on the shared connection.
        _http = handler is null
            ? SharedHttp
            : new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// The one HTTP connection every FeedbackClient shares, so that a new connection is not
    /// opened for every request.
    ///
    /// Redirects are off rather than followed to wherever they point, and compressed answers
    /// are unpacked.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.All,
    })
    {
        Timeout = Timeout.InfiniteTimeSpan, // The client's own per-request timeout rules.
    };

    /// <summary>The program this client reports about.</summary>
    public FeedbackProgram Program { get; }

    /// <summary>The server's address — FeedbackPaths.Server unless the caller named another.</summary>
    public Uri Server { get; }

    /// <summary>This server's identity store key — the form of its address after the address
    /// rules of FeedbackPaths.Key.</summary>
    public string ServerKey => FeedbackPaths.Key(Server);

    /// <summary>Where this PC's identity is kept.</summary>
    public ClientIdentityStore Store => _store;

    /// <summary>
    /// How far this PC's clock is behind the server's, as the server's clock minus this PC's.
    /// Positive means this PC's clock is behind. Added to this PC's clock when a request is signed.
    /// </summary>
    public TimeSpan ClockOffset { get; private set; }

    /// <summary>The last limits the server gave; null until something has asked.</summary>
    public FeedbackLimits? CachedLimits => _limits;

    /// <summary>Whether this PC already has an identity for this server.</summary>
    public bool IsRegistered => _store.Load(ServerKey) is not null;

    /// <summary>
    /// The program's licence, which the host program supplies in the form the service takes.
    /// There is no default: what counts as proof of a licence, and where it sits, is the host's
    /// to say. Null sends no licence at all.
    /// </summary>
    public Func<FeedbackLicense?>? LicenseProvider { get; set; }

    /// <summary>What the provider offers — null when licences are not sent with reports, when
    /// there is no provider, or when the provider fails.</summary>
    public FeedbackLicense? LicenseToOffer()
    {
        // Either switch being off returns null without calling the provider.
        if (!FeedbackLicense.SendWithReports || LicenseProvider is null)
            return null;

        try
        {
            return LicenseProvider();
        }
        catch (Exception e)
        {
            // A failing provider only logs and sends no licence, so a report is never blocked by
            // it.
            _log("feedback: the program's license could not be read: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// ToString(3) gives major.minor.build; a missing assembly version sends 1.
    /// </summary>
    private string UserAgent =>
        $"BrameMex-Feedback/{typeof(FeedbackClient).Assembly.GetName().Version?.ToString(3) ?? "1"} ({Program.Id}/{Program.Version})";

    // 1. Clock and limits ------------------------------------------------------------

    /// <summary>
    /// Asks the server its limits. Unsigned, like registering — a new client has to be able to
    /// learn its limits before it can sign anything.
    /// </summary>
    public async Task<FeedbackLimits> Ping(CancellationToken ct = default)
    {
        // Unsigned and sent once: no identity exists yet to sign with.
        var reply = await SendOnce(HttpMethod.Get, "ping", Array.Empty<byte>(), null,
            ct, TimeSpan.FromSeconds(20));
        var limits = JsonSerializer.Deserialize<FeedbackLimits>(reply, FeedbackJson.Options)
            ?? throw new FeedbackException("bad_reply",
                "The feedback service's answer could not be read.");

        // A reply without ok or with no positive body ceiling is refused, so cached limits always
        // have MaxBodyBytes above zero.
        if (!limits.Ok || limits.MaxBodyBytes <= 0)
        {
            throw new FeedbackException("bad_reply",
                "The feedback service did not give its limits.");
        }

        // The cache time is set only after the reply passed its checks, so a bad reply never
        // replaces good limits.
        _limits = limits;
        _limitsAt = DateTime.UtcNow;
        return limits;
    }

    /// <summary>The server's limits, from the cache less than an hour old if there is one.</summary>
    public async Task<FeedbackLimits> Limits(CancellationToken ct = default)
        => _limits is not null && DateTime.UtcNow - _limitsAt < TimeSpan.FromHours(1)
            ? _limits
            : await Ping(ct);

    // 2. Identity --------------------------------------------------------------------

    /// <summary>
    /// This PC's identity, registering this PC with the server if there is none yet. Safe to call
    /// when there already is one.
    /// </summary>
    public async Task<ClientIdentity> EnsureRegistered(CancellationToken ct = default)
    {
        // Reading outside the lock is what the common case is: the client exists, and one file
        // read should not have to wait in line behind a registration somebody else is doing. A
        // second registration racing this one still comes out as one client — the re-read inside
        // the lock adopts the first's answer before sending.
        if (_store.Load(ServerKey) is { } existing)
            return existing;

        // The identity is read again under the lock, so two racing callers end with one
        // registration.
        using (await _store.Lock(ct))
        {
            if (_store.Load(ServerKey) is { } again)
                return again;
            return await RegisterLocked(ct);
        }
    }

    /// <summary>
    /// Registers this PC now, and always registers — a program's settings panel uses this to ask
    /// whether the server takes this PC at all before anything else is sent. A second call
    /// replaces the identity with a new one.
    /// </summary>
    public async Task<ClientIdentity> Register(CancellationToken ct = default)
    {
        using (await _store.Lock(ct))
            return await RegisterLocked(ct);
    }

    /// <summary>
    /// Callers must hold the store lock; RegisterLocked does not take it itself.
    /// </summary>
    private async Task<ClientIdentity> RegisterLocked(CancellationToken ct)
    {
        // What the program is goes along, so the service's records say what a PC registered.
        var body = JsonSerializer.SerializeToUtf8Bytes(
            new { name = Program.Name, programId = Program.Id, version = Program.Version },
            FeedbackJson.Options);

        var reply = await SendOnce(HttpMethod.Post, "register", body, null, ct, TimeSpan.FromSeconds(30));
        var id = Str(reply, "clientId");
        var secret = Str(reply, "clientSecret");

        // The id must be 32 and the secret 64 lowercase hex characters; anything else is never
        // saved.
        if (!Regex.IsMatch(id, "^[0-9a-f]{32}$") || !Regex.IsMatch(secret, "^[0-9a-f]{64}$"))
        {
            throw new FeedbackException("bad_reply",
                "The feedback service gave a client key in an unexpected form.");
        }

        // A missing or unreadable issuedAt falls back to this PC's clock; a time without an offset
        // is taken as UTC.
        var issued = DateTimeOffset.TryParse(Str(reply, "issuedAt"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : DateTimeOffset.UtcNow;

        var identity = new ClientIdentity(id, secret, issued);
        _store.Save(ServerKey, identity);
        // Only the first eight characters of the id are logged, and the secret never is.
        _log($"feedback: registered with {Server.Host} as client {id[..8]}...");
        return identity;
    }

    // 3. Submitting ------------------------------------------------------------------

    /// <summary>
    /// Sends a report. Throws FeedbackException for everything that went wrong, with a message a
    /// person can act on — the caller shows it as it stands.
    /// </summary>
    public async Task<SubmitResult> Submit(FeedbackReport report, CancellationToken ct = default)
    {
        // When licences are not sent with reports, a report carries none.
        if (!FeedbackLicense.SendWithReports)
            report.License = null;

        // The limits are fetched before checking, so a cache older than an hour costs one ping
        // first.
        var limits = await Limits(ct);
        var body = CheckAndSerialize(report, limits);

        var reply = await SendSigned(HttpMethod.Post, "submit", body, ct, TimeSpan.FromMinutes(3));

        var result = new SubmitResult(
            Ticket: Str(reply, "ticket"),
            Status: Str(reply, "status"),
            StatusUrl: Str(reply, "statusUrl"),
            Priority: reply.TryGetProperty("priority", out var priority) && priority.ValueKind == JsonValueKind.True);

        // An accepted reply without a ticket is still a failure, because the caller has nothing to
        // track.
        if (result.Ticket.Length == 0)
        {
            throw new FeedbackException("bad_reply",
                "The feedback service accepted the report but gave no ticket number.");
        }

        _log($"feedback: {report.Kind} \"{Clip(report.Title, 60)}\" sent, ticket {result.Ticket}{(result.Priority ? ", priority" : "")} (attempt {report.OutboxAttempt})");
        return result;
    }

    /// <summary>
    /// Sends the program's job records. Signed exactly like a report. Throws FeedbackException
    /// when the server is unreachable — the caller queues and retries.
    /// </summary>
    public async Task<int> SendJobs(
        string programId,
        IReadOnlyList<string> records,
        CancellationToken ct = default)
    {
        // Built by hand because each element is already JSON text.
        var sb = new StringBuilder();
        // Only programId is escaped; the records are joined in as they stand, so each must already
        // be valid JSON.
        sb.Append("{\"programId\":")
          .Append(JsonSerializer.Serialize(programId))
          .Append(",\"records\":[")
          .Append(string.Join(",", records))
          .Append("]}");
        var body = new UTF8Encoding(false).GetBytes(sb.ToString());

        var reply = await SendSigned(HttpMethod.Post, "jobs", body, ct, TimeSpan.FromSeconds(60));
        // Without a readable accepted count the whole batch is taken as accepted.
        var accepted = reply.TryGetProperty("accepted", out var a) && a.TryGetInt32(out var n) ? n : records.Count;
        _log($"feedback: {records.Count} job records for {programId} sent, {accepted} accepted");
        return accepted;
    }

    /// <summary>
    /// Sends one usage session in one POST. Throws FeedbackException when the server is
    /// unreachable — the caller keeps the session for the next try.
    /// </summary>
    public async Task<UsageResult> SendUsage(
        string programId,
        string pcId,
        string? account,
        string version,
        string batchId,
        IReadOnlyList<string> records,
        CancellationToken ct = default)
    {
        var sb = new StringBuilder();
        sb.Append("{\"programId\":")
          .Append(JsonSerializer.Serialize(programId))
          .Append(",\"pcId\":")
          .Append(JsonSerializer.Serialize(pcId))
          .Append(",\"account\":")
          .Append(JsonSerializer.Serialize(account ?? ""))
          .Append(",\"version\":")
          .Append(JsonSerializer.Serialize(version))
          .Append(",\"batch\":")
          .Append(JsonSerializer.Serialize(batchId))
          .Append(",\"records\":[")
          .Append(string.Join(",", records))
          .Append("]}");
        var body = new UTF8Encoding(false).GetBytes(sb.ToString());

        var reply = await SendSigned(HttpMethod.Post, "usage", body, ct, TimeSpan.FromSeconds(60));
        var accepted = reply.TryGetProperty("accepted", out var a) && a.TryGetInt32(out var n) ? n : records.Count;
        // duplicate is true only for a JSON true; any other value counts as a new batch.
        var duplicate = reply.TryGetProperty("duplicate", out var d) && d.ValueKind == JsonValueKind.True;
        _log($"feedback: {records.Count} usage records for {programId} sent, {accepted} accepted{(duplicate ? " (the site had this batch already)" : "")}");
        return new UsageResult(accepted, duplicate);
    }

    /// <summary>
    /// Counts one install of this program on this PC, or with <paramref name="forget"/> removes
    /// the count. A count already seen within the hour is not recorded again. Throws
    /// FeedbackException when the server is unreachable; the caller is expected to swallow it,
    /// because a missed count is tolerated and a blocked launch is not.
    /// </summary>
    public async Task<bool> CheckIn(
        string installId,
        string os,
        string osVersion,
        string arch,
        bool forget,
        CancellationToken ct = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["programId"] = Program.Id,
            ["installId"] = installId,
            ["version"] = Program.Version,
            ["os"] = os,
            ["osVersion"] = osVersion,
            ["arch"] = arch,
            ["forget"] = forget,
        });

        var reply = await SendSigned(HttpMethod.Post, "checkin", body, ct, TimeSpan.FromSeconds(30));
        // Only a JSON true counts as done; a missing field or any other value gives false.
        var done = forget
            ? reply.TryGetProperty("forgotten", out var f) && f.ValueKind == JsonValueKind.True
            : reply.TryGetProperty("recorded", out var r) && r.ValueKind == JsonValueKind.True;
        _log($"feedback: install {(forget ? "count removed" : "check-in")} for {Program.Id} {Program.Version}: {(done ? "recorded" : "not recorded (seen within the hour)")}");
        return done;
    }

    /// <summary>This PC's most recent reports of this program.</summary>
    public async Task<IReadOnlyList<FeedbackTicket>> Mine(CancellationToken ct = default)
        => (await MineSince(null, ct)).Items;

    /// <summary>
    /// This PC's most recent reports of this program, and with `since` (unix seconds) only what
    /// changed from that moment on. The server's time in the answer, in unix seconds, is the
    /// watermark for the next call.
    /// </summary>
    public async Task<FeedbackMine> MineSince(long? since, CancellationToken ct = default)
    {
        // since is written with the invariant culture so the query never carries group separators.
        var path = since is { } s
            ? "mine?since=" + s.ToString(CultureInfo.InvariantCulture)
            : "mine";

        var reply = await SendSigned(HttpMethod.Get, path, Array.Empty<byte>(), ct, TimeSpan.FromSeconds(30));

        // A missing items array is an error, while an explicit null array gives an empty list
        // below.
        if (!reply.TryGetProperty("items", out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
        {
            throw new FeedbackException("bad_reply",
                "The feedback service's list of reports could not be read.");
        }

        var items = JsonSerializer.Deserialize<List<FeedbackTicket>>(itemsElement, FeedbackJson.Options)
            ?? new List<FeedbackTicket>();

        return new FeedbackMine(
            items,
            reply.TryGetProperty("serverTime", out var t) ? ReadTime(t)?.ToUnixTimeSeconds() : null);
    }

    /// <summary>Adds an answer to one of this PC's reports, with its pictures — a remark whose
    /// status is left alone.</summary>
    public async Task<AnswerResult> Answer(
        string ticket,
        string text,
        IReadOnlyList<FeedbackAttachment>? attachments = null,
        CancellationToken ct = default)
    {
        // Null and whitespace-only text both end as empty and are refused before any request.
        text = (text ?? "").Trim();
        if (text.Length == 0)
            throw new FeedbackException("bad_request", "Write your answer first.", local: true);
        if (text.Length > MaxAnswerChars)
        {
            throw new FeedbackException("too_large",
                $"An answer can hold at most {MaxAnswerChars:N0} characters; this one has {text.Length:N0}.", local: true);
        }

        var files = attachments ?? Array.Empty<FeedbackAttachment>();

        // The length check above runs before the limits are fetched, so an oversized answer costs
        // no request.
        var limits = await Limits(ct);
        CheckAttachments(files, limits);

        // Ticket, answer and attachments — the same file objects a report takes.
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            ticket,
            answer = text,
            attachments = files,
        }, FeedbackJson.Options);

        // Judged on the text alone: the files' encoded lengths are taken off the body.
        var bodyLength = body.Length - (files.Count == 0
            ? 0L
            : files.Sum(a => (long)a.DataBase64.Length));

        if (bodyLength > limits.MaxBodyBytes)
        {
            throw new FeedbackException("too_large",
                $"The answer's text comes to {Size(bodyLength)}; at most {Size(limits.MaxBodyBytes)} can be sent.", local: true);
        }

        var reply = await SendSigned(HttpMethod.Post, "answer", body, ct, TimeSpan.FromMinutes(3));
        var result = new AnswerResult(
            Ticket: Str(reply, "ticket") is { Length: > 0 } answered ? answered : ticket,
            Status: Str(reply, "status"),
            StatusLabel: Str(reply, "statusLabel"));

        _log($"feedback: answer to {ticket} sent ({files.Count} files), status now {result.Status}");
        return result;
    }

    /// <summary>
    /// Checks a report against what the server takes and serializes it. Static and network-free,
    /// so it can be tested without a server.
    /// </summary>
    public static byte[] CheckAndSerialize(FeedbackReport report, FeedbackLimits limits)
    {
        // This check comes first, so an outdated program gets the update message rather than a
        // kind or size error.
        if (limits.MinClientApi > ClientApi)
        {
            throw new FeedbackException("client_too_old",
                "This version of the program is too old to send feedback. Update it, then try again.", local: true);
        }
        // An empty kind list means the server names no restriction and every kind passes.
        if (limits.Kinds.Count > 0 && !limits.Kinds.Contains(report.Kind))
        {
            throw new FeedbackException("bad_request",
                $"The feedback service does not take reports of the kind \"{report.Kind}\".", local: true);
        }
        if (string.IsNullOrWhiteSpace(report.Title))
            throw new FeedbackException("bad_request", "Give the report a title.", local: true);

        CheckAttachments(report.Attachments, limits);

        var body = FeedbackJson.SubmitBody(report);

        // The body ceiling is measured on the text alone: the files' encoded lengths are taken
        // off the serialized body.
        var text = body.Length - report.Attachments.Sum(a => (long)a.DataBase64.Length);
        if (text > limits.MaxBodyBytes)
        {
            throw new FeedbackException("too_large",
                $"The report's text comes to {Size(text)}; at most {Size(limits.MaxBodyBytes)} can be sent. Shorten the description or leave out the log.", local: true);
        }

        return body;
    }

    private static void CheckAttachments(IReadOnlyList<FeedbackAttachment> files, FeedbackLimits limits)
    {
        // The count is checked before any file is decoded, so too many files fail without reading
        // any.
        if (files.Count > limits.MaxAttachments)
        {
            throw new FeedbackException("too_large",
                $"At most {limits.MaxAttachments} files can go at once; this has {files.Count}.", local: true);
        }

        long total = 0;
        foreach (var file in files)
        {
            byte[] bytes;
            // Decoding the stored base64 can throw FormatException, which is turned into a message
            // naming the file.
            try { bytes = file.Bytes; }
            catch (FormatException)
            {
                throw new FeedbackException("bad_request", $"\"{file.Name}\" is damaged and cannot be sent.", local: true);
            }

            var actual = FeedbackAttachment.Sniff(bytes);
            // The type read from the bytes must equal the declared type; an unrecognised one fails
            // even if declared.
            if (actual is null || actual != file.ContentType)
            {
                throw new FeedbackException("bad_request",
                    $"\"{file.Name}\" is not a PNG or JPEG picture or a plain text file.", local: true);
            }

            // The total sums decoded bytes, not base64 length, so MaxAttachmentBytes is about the
            // files themselves.
            total += bytes.Length;
        }

        if (total > limits.MaxAttachmentBytes)
        {
            throw new FeedbackException("too_large",
                $"The files come to {Size(total)}; at most {Size(limits.MaxAttachmentBytes)} can go at once. Remove one, or send a smaller picture.", local: true);
        }
    }

    /// <summary>How long a report's serialized form would be without the files' encoded data —
    /// for the UI to show how much of the server's body ceiling the text takes.</summary>
    public static long TextBytes(FeedbackReport report)
        => FeedbackJson.SubmitBody(report).Length - report.Attachments.Sum(a => (long)a.DataBase64.Length);

    /// <summary>A byte count a person can read.</summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes / 1048576.0:0.0} MB",
    };

    // 4. The wire --------------------------------------------------------------------

    private async Task<ClientIdentity> RegisterAgain(ClientIdentity failed, CancellationToken ct)
    {
        using (await _store.Lock(ct))
        {
            // Another caller may have already replaced the identity while this one waited for the
            // lock; using what they did is fine and avoids registering twice in a row.
            if (_store.Load(ServerKey) is { } current && current.ClientId != failed.ClientId)
                return current;

            _log("feedback: the server does not know this PC's client; registering again");
            // The failed identity is dropped before registering, so a failed registration leaves
            // none stored and the next call registers afresh.
            _store.Forget(ServerKey);
            return await RegisterLocked(ct);
        }
    }

    // The last second each request was signed with, so that the same request is never signed
    // twice with the same second.
    private static readonly Dictionary<string, long> LastStamp = new();

    /// <summary>
    /// The second to sign a request with: this PC's clock plus <see cref="ClockOffset"/>, lifted
    /// to at least a second past the last one used for the same request. Keyed by the request
    /// rather than globally, so different requests do not delay one another.
    /// </summary>
    private long Timestamp(string requestKey)
    {
        long now;
        lock (LastStamp)
        {
            // ClockOffset is added before the last-used comparison, so a changed offset still
            // cannot produce a second at or below one already used for the same request.
            now = DateTimeOffset.UtcNow.Add(ClockOffset).ToUnixTimeSeconds();
            // Two identical requests within one second get consecutive seconds: signed at 1000 and
            // 1000 again, the second goes out as 1001.
            if (LastStamp.TryGetValue(requestKey, out var last) && now <= last)
                now = last + 1;
            LastStamp[requestKey] = now;
            // Clearing drops every remembered second, so after it an identical request may again
            // be signed with a second already used.
            if (LastStamp.Count > 200)
                LastStamp.Clear(); // an unbounded set over a process's whole run is a leak dressed as a cache
        }
        return now;
    }

    /// <param name="identity">Null to send without a signature — only ping and register.</param>
    private async Task<JsonElement> SendOnce(
        HttpMethod method,
        string relative,
        byte[] body,
        ClientIdentity? identity,
        CancellationToken ct,
        TimeSpan timeout)
    {
        // Paths are resolved against Server, so they join under its path only if its address ends
        // in a slash.
        var uri = new Uri(Server, relative);
        using var req = new HttpRequestMessage(method, uri);
        req.Headers.UserAgent.ParseAdd(UserAgent);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Only POST carries a body; GET is sent without content, though an empty body is still
        // hashed and signed.
        if (method == HttpMethod.Post)
        {
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8",
            };
        }

        // The timestamp key covers client, method, path with query and body hash, so only an
        // identical request is pushed forward a second; a different body or path signs with the
        // plain clock.
        if (identity is not null)
        {
            var path = uri.PathAndQuery;
            var timestamp = Timestamp(
                identity.ClientId + " " + method.Method + " " + path + " " + FeedbackSigner.BodyHash(body));

            req.Headers.Add(FeedbackSigner.ClientHeader, identity.ClientId);
            req.Headers.Add(FeedbackSigner.TimestampHeader, timestamp.ToString(CultureInfo.InvariantCulture));
            req.Headers.Add(FeedbackSigner.SignatureHeader,
                FeedbackSigner.Sign(identity.ClientSecret, method.Method, path, timestamp, body));
        }

        // The linked source ends on either the caller's token or the timeout; the catch below
        // tells them apart by checking only the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _log($"feedback: {method.Method} {relative}: no answer within {timeout.TotalSeconds:0} s");
            throw new FeedbackException("network",
                $"{Server.Host} did not answer within {timeout.TotalSeconds:0} seconds.", local: true);
        }
        catch (HttpRequestException e)
        {
            _log($"feedback: {method.Method} {relative}: {e.Message}");
            throw new FeedbackException("network",
                $"{Server.Host} could not be reached ({e.Message}).", local: true, inner: e);
        }

        using (resp)
        {
            // Reads with the same linked token, so the timeout covers reading the body as well as
            // the headers.
            var raw = await resp.Content.ReadAsByteArrayAsync(cts.Token);
            var status = (int)resp.StatusCode;

            JsonElement? root = null;
            // Clone detaches the element from the document, which is disposed at the end of this
            // statement.
            try { using var doc = JsonDocument.Parse(raw); root = doc.RootElement.Clone(); }
            catch (JsonException) { /* judged below */ }

            // A 2xx whose body is not a JSON object is refused here, so callers can always call
            // TryGetProperty on what comes back.
            if (status is >= 200 and < 300)
            {
                // A 2xx the service's protocol was not spoken on — a search box that
                // accepted the query, an intercepting proxy's block page.
                if (root is not { ValueKind: JsonValueKind.Object } answer)
                    throw new FeedbackException("bad_reply",
                        $"{Server.Host} answered, but not with the feedback service's reply.", false, status);

                _log($"feedback: {method.Method} {relative} -> {status}");
                return answer;
            }

            // A missing, non-string or null error field all come out as server_error.
            var code = root is { ValueKind: JsonValueKind.Object } errorReply && errorReply.TryGetProperty("error", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString() ?? "server_error"
                : "server_error";

            // Redirects come here as 3xx because the shared handler does not follow them.
            var message = root is { ValueKind: JsonValueKind.Object } messageReply && messageReply.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? ""
                : status is >= 300 and < 400
                    ? $"{Server.Host} answered with a redirect ({status}), which the feedback client does not follow."
                    : $"{Server.Host} answered {status} without the feedback service's reply.";

            TimeSpan? retryAfter = null;
            // A retryAfter in the body wins over the Retry-After header; only the header's delta
            // form is read, not a date.
            if (root is { ValueKind: JsonValueKind.Object } retryReply && retryReply.TryGetProperty("retryAfter", out var ra) && ra.TryGetDouble(out var seconds))
                retryAfter = TimeSpan.FromSeconds(seconds);
            else if (resp.Headers.RetryAfter?.Delta is { } delta)
                retryAfter = delta;

            DateTimeOffset? serverTime = null;
            if (root is { ValueKind: JsonValueKind.Object } timeReply && timeReply.TryGetProperty("serverTime", out var st))
                serverTime = ReadTime(st);
            // The response Date header stands in for serverTime only for stale_timestamp, where
            // the caller needs the server's clock.
            serverTime ??= code == "stale_timestamp" ? resp.Headers.Date : null;

            _log($"feedback: {method.Method} {relative} -> {status} {code}: {message}");
            // Failures the server answered are never local; timeouts and unreachable hosts are.
            throw new FeedbackException(code, message, local: false, status, retryAfter, serverTime);
        }
    }

    private static DateTimeOffset? ReadTime(JsonElement v)
    {
        // A number is taken as seconds, possibly fractional: 1700000000.5 becomes 1700000000500
        // ms.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var ms))
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(ms * 1000));

        if (v.ValueKind == JsonValueKind.String && v.GetString() is { } s)
        {
            // A string of digits is read as whole unix seconds before any date format is tried.
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
                return DateTimeOffset.FromUnixTimeSeconds(epoch);
            if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed;
        }

        return null;
    }

    /// <summary>
    /// Missing, non-string and null properties all read as the empty string, so callers test Length
    /// rather than null.
    /// </summary>
    private static string Str(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Clip("abcdef", 3) gives "abc..."; the result may be three characters longer than n.
    /// </summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n] + "...";
}
