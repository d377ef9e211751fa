namespace BrameMex.AppKit.Licensing;

/// <summary>Where a license lives on this PC, and which site is asked.</summary>
public static class LicensePaths
{
    /// <summary>Where the distribution site is asked. Production when the override variable is not set.</summary>
    public static Uri Server => Resolve(Environment.GetEnvironmentVariable(UrlVariable));
    /// <summary>
    /// Used when the URL override variable is unset or whitespace.
    /// </summary>
    public const string DefaultServer = "https://www.license-site.example/api/license/v1/";

    /// <summary>The override variable naming another site (a test server, or a local replica of the API).</summary>
    public const string UrlVariable = "BRAMEMEX_LICENSE_URL";

    /// <summary>The override variable that takes the whole data folder somewhere for one run (testing); production never sets it.</summary>
    public const string DataVariable = "BRAMEMEX_LICENSE_DATA";
    private static string? DataOverride
    {
        // An empty value counts as unset, so the real data folders are used.
        get { string? d = Environment.GetEnvironmentVariable(DataVariable); return d is { Length: > 0 } ? d : null; }
    }

    /// <summary>
    /// The override variable that allows development licenses. Set it in
    /// the environment of a development program only.
    /// </summary>
    public const string DevVariable = "BRAMEMEX_LICENSE_DEV";

    /// <summary>True when DevVariable is set to 1.</summary>
    public static bool DevelopmentAllowed => Environment.GetEnvironmentVariable(DevVariable)?.Trim() == "1";

    /// <summary>True when the distribution site is overridden (test server or local replica); production never sets the variable.</summary>
    public static bool IsTestServer
    {
        // Any non-empty value counts, even one that Resolve would refuse.
        get { string? u = Environment.GetEnvironmentVariable(UrlVariable); return u is { Length: > 0 }; }
    }

    /// <summary>The override of where the license and the local licensing state live, for testing the checker and a program's license handling against a local server without touching the real data; false in production.</summary>
    public static bool IsTestData => DataOverride is not null;

    /// <summary>The license file, in the user's roaming app data.</summary>
    public static string LicenseFile => DataOverride is { } d
        ? Path.Combine(d, "license.json")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrameMex", "License", "license.json");

    /// <summary>The local licensing state, in local app data for this PC.</summary>
    public static string StateFile => DataOverride is { } d
        ? Path.Combine(d, "state.json")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameMex", "License", "state.json");

    /// <summary>Turn an override string into a server address: plain http is only to 127.0.0.1, for tests on their own PC.</summary>
    public static Uri Resolve(string? overrideUrl)
    {
        // A blank or whitespace override means production. Anything else must pass Check, and an
        // invalid value throws.
        return string.IsNullOrWhiteSpace(overrideUrl) ? new(DefaultServer) : Check(overrideUrl.Trim(), allowLoopbackHttp: true);
    }

    /// <summary>Check one address: https, or plain http only to 127.0.0.1 when permitted; no user name, no query, no fragment.</summary>
    public static Uri Check(string url, bool allowLoopbackHttp)
    {
        // A trailing slash is added, so relative API paths resolve under the last folder instead
        // of replacing it.
        if (!url.EndsWith('\u002f'))
        {
            url += "/";
        }
        return !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            ? throw new ArgumentException($"not a web address: {url}")
            : uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
            ? throw new ArgumentException($"the license server address may not hold a user name, a query or a fragment: {url}")
            : uri.Scheme is var scheme && scheme != Uri.UriSchemeHttps && !(scheme == Uri.UriSchemeHttp && allowLoopbackHttp && uri.Host == "127.0.0.1")
            ? throw new ArgumentException($"the license server must be an https address (plain http only to 127.0.0.1, for tests): {url}")
            : uri;
    }

    /// <summary>The key a state record is kept under for one site: the site's address, lower-cased, with a trailing slash.</summary>
    public static string Key(Uri server) => server.AbsoluteUri.TrimEnd('/').ToLowerInvariant() + "/";
}
