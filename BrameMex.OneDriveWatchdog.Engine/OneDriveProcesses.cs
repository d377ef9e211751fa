using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>OneDrive's own processes, watched one at a time rather than in a batch, so that a process that just went away fails only its own reading.</summary>
public sealed class ProcessSample
{
    public int Pid { get; init; }
    public DateTime? Started { get; init; }
    public long Memory { get; init; }
    public double CpuPercent { get; init; }
    public TimeSpan Cpu { get; init; }
    public DateTime At { get; init; }
}

public static class OneDriveProcesses
{
    /// <summary>
    /// Returns null when pid is 0, when the process is gone, or when the pid now belongs to
    /// something other than OneDrive.
    /// </summary>
    public static ProcessSample? Sample(int pid, ProcessSample? before, DateTime now)
    {
        // In test mode, the presence of a file named "running" under the OneDrive root stands for
        // a live process, unless BRAMEMEX_ODW_LIVE is "1".
        if (MonitorInfo.TestMode && Environment.GetEnvironmentVariable("BRAMEMEX_ODW_LIVE") != "1")
        {
            string file = Path.Combine(MonitorInfo.OneDriveRoot, "running");
            if (!File.Exists(file) || pid == 0) return null;
            return new ProcessSample { Pid = pid, At = now, Started = File.GetLastWriteTime(file), Memory = 100_000_000 };
        }
        if (pid == 0) return null;
        try
        {
            using var process = Process.GetProcessById(pid);
            /* A pid can be reused after OneDrive exits, so confirm the name rather than trusting the number. */
            if (!process.ProcessName.Equals("OneDrive", StringComparison.OrdinalIgnoreCase)) return null;
            TimeSpan cpu = process.TotalProcessorTime;
            double percent = 0;
            // A percentage needs an earlier reading of the same pid taken at an earlier moment.
            // The first sample therefore always reports 0.
            if (before is not null && before.Pid == pid && now > before.At)
                percent = Math.Clamp((cpu - before.Cpu).TotalSeconds / (now - before.At).TotalSeconds / Environment.ProcessorCount * 100, 0, 100);
            return new ProcessSample { Pid = pid, Started = process.StartTime, Memory = process.WorkingSet64, Cpu = cpu, CpuPercent = percent, At = now };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>Every OneDrive process on this machine. OneDrive can have two (a second watches a business account). One that belongs to another session is nothing this user can touch, so it is left out rather than counted as busy.</summary>
    public static List<int> All()
    {
        if (MonitorInfo.TestMode) return [];
        int ours = Process.GetCurrentProcess().SessionId;
        var found = new List<int>();
        foreach (Process process in Process.GetProcessesByName("OneDrive"))
            using (process)
                try { if (process.SessionId == ours) found.Add(process.Id); } catch (InvalidOperationException) { }
        return found;
    }

    /// <summary>
    /// A running instance's own path is preferred; the usual install folders are checked only when
    /// no process gives a readable one.
    /// </summary>
    public static string? Exe()
    {
        foreach (Process process in Process.GetProcessesByName("OneDrive"))
            using (process)
                try
                {
                    string? file = process.MainModule?.FileName;
                    if (file is not null && File.Exists(file)) return file;
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        string[] common =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft OneDrive", "OneDrive.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "OneDrive", "OneDrive.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft OneDrive", "OneDrive.exe"),
        ];
        foreach (string file in common)
            if (File.Exists(file)) return file;
        return null;
    }
}

/// <summary>Whether a full-screen job is running, from the same source OneDrive asks.</summary>
public static class QuietCheck
{
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    public static string? TestOverride { get; set; }

    /// <summary>The reason to stay out of the way, or null when nothing demands it.</summary>
    public static string? Reason()
    {
        // "busy" is the only override value that reports a reason; any other non-null value
        // suppresses the real check.
        if (TestOverride is { } tested) return tested == "busy" ? "a full-screen program runs (test)" : null;
        // A failed query counts as nothing demanding quiet, so work goes on.
        if (SHQueryUserNotificationState(out int state) != 0) return null;
        return state switch
        {
            2 => "a full-screen program runs",
            3 => "a full-screen game runs",
            4 => "presentation mode is on",
            _ => null,
        };
    }
}
