using System.Globalization;
using System.Text.Json;
using BrameMex.AppKit.Downloads;

namespace BrameMex.AppKit.Setup;

/// <summary>One release channel of .NET, as Microsoft lists it.</summary>
/// <param name="Channel">"8.0".</param>
/// <param name="LatestRuntime">The newest version Microsoft has shipped in this channel, "8.0.27".</param>
/// <param name="Security">True when <see cref="LatestRuntime"/> fixes a security hole in this channel.</param>
/// <param name="SupportPhase">"active", "maintenance" or "eol".</param>
/// <param name="EndOfSupport">When Microsoft stops fixing this channel, or null if it has no date yet.</param>
/// <param name="ReleaseType">"lts" or "sts".</param>
public sealed record DotNetChannel(
    string Channel,
    string LatestRuntime,
    bool Security,
    string SupportPhase,
    DateTime? EndOfSupport,
    string ReleaseType)
{
    /// <summary>The channel's latest runtime as a comparable version. Null when it is missing or malformed.</summary>
    public Version LatestVersion => DotNetReleases.ParseVersion(LatestRuntime);
}

/// <summary>
/// Microsoft's release index for .NET: which channels exist, which have stopped getting
/// security fixes, and the exact version each one ships.
/// </summary>
public static class DotNetReleases
{
    public const string IndexUrl = "https://builds.dotnet.microsoft.com/dotnet/release-metadata/releases-index.json";

    public static readonly TimeSpan RefreshEvery = TimeSpan.FromDays(1);

    /// <summary>
    /// A Windows settings URI, opened like a link.
    /// </summary>
    public const string WindowsUpdatePage = "ms-settings:windowsupdate";
    public const string DownloadPage = "https://dotnet.microsoft.com/download/dotnet";

    /// <summary>Where the last successful fetch is kept.</summary>
    public static string CachePath => AppKitPaths.Sub("dotnet releases-index.json");

    /// <summary>"8.0.30" becomes 8.0.30, "9.0.0-preview.7.24405.7" becomes null.</summary>
    public static Version ParseVersion(string text)
    {
        // Any hyphen marks a prerelease, which Version cannot parse and which is never treated as
        // newer.
        if (text.Contains('-'))
        {
            return null;
        }

        return Version.TryParse(text, out Version v) ? v : null;
    }

    public static List<DotNetChannel> Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        var list = new List<DotNetChannel>();
        foreach (JsonElement r in doc.RootElement.GetProperty("releases-index").EnumerateArray())
        {
            // A missing or non-string property reads as "", so one odd entry does not stop the
            // parse.
            string S(string name) => r.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : "";

            // An empty or differently formatted date gives null, shown later as a date not yet
            // set.
            DateTime? eol = DateTime.TryParseExact(S("eol-date"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : null;

            // Only a JSON true counts; a missing or string value is false.
            bool security = r.TryGetProperty("security", out JsonElement sec) && sec.ValueKind == JsonValueKind.True;

            list.Add(new DotNetChannel(S("channel-version"), S("latest-runtime"), security,
                S("support-phase"), eol, S("release-type")));
        }

        return list;
    }

    /// <summary>The copy built into this assembly when the build was made. Works offline.</summary>
    public static List<DotNetChannel> BuiltIn()
    {
        using Stream s = typeof(DotNetReleases).Assembly.GetManifestResourceStream("releases-index.json");
        using var reader = new StreamReader(s);
        return Parse(reader.ReadToEnd());
    }

    /// <summary>The best copy available right now: the one a test pointed at, else the downloaded one, else
    /// the one built in.</summary>
    public static (List<DotNetChannel> Channels, string Source) Best()
    {
        // A test hook: when it names an existing file, that file wins over the cache and the
        // built-in copy.
        string seam = Environment.GetEnvironmentVariable("BRAMEMEX_DOTNET_INDEX");
        if (seam is { Length: > 0 } && File.Exists(seam))
        {
            return (Parse(File.ReadAllText(seam)), "test index " + seam);
        }

        // An unreadable or malformed cache falls back to the built-in copy; the test file above
        // has no such fallback.
        try
        {
            if (File.Exists(CachePath))
            {
                return (Parse(File.ReadAllText(CachePath)),
                    "Microsoft's release index, read " + File.GetLastWriteTime(CachePath).ToString("yyyy-MM-dd HH:mm"));
            }
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A bad cache is not worth stopping on: fall through to the copy built in.
        }

        // Reached when there is no cache or it failed to parse.
        return (BuiltIn(), "the copy of Microsoft's release index built into this version");
    }

    /// <summary>Whether the downloaded copy is overdue.</summary>
    public static bool Stale()
        => !File.Exists(CachePath) || DateTime.Now - File.GetLastWriteTime(CachePath) > RefreshEvery;

    /// <summary>Downloads the index when it is overdue.</summary>
    public static async Task<bool> RefreshIfStale(CancellationToken ct)
    {
        // Within a day of the last write nothing is fetched, so at most one download a day.
        if (!Stale())
        {
            return false;
        }
        
        string text = await Downloader.GetText(IndexUrl, ct);
        // Parse also throws on malformed JSON, which likewise leaves the cache untouched.
        if (Parse(text).Count == 0)
        {
            // Keep the copy that was there, so a bad download cannot erase the last good answer.
            throw new InvalidDataException("Microsoft's release index has no versions in it");
        }
        
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
        // Written to a side file, then moved over, so a crash mid-write never leaves a half file
        // as the cache.
        string tmp = CachePath + ".part";
        await File.WriteAllTextAsync(tmp, text, ct);
        File.Move(tmp, CachePath, true);
        return true;
    }

    /// <summary>A check row for the .NET runtime this program loaded with.</summary>
    /// <param name="runtime">The framework version the program is actually running on.</param>
    /// <param name="today">Injected, so a test can mark a program's old .NET as stopped without waiting.</param>
    /// <param name="nextStep">What is needed to move this program to a current .NET.</param>
    public static SetupItem Check(Version runtime, DateTime today, List<DotNetChannel> channels,
        string source, string nextStep)
    {
        // Channels are matched on major.minor only, so 8.0.27 looks up "8.0".
        var channel = $"{runtime.Major}.{runtime.Minor}";
        string family = $".NET {runtime.Major}";
        string have = $"{runtime.Major}.{runtime.Minor}.{runtime.Build}";

        DotNetChannel row = channels.FirstOrDefault(x => x.Channel == channel);
        if (row == null)
        {
            return new SetupItem("dotnet", SetupGroup.Updates, SetupStatus.Info, ".NET " + have,
                $"Microsoft's release index ({source}) does not list .NET {channel}, so this " +
                "program cannot tell whether it is current.", null, null);
        }

        string ends = row.EndOfSupport?.ToString("yyyy-MM-dd") ?? "";
        // Support ends after the end date itself: on the date, the channel still counts as
        // supported.
        if (row.EndOfSupport is { } eol && today.Date > eol.Date)
        {
            return new SetupItem("dotnet", SetupGroup.Updates, SetupStatus.OutOfDate,
                family + " stopped getting security fixes on " + ends,
                "This program runs on .NET " + have + ", which Microsoft no longer fixes. " + nextStep,
                new SetupFix("Open the .NET download page", DownloadPage, null),
                null)
            {
                NoticeKey = "dotnet-eol:" + channel,
            };
        }

        Version newest = row.LatestVersion;
        // Build can be -1 on a two-part Version; clamping to 0 keeps the comparison valid, e.g.
        // 8.0 becomes 8.0.0.
        Version mine = new Version(runtime.Major, runtime.Minor, Math.Max(0, runtime.Build));

        // A null newest (prerelease or malformed) is treated as current.
        if (newest != null && newest > mine)
        {
            return new SetupItem("dotnet", SetupGroup.Updates, SetupStatus.OutOfDate,
                ".NET " + have + ": Microsoft's latest is " + row.LatestRuntime +
                    (row.Security ? ", with security fixes" : ""),
                "Windows Update installs .NET fixes when \"Receive updates for other Microsoft products\" " +
                "is on (Windows Update > Advanced options). Open Windows Update and check for updates. From " + source + ".",
                new SetupFix("Open Windows Update", WindowsUpdatePage, null),
                null)
            {
                NoticeKey = "dotnet-patch:" + row.LatestRuntime,
            };
        }

        // Within 90 days of end of support the move-on step is added, e.g. ending in 60 days adds
        // it.
        string endsNote = row.EndOfSupport is { } end && (end - today).TotalDays <= 90
            ? " " + nextStep
            : "";

        return new SetupItem("dotnet", SetupGroup.Updates, SetupStatus.Done,
            ".NET " + have + ", the latest " + channel + " release",
            "Windows Update keeps it patched. Microsoft supports " + family +
                " until " + (ends.Length > 0 ? ends : "a date not yet set") + "." + endsNote + " From " + source + ".",
            null, null);
    }
}
