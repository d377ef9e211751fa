namespace BrameMex.AppKit.Feedback;

/// <summary>The files this client keeps, and where the test server is, or is not.</summary>
public static class FeedbackPaths
{
    /// <summary>Switch the client to a test server (<c>http://127.0.0.1:PORT/v1/</c>).</summary>
    public const string UrlVariable = "BRAMEMEX_FEEDBACK_URL";

    /// <summary>Move the whole local feedback folder: the identity, the queue, the history.</summary>
    public const string DataVariable = "BRAMEMEX_FEEDBACK_DATA";

    /// <summary>The published endpoint.</summary>
    public const string DefaultServer = "https://feedback.example/api/feedback/v1/";

    /// <summary>Addresses the feedback service no longer answers on. A client that still holds one of
    /// these counts as a client of the default server.</summary>
    public static readonly string[] RetiredServers = { "https://old-feedback.example/api/feedback/v1/" };

    /// <summary>Test server, or not.</summary>
    public static bool IsTestServer
    {
        // Whitespace counts as no override, as in Resolve, which then uses the default server.
        get { return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(UrlVariable)); }
    }

    /// <summary>The server a report goes to.</summary>
    public static Uri Server => Resolve(Environment.GetEnvironmentVariable(UrlVariable));

    /// <summary>The given address if there is one, otherwise the default. A mistyped address is an
    /// <see cref="ArgumentException"/>, never the default.</summary>
    public static Uri Resolve(string? overrideUrl) =>
        !string.IsNullOrWhiteSpace(overrideUrl) ? Check(overrideUrl.Trim(), allowLoopbackHttp: true) : new Uri(DefaultServer);

    /// <summary>Well-formed, no credentials in the address, and nothing but https (or http to the test
    /// host) is acceptable.</summary>
    public static Uri Check(string url, bool allowLoopbackHttp)
    {
        // The slash is added first so a base path such as "/v1" keeps its last segment when
        // relative paths are resolved against it.
        if (!url.EndsWith('/')) url += "/";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) throw new ArgumentException("not a web address: " + url);
        // Credentials, a query or a fragment would travel with every request built from this base,
        // so any of them rejects the address.
        if (u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0)
            throw new ArgumentException("the feedback server address may not hold a user name, a query or a fragment: " + url);
        var allowed = u.Scheme == Uri.UriSchemeHttps
            || (u.Scheme == Uri.UriSchemeHttp && allowLoopbackHttp && u.Host == "127.0.0.1");
        if (!allowed) throw new ArgumentException("the feedback server must be an https address (plain http only to 127.0.0.1, for tests): " + url);
        return u;
    }

    /// <summary>
    /// The identity file sits under the roaming folder while the outbox and history use the local
    /// one, unless the data variable moves both to the same folder.
    /// </summary>
    public static string ClientFile =>
        Path.Combine(DataOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrameMex", "Feedback"), "client.json");
    public static string LocalFolder =>
        DataOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameMex", "Feedback");
    public static string OutboxFolder => Path.Combine(LocalFolder, "outbox");
    public static string SentFile => Path.Combine(LocalFolder, "sent.json");
    private static string? DataOverride =>
        Environment.GetEnvironmentVariable(DataVariable) is { Length: > 0 } d ? d : null;

    /// <summary>A server address in a single comparable form: lower case, one trailing slash.</summary>
    public static string Key(Uri server) => server.AbsoluteUri.TrimEnd('/').ToLowerInvariant() + "/";

    public static bool SameServer(string? a, string? b) =>
        a is { } x && b is { } y && string.Equals(Current(x).TrimEnd('/'), Current(y).TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>A retired address stands for the default server.</summary>
    private static string Current(string address)
    {
        // An address matching a retired entry is mapped to the default, so old outbox items and
        // tickets still count as the default server's.
        foreach (var retired in RetiredServers)
            if (string.Equals(retired.TrimEnd('/'), address.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                return DefaultServer;
        return address;
    }
}
