using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Licensing;

/// <summary>
/// The licensing client. Every failure surfaces as a
/// <see cref="LicenseException"/> carrying one of the service's error codes.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>The only protocol version this client speaks.</summary>
    public const int ClientApi = 1;

    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        // Redirects are never followed: a 30x must fail loudly rather than
        // be rewritten (see Send).
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.All,
    }) { Timeout = Timeout.InfiniteTimeSpan };

    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpClient _http;
    private readonly Action<string> _log;

    public LicenseClient(LicenseProgram program, Uri? server = null,
        HttpMessageHandler? handler = null, Action<string>? log = null)
    {
        Program = program;
        var requested = server ?? LicensePaths.Server;
        // Test mode only when the requested server is the configured one.
        var isTest = LicensePaths.IsTestServer && LicensePaths.Key(LicensePaths.Server) == LicensePaths.Key(requested);
        Server = LicensePaths.Check(requested.AbsoluteUri, isTest);
        _log = log ?? (_ => { });
        // A caller-supplied handler gets its own HttpClient with no timeout, because Send enforces
        // the deadline per call; redirect and decompression settings then come from that handler,
        // not from SharedHttp.
        _http = handler is null
            ? SharedHttp
            : new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public LicenseProgram Program { get; }
    public Uri Server { get; }
    private string UserAgent =>
        $"BrameMex-License/{typeof(LicenseClient).Assembly.GetName().Version?.ToString(3) ?? "1"} " +
        $"({Program.Id}/{Program.Version})";

    /// <summary>
    /// Fetches the service's ping record: api level, issuer and revoked issuers.
    /// </summary>
    public async Task<LicensePing> Ping(CancellationToken ct = default)
    {
        var reply = (await Send(HttpMethod.Get, "ping", null, ct, TimeSpan.FromSeconds(20))).Body ?? throw BadReply();
        // Non-string entries in "revokedIssuers" are dropped; a missing or non-array value gives
        // an empty list.
        var revoked = reply["revokedIssuers"] is JsonArray arr
            ? arr.Select(n => LicenseLocalState.Text(n)).OfType<string>().ToList()
            : [];
        return new(
            reply["ok"] is JsonValue v && v.TryGetValue<bool>(out var up) && up,
            LicenseLocalState.Int(reply["api"]),
            reply["issuer"] as JsonObject,
            revoked,
            Math.Max(1, LicenseLocalState.Int(reply["minClientApi"])));
    }

    /// <summary>
    /// Asks for a code by e-mail; <paramref name="consentText"/> is sent as given.
    /// </summary>
    public Task Register(string name, string email, string installId, string consentText, CancellationToken ct = default)
        => Send(HttpMethod.Post, "register", new()
        {
            ["name"] = name,
            ["email"] = email,
            ["program"] = Program.Name,
            ["programId"] = Program.Id,
            ["version"] = Program.Version,
            ["installId"] = installId,
            ["consentText"] = consentText,
        }, ct, TimeSpan.FromSeconds(30));

    public Task Restore(string email, string installId, CancellationToken ct = default)
        => Send(HttpMethod.Post, "restore", new()
        {
            ["email"] = email,
            ["program"] = Program.Name,
            ["programId"] = Program.Id,
            ["version"] = Program.Version,
            ["installId"] = installId,
        }, ct, TimeSpan.FromSeconds(30));

    /// <summary>
    /// Exchanges the code for a signed <see cref="LicenseFile"/>.
    /// </summary>
    public async Task<LicenseFile> Verify(string email, string code, string installId, CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Post, "verify", new()
        {
            ["email"] = email,
            ["code"] = code,
            ["installId"] = installId,
            ["program"] = Program.Name,
            ["programId"] = Program.Id,
            ["version"] = Program.Version,
        }, ct, TimeSpan.FromSeconds(30));
        return LicenseFromReply(r.Body);
    }

    /// <summary>
    /// Activates <paramref name="license"/> for this installation.
    /// </summary>
    public async Task Activate(LicenseFile license, string installId, string? computerName = null,
        CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["license"] = license.ToJson(),
            ["installId"] = installId,
            ["program"] = Program.Name,
            ["programId"] = Program.Id,
            ["version"] = Program.Version,
        };
        // An absent key, never an empty one.
        if (computerName is { Length: > 0 })
            body["computerName"] = computerName;
        await Send(HttpMethod.Post, "activate", body, ct, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Re-verifies <paramref name="license"/>. <c>null</c> means the service
    /// answered 304 and the stored file stands.
    /// </summary>
    public async Task<LicenseFile?> Refresh(LicenseFile license, CancellationToken ct = default)
    {
        var (status, o) = await Send(HttpMethod.Post, "refresh", new()
        {
            ["license"] = license.ToJson(),
        }, ct, TimeSpan.FromSeconds(30));
        // Only a 304 means "unchanged"; any other 2xx must carry a license file, or it throws.
        return status == 304 ? null : LicenseFromReply(o);
    }

    /// <summary>
    /// The service's verdict on one license.
    /// </summary>
    public async Task<LicenseStatus> Status(string licenseId, CancellationToken ct = default)
    {
        // The id is percent-escaped so characters such as '&' or '?' cannot alter the query.
        var reply = (await Send(HttpMethod.Get, "status?id=" + Uri.EscapeDataString(licenseId), null, ct, TimeSpan.FromSeconds(20))).Body ?? throw BadReply();
        return new LicenseStatus(
            LicenseLocalState.Text(reply["status"]) ?? throw BadReply(),
            LicenseLocalState.Text(reply["tier"]),
            LicenseLocalState.Text(reply["supporterUntil"]));
    }

    private LicenseException BadReply()
        => new("bad_reply", $"{Server.Host} answered, but not with the license service's reply.");

    /// <summary>
    /// Accepts the license file either bare or wrapped in a <c>license</c> object.
    /// </summary>
    private LicenseFile LicenseFromReply(JsonObject? o)
    {
        // A reply is taken as the license itself when it has a "payload" key; otherwise the
        // "license" object is used. If neither is present, the result is a bad reply.
        var file = o?["payload"] is not null ? o
            : o?["license"] as JsonObject;
        try
        {
            return LicenseFile.FromJson(file ?? throw BadReply());
        }
        catch (LicenseException ex) when (ex.Code == "bad_license")
        {
            throw new LicenseException("bad_reply", $"{Server.Host} answered without a license file.");
        }
    }

    /// <summary>
    /// The single wire exchange. Returns the status with the parsed JSON
    /// object (<c>null</c> for a 304); throws <see cref="LicenseException"/>
    /// on transport failure or any other non-success status.
    /// </summary>
    private async Task<(int Status, JsonObject? Body)> Send(HttpMethod method, string relative, JsonObject? body,
        CancellationToken ct, TimeSpan timeout)
    {
        // Relative resolution drops the last path segment of Server unless it ends with '/', so
        // the server URI's path decides where "ping" lands.
        var url = new Uri(Server, relative);
        using var req = new HttpRequestMessage(method, url);
        req.Headers.UserAgent.ParseAdd(UserAgent);
        req.Headers.Accept.Add(new("application/json"));
        if (body is not null)
        {
            req.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Json));
            req.Content.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
        }

        // Log the method and the path only — never the body: a verify body
        // carries a code.
        var name = relative.Split('?')[0];
        // A linked source so each call gets its own deadline while still honouring the caller's
        // token; HttpClient.Timeout is infinite, so this is the only timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _log($"license: {method.Method} {name}: no answer within {timeout.TotalSeconds:0} s");
            throw new LicenseException("network", $"{Server.Host} did not answer within {timeout.TotalSeconds:0} seconds.", local: true);
        }
        catch (HttpRequestException ex)
        {
            _log($"license: {method.Method} {name}: {ex.Message}");
            throw new LicenseException("network", $"{Server.Host} could not be reached ({ex.Message}).", local: true, inner: ex);
        }
        using (resp)
        {
            var status = (int)resp.StatusCode;
            // The body is read before the 304 check so the response is fully drained inside the
            // same timeout; the shared handler reuses the connection afterwards.
            var bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token);
            if (status == 304)
            {
                _log($"license: {method.Method} {name} -> 304");
                return (304, null);
            }

            JsonObject? reply = null;
            // Any JSON that is not an object, such as an array or a bare string, also leaves reply
            // null, so it is handled like an empty body.
            try { reply = bytes.Length > 0 ? JsonNode.Parse(bytes) as JsonObject : null; }
            catch (JsonException) { /* reported below as a malformed reply */ }

            if (status is >= 200 and < 300)
            {
                // A 2xx whose body is absent or not a JSON object is reported
                // as a bad reply rather than handed to the callers.
                if (reply is null)
                    throw new LicenseException("bad_reply",
                        $"{Server.Host} answered, but not with the license service's reply.", httpStatus: status);
                _log($"license: {method.Method} {name} -> {status}");
                return (status, reply);
            }

            // 3xx and anything with no body of its own are not one of the
            // service's replies, and the message says what actually happened.
            var code = LicenseLocalState.Text(reply?["error"]) ?? (reply is null ? "bad_reply" : "server_error");
            var message = LicenseLocalState.Text(reply?["message"])
                ?? (status is >= 300 and < 400
                    ? $"{Server.Host} answered with a redirect ({status}), which the license client does not follow."
                    : $"{Server.Host} answered {status} without the license service's reply.");
            // A numeric "retryAfter" in the body overrides the Retry-After header; a header given
            // as a date rather than a delta yields null. For example, a body value of 1.5 gives a
            // 1.5 s wait.
            var retry = reply?["retryAfter"] is JsonValue v && v.TryGetValue<double>(out var sec)
                ? TimeSpan.FromSeconds(sec)
                : resp.Headers.RetryAfter?.Delta;
            _log($"license: {method.Method} {name} -> {status} {code}");
            throw new LicenseException(code, message, httpStatus: status, retryAfter: retry);
        }
    }

}

/// <summary>
/// A failed license exchange, carrying the service's error code.
/// </summary>
public sealed class LicenseException : Exception
{
    public LicenseException(string code, string message, bool local = false, int? httpStatus = null,
        TimeSpan? retryAfter = null, Exception? inner = null) : base(message, inner)
    {
        Code = code;
        Local = local;
        HttpStatus = httpStatus;
        RetryAfter = retryAfter;
    }

    public string Code { get; }
    /// <summary>Caused by this machine, not by the service.</summary>
    public bool Local { get; }
    public int? HttpStatus { get; }
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Only these codes are worth retrying as is; every other code from the service, for example a
    /// rejected code, is final.
    /// </summary>
    public bool IsTransient => Code is
        "network" or "server_error" or "rate_limited" or "bad_reply";
}
