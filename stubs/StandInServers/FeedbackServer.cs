// A plain stand-in for the maker's feedback server (BRAMEMEX_FEEDBACK_URL=http://127.0.0.1:PORT/v1/).
// It is not the maker's software. Under /v1/ it serves what the feedback client calls: ping,
// register, submit, answer, mine, checkin, jobs and usage. It gives out client ids and secrets,
// checks the signature and time of every signed request, and keeps what it is sent in memory, or
// in DIR/feedback.json when it is given a folder. Its one way of its own, for a person or a test:
// GET /tickets/ID shows a ticket as its status page would, and POST /tickets/ID with
// {"status", "statusLabel", "fixedIn", "question"} (any of them) changes it or asks a question.

using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInServers;

/// <summary>
/// Serves a small JSON API over HTTP: Start passes Site.Handle as the handler, which reads the
/// whole body before taking a lock on the shared _root tree, routes on method and path, and, when a
/// folder was given, rewrites feedback.json after every answer below 300, GETs included. Signed
/// calls pass through Signed, which looks up the client by its header and rejects a timestamp more
/// than Window seconds off. It then compares the signature with a lowercase-hex HMAC-SHA256 keyed
/// by the client's secret, and refuses a repeated client-and-signature pair before dispatching.
/// That seen set lives only in memory, so it is never written to the file and starts empty on each
/// Start. Tickets are numbered "FB-" plus the stored next counter, and Public leaves out the client
/// id, the update time in seconds, the report and the answers before a ticket is shown.
/// </summary>
public static class FeedbackServer
{
    public const int MaxBodyBytes = 65536, MaxAttachments = 3;
    public const long MaxAttachmentBytes = 5242880;
    public static readonly string[] Kinds = ["bug", "feature", "question", "praise", "other"];

    /// <summary>How far a request's time may be from the server's, in seconds.</summary>
    public const long Window = 300;

    /// <summary>Starts the stand-in on http://127.0.0.1:PORT/; disposing the result stops it.</summary>
    public static IDisposable Start(int port, string? folder = null) => StandIn.Serve(port, new Site(port, folder).Handle);

    private sealed class Site(int port, string? folder)
    {
        private readonly JsonObject _root = Load(folder);
        private readonly HashSet<string> _seen = [];

        private static JsonObject Load(string? folder)
        {
            var file = folder is null ? null : Path.Combine(Directory.CreateDirectory(folder).FullName, "feedback.json");
            var root = file is not null && File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
            foreach (var name in new[] { "clients", "tickets", "checkins", "usage" }) root[name] ??= new JsonObject();
            root["jobs"] ??= new JsonArray();
            root["next"] ??= 1001;
            return root;
        }

        public async Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new MemoryStream();
            await request.InputStream.CopyToAsync(body);
            var path = StandIn.PathOf(context);
            (int Status, JsonObject Body) answer;
            lock (_root)
            {
                answer = (request.HttpMethod, path) switch
                {
                    ("GET", "v1/ping") => (200, new JsonObject
                    {
                        ["ok"] = true, ["api"] = 1, ["kinds"] = new JsonArray([.. Kinds.Select(k => (JsonNode?)k)]),
                        ["maxBodyBytes"] = MaxBodyBytes, ["maxAttachmentBytes"] = MaxAttachmentBytes,
                        ["maxAttachments"] = MaxAttachments, ["minClientApi"] = 1,
                    }),
                    ("POST", "v1/register") => Register(body.ToArray()),
                    ("POST", "v1/submit" or "v1/answer" or "v1/checkin" or "v1/jobs" or "v1/usage") or ("GET", "v1/mine")
                        => Signed(request, path[3..], body.ToArray()),
                    ("GET" or "POST", _) when path.StartsWith("tickets/") => Ticket(request.HttpMethod, path[8..], body.ToArray()),
                    _ => Fail(404, "not_found", $"The feedback server has no {request.HttpMethod} {request.Url!.AbsolutePath}."),
                };
                if (answer.Status < 300 && folder is not null)
                    File.WriteAllText(Path.Combine(folder, "feedback.json"), _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            await StandIn.Json(context, answer.Status, answer.Body);
        }

        private static (int, JsonObject) Fail(int status, string code, string message) =>
            (status, new JsonObject { ["error"] = code, ["message"] = message });

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string Iso(long seconds) =>
            DateTimeOffset.FromUnixTimeSeconds(seconds).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        private static JsonObject? Read(byte[] body)
        {
            try { return JsonNode.Parse(body) as JsonObject; }
            catch (JsonException) { return null; }
        }

        private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

        private (int, JsonObject) Register(byte[] body)
        {
            if (Read(body) is not { } who) return Fail(400, "bad_request", "register takes {name, programId, version}.");
            var id = Hex(RandomNumberGenerator.GetBytes(16));
            var secret = Hex(RandomNumberGenerator.GetBytes(32));
            _root["clients"]![id] = new JsonObject
            {
                ["secret"] = secret, ["name"] = who["name"]?.DeepClone(), ["programId"] = who["programId"]?.DeepClone(),
                ["version"] = who["version"]?.DeepClone(), ["issuedAt"] = Iso(Now),
            };
            return (200, new JsonObject { ["clientId"] = id, ["clientSecret"] = secret, ["issuedAt"] = Iso(Now) });
        }

        /// <summary>Checks the client, the time and the signature over METHOD, path and query, time
        /// and the body's SHA-256, then runs the endpoint for that client.</summary>
        private (int, JsonObject) Signed(HttpListenerRequest request, string endpoint, byte[] body)
        {
            var id = request.Headers["X-BrameMex-Client"] ?? "";
            if (_root["clients"]![id] is not JsonObject client)
                return Fail(401, "unknown_client", "This server does not know the client; register again.");
            if (!long.TryParse(request.Headers["X-BrameMex-Timestamp"], NumberStyles.None, CultureInfo.InvariantCulture, out var time)
                || Math.Abs(Now - time) > Window)
            {
                var (status, error) = Fail(401, "stale_timestamp", "The request's time is too far from the server's.");
                error["serverTime"] = Now;
                return (status, error);
            }
            var canonical = $"{request.HttpMethod}\n{request.RawUrl}\n{time}\n{Hex(SHA256.HashData(body))}";
            var expected = HMACSHA256.HashData(Encoding.ASCII.GetBytes((string)client["secret"]!), Encoding.UTF8.GetBytes(canonical));
            var signature = request.Headers["X-BrameMex-Signature"] ?? "";
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hex(expected)), Encoding.ASCII.GetBytes(signature)))
                return Fail(401, "bad_signature", "The request's signature does not match.");
            if (!_seen.Add(id + " " + signature))
                return Fail(401, "replayed", "This request was sent before.");

            if (endpoint == "mine")
            {
                long? since = long.TryParse(request.QueryString["since"], out var s) ? s : null;
                var items = _root["tickets"]!.AsObject().Select(t => t.Value!.AsObject())
                    .Where(t => (string?)t["client"] == id && (since is null || (long)t["updated"]! >= since))
                    .Select(Public);
                return (200, new JsonObject { ["items"] = new JsonArray([.. items]), ["serverTime"] = Now });
            }
            if (Read(body) is not { } sent) return Fail(400, "bad_request", $"{endpoint} takes a JSON object.");
            return endpoint switch
            {
                "submit" => Submit(id, sent, body.Length),
                "answer" => Answer(id, sent),
                "checkin" => CheckIn(sent),
                "jobs" => Jobs(id, sent),
                _ => Usage(id, sent),
            };
        }

        /// <summary>The files' problem in the client's words, or null when they pass.</summary>
        private static (int, JsonObject)? CheckFiles(JsonArray files)
        {
            if (files.Count > MaxAttachments) return Fail(413, "too_large", $"At most {MaxAttachments} files can go at once.");
            long total = 0;
            foreach (var file in files)
            {
                try { total += Convert.FromBase64String((string?)file?["dataBase64"] ?? "").Length; }
                catch (FormatException) { return Fail(400, "bad_request", $"\"{file?["name"]}\" is damaged."); }
            }
            return total > MaxAttachmentBytes ? Fail(413, "too_large", "The files are too large.") : null;
        }

        private static long DataLength(JsonArray files) => files.Sum(f => (long)((string?)f?["dataBase64"] ?? "").Length);

        private (int, JsonObject) Submit(string client, JsonObject report, int length)
        {
            var files = report["attachments"] as JsonArray ?? [];
            if (!Kinds.Contains((string?)report["kind"]))
                return Fail(400, "bad_request", $"The server does not take reports of the kind \"{report["kind"]}\".");
            if (string.IsNullOrWhiteSpace((string?)report["title"]))
                return Fail(400, "bad_request", "A report needs a title.");
            if (CheckFiles(files) is { } refused) return refused;
            if (length - DataLength(files) > MaxBodyBytes) return Fail(413, "too_large", "The report's text is too long.");

            var number = (int)_root["next"]!;
            _root["next"] = number + 1;
            var ticket = "FB-" + number;
            var now = Now;
            _root["tickets"]![ticket] = new JsonObject
            {
                ["ticket"] = ticket, ["title"] = report["title"]!.DeepClone(), ["kind"] = report["kind"]!.DeepClone(),
                ["program"] = report["program"]?.DeepClone(), ["version"] = report["version"]?.DeepClone(), ["status"] = "new",
                ["submittedAt"] = Iso(now), ["updatedAt"] = Iso(now), ["statusUrl"] = $"http://127.0.0.1:{port}/tickets/{ticket}",
                ["client"] = client, ["updated"] = now, ["report"] = report.DeepClone(), ["answers"] = new JsonArray(),
            };
            return (200, new JsonObject
            {
                ["ticket"] = ticket, ["status"] = "new", ["statusUrl"] = $"http://127.0.0.1:{port}/tickets/{ticket}", ["priority"] = false,
            });
        }

        private (int, JsonObject) Answer(string client, JsonObject sent)
        {
            if (_root["tickets"]![(string?)sent["ticket"] ?? ""] is not JsonObject ticket || (string?)ticket["client"] != client)
                return Fail(404, "not_found", "No report of this client has that ticket.");
            if (ticket["question"] is not JsonObject question)
                return Fail(409, "no_question", "No question waits on this report.");
            var files = sent["attachments"] as JsonArray ?? [];
            if (CheckFiles(files) is { } refused) return refused;
            // The status is left alone: an answer is a remark on the report.
            ticket["answers"]!.AsArray().Add(new JsonObject
            {
                ["question"] = question["id"]!.DeepClone(), ["answer"] = sent["answer"]?.DeepClone(),
                ["attachments"] = files.DeepClone(), ["at"] = Iso(Now),
            });
            ticket.Remove("question");
            Touch(ticket);
            return (200, new JsonObject { ["ticket"] = ticket["ticket"]!.DeepClone(), ["status"] = ticket["status"]!.DeepClone(), ["statusLabel"] = ticket["statusLabel"]?.DeepClone() });
        }

        private (int, JsonObject) CheckIn(JsonObject sent)
        {
            var key = $"{sent["programId"]}/{sent["installId"]}";
            var checkins = _root["checkins"]!.AsObject();
            if ((bool?)sent["forget"] == true)
            {
                checkins.Remove(key);
                return (200, new JsonObject { ["forgotten"] = true });
            }
            // A count of the same install and version seen within the hour is not recorded again.
            if (checkins[key] is JsonObject last && Now - (long)last["at"]! < 3600 && (string?)last["version"] == (string?)sent["version"])
                return (200, new JsonObject { ["recorded"] = false });
            var record = sent.DeepClone().AsObject();
            record["at"] = Now;
            checkins[key] = record;
            return (200, new JsonObject { ["recorded"] = true });
        }

        private (int, JsonObject) Jobs(string client, JsonObject sent)
        {
            if (sent["records"] is not JsonArray records) return Fail(400, "bad_request", "jobs takes {programId, records}.");
            foreach (var record in records)
                _root["jobs"]!.AsArray().Add(new JsonObject
                {
                    ["programId"] = sent["programId"]?.DeepClone(), ["client"] = client, ["at"] = Now, ["record"] = record?.DeepClone(),
                });
            return (200, new JsonObject { ["accepted"] = records.Count });
        }

        private (int, JsonObject) Usage(string client, JsonObject sent)
        {
            if (sent["records"] is not JsonArray records || (string?)sent["batch"] is not { Length: > 0 } batch)
                return Fail(400, "bad_request", "usage takes {programId, pcId, account, version, batch, records}.");
            var usage = _root["usage"]!.AsObject();
            if (usage.ContainsKey(batch)) return (200, new JsonObject { ["accepted"] = 0, ["duplicate"] = true });
            var record = sent.DeepClone().AsObject();
            record["client"] = client;
            record["at"] = Now;
            usage[batch] = record;
            return (200, new JsonObject { ["accepted"] = records.Count, ["duplicate"] = false });
        }

        /// <summary>The stand-in's own way in: GET shows the ticket, POST changes its status, label or
        /// fixed-in version, or asks the question given.</summary>
        private (int, JsonObject) Ticket(string method, string number, byte[] body)
        {
            if (_root["tickets"]![number] is not JsonObject ticket) return Fail(404, "not_found", $"There is no ticket {number}.");
            if (method == "POST")
            {
                if (Read(body) is not { } change) return Fail(400, "bad_request", "Send {status, statusLabel, fixedIn, question}, any of them.");
                foreach (var name in new[] { "status", "statusLabel", "fixedIn" })
                    if (change.ContainsKey(name)) ticket[name] = change[name]?.DeepClone();
                if ((string?)change["question"] is { Length: > 0 } text)
                {
                    var id = (int?)_root["nextQuestion"] ?? 1;
                    _root["nextQuestion"] = id + 1;
                    ticket["question"] = new JsonObject { ["id"] = id, ["text"] = text, ["askedAt"] = Iso(Now) };
                }
                Touch(ticket);
            }
            return (200, Public(ticket));
        }

        private static void Touch(JsonObject ticket)
        {
            ticket["updated"] = Now;
            ticket["updatedAt"] = Iso(Now);
        }

        /// <summary>A ticket as the client lists it, without what only the server keeps.</summary>
        private static JsonObject Public(JsonObject ticket)
        {
            var shown = new JsonObject();
            foreach (var name in new[] { "ticket", "title", "kind", "program", "version", "status", "statusLabel", "fixedIn", "submittedAt", "updatedAt", "statusUrl", "question" })
                if (ticket[name] is { } value) shown[name] = value.DeepClone();
            return shown;
        }
    }
}
