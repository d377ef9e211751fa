using System.Globalization;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// OneDrive's own counters from SyncDiagnostics.log beside its logs, which it rewrites every few
/// seconds as "key = value" lines.
/// </summary>
public sealed class SyncDiagnostics
{
    /// <summary>When OneDrive wrote the file, local time.</summary>
    public DateTime At { get; init; }
    public long BytesUploaded { get; init; }
    public long BytesDownloaded { get; init; }
    /// <summary>Bytes still to upload and to download together.</summary>
    public long BytesLeft { get; init; }
    /// <summary>OneDrive's estimate of the time left, in seconds.</summary>
    public long EstSeconds { get; init; }
    /// <summary>How many files OneDrive keeps track of.</summary>
    public long Files { get; init; }
    /// <summary>OneDrive's own version; empty when the file does not say.</summary>
    public string ClientVersion { get; init; } = "";

    /// <summary>OneDrive rewrites the file every few seconds, so anything two minutes old no longer describes now.</summary>
    public bool IsFresh(DateTime now) => now - At < TimeSpan.FromMinutes(2);

    /// <summary>Null when the file is missing, too small to hold a report, unreadable, or has no time.</summary>
    public static SyncDiagnostics? Read(string path)
    {
        string text;
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length < 32) return null;
            // OneDrive keeps the file open while it writes, so the read shares every access.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            text = sr.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in text.Split('\n'))
        {
            int eq = line.IndexOf(" = ", StringComparison.Ordinal);
            if (eq > 0) values[line[..eq].Trim()] = line[(eq + 3)..].Trim();
        }
        if (!values.TryGetValue("UtcNow", out string? at) || !DateTime.TryParse(at, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime utc))
            return null;
        long N(string key) => values.TryGetValue(key, out string? v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : 0;
        return new SyncDiagnostics
        {
            At = utc.ToLocalTime(),
            BytesUploaded = N("BytesUploaded"),
            BytesDownloaded = N("BytesDownloaded"),
            BytesLeft = N("BytesToUpload") + N("BytesToDownload"),
            EstSeconds = N("EstTimeRemainingInSec"),
            Files = N("FileCount"),
            ClientVersion = values.GetValueOrDefault("ClientVersion") ?? "",
        };
    }
}
