using System.Text;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>Numbers as a person says them: sizes, speeds, spans of time and counts of things.</summary>
public static class Words
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>1536 → "1.5 KB"; one decimal below ten units, none above.</summary>
    public static string Bytes(long bytes)
    {
        double v = bytes;
        int u = 0;
        while (Math.Abs(v) >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        return (u == 0 ? v.ToString("0") : Math.Abs(v) < 10 ? v.ToString("0.#") : v.ToString("0")) + " " + Units[u];
    }

    /// <summary>Bytes per second → "2.5 MB/s".</summary>
    public static string Speed(double bytesPerSecond) => Bytes((long)bytesPerSecond) + "/s";

    /// <summary>The two largest units that matter: "40 seconds", "12 minutes", "2 hours 5 minutes", "3 days 1 hour".</summary>
    public static string Span(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = t.Negate();
        if (t.TotalMinutes < 1) return Count((long)t.TotalSeconds, "second", "seconds");
        if (t.TotalHours < 1) return Count((long)t.TotalMinutes, "minute", "minutes");
        if (t.TotalDays < 1) return Count((long)t.TotalHours, "hour", "hours") + (t.Minutes > 0 ? " " + Count(t.Minutes, "minute", "minutes") : "");
        return Count((long)t.TotalDays, "day", "days") + (t.Hours > 0 ? " " + Count(t.Hours, "hour", "hours") : "");
    }

    /// <summary>"1 file", "3 files", "1,200 files".</summary>
    public static string Count(long n, string one, string many) => n.ToString("N0") + " " + (n == 1 ? one : many);

    /// <summary>"UploadFileContent" → "Upload file content".</summary>
    internal static string Split(string name)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(c));
            else sb.Append(c == '_' ? ' ' : c);
        }
        return sb.ToString();
    }
}

/// <summary>What an HTTP status OneDrive got back means for the user.</summary>
public static class HttpWords
{
    public static string For(int code) => code switch
    {
        0 => "no answer from the server",
        400 => "the server refused the request (400)",
        401 => "not signed in, or the sign-in has run out (401)",
        403 => "no permission (403)",
        404 => "not found on the server (404)",
        409 => "a conflict with the copy on the server (409)",
        412 => "the file changed on the server in the meantime (412)",
        413 => "too large for the server (413)",
        416 => "the server lost track of the upload (416)",
        423 => "locked on the server, someone has it open (423)",
        429 => "too many requests, the server asks to slow down (429)",
        500 => "an error on the server (500)",
        502 or 503 or 504 => $"the server is busy or unreachable ({code})",
        507 => "the storage on the server is full (507)",
        509 => "the bandwidth limit is reached (509)",
        _ => $"the server answered {code}",
    };
}

/// <summary>OneDrive's operation names in plain words.</summary>
public static class OperationWords
{
    public static string For(string operation) => operation.Length == 0 ? "an operation" : Words.Split(operation);
}

/// <summary>Why OneDrive has stopped trying an item, from its stall code and the name OneDrive gives the stall.</summary>
public static class StallReasons
{
    /// <param name="name">OneDrive's own name for the stall without "SyncStall::", or empty when not known yet.</param>
    public static string Explain(uint code, string name, string path)
    {
        string file = Path.GetFileName(path);
        if (file.EndsWith(' ') || file.EndsWith('.')) return "the name ends with a space or a dot, which OneDrive refuses";
        if (file.IndexOfAny(['"', '*', ':', '<', '>', '?', '|']) >= 0) return "the name has a character OneDrive refuses";
        if (name.Length > 0) return Words.Split(name) + $" (OneDrive's code 0x{code:X})";
        return $"OneDrive has stopped trying it (code 0x{code:X})";
    }
}
