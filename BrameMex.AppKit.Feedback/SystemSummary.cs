using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace BrameMex.AppKit.Feedback;

/// <summary>The PC a report comes from: the system and .NET versions, the processor, the memory,
/// the graphics card with its driver version, and the screen's size and scale.</summary>
public sealed record FeedbackSystem(string Os, string DotNet, string Processor, long MemoryBytes,
    string? Graphics, string? Screen);

public static class SystemSummary
{
    /// <summary>Reads this PC's details; whatever cannot be read is left out.</summary>
    public static FeedbackSystem Collect() => new(
        RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        RuntimeInformation.FrameworkDescription,
        (OperatingSystem.IsWindows() && Processor() is { } cpu ? cpu + ", " : "") + $"{Environment.ProcessorCount} logical processors",
        GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
        OperatingSystem.IsWindows() ? Graphics() : null,
        OperatingSystem.IsWindows() ? $"{GetSystemMetrics(0)} x {GetSystemMetrics(1)}, {GetDpiForSystem() * 100 / 96}%" : null);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? Processor() =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string;

    /// <summary>Each display adapter with its driver version, as Windows lists them.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? Graphics()
    {
        try
        {
            using var adapters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            var found = new List<string>();
            foreach (var name in adapters?.GetSubKeyNames().Where(n => n.All(char.IsDigit)) ?? [])
            {
                using var adapter = adapters!.OpenSubKey(name);
                if (adapter?.GetValue("DriverDesc") is string desc)
                    found.Add($"{desc}, driver {adapter.GetValue("DriverVersion")}");
            }
            return found.Count > 0 ? string.Join("; ", found) : null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();
}

/// <summary>The end of a program's log, as it goes with a report.</summary>
public static class LogTail
{
    /// <summary>The most recently written file in the folder that matches the pattern; null when
    /// there is none.</summary>
    public static string? Newest(string folder, string pattern)
    {
        try
        {
            return new DirectoryInfo(folder).EnumerateFiles(pattern)
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The last <paramref name="lines"/> whole lines of the file, at most
    /// <paramref name="maxChars"/> characters of them; with <paramref name="scrub"/> the user's own
    /// folder is written as %USERPROFILE%. The file may be open for writing by the program.</summary>
    public static string Read(string path, int lines, int maxChars, bool scrub)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Only the end is read: four bytes a character is enough for any UTF-8 text.
        var skipped = stream.Length > maxChars * 4L;
        if (skipped) stream.Seek(-maxChars * 4L, SeekOrigin.End);
        var all = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        // The first line read from the middle of the file is only its end.
        var text = string.Join("\n", all.Skip(skipped ? 1 : 0).TakeLast(lines));
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (scrub && home.Length > 0)
            text = text.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        if (text.Length > maxChars)
        {
            text = text[^maxChars..];
            text = text[(text.IndexOf('\n') + 1)..];
        }
        return text;
    }
}
