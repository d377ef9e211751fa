using System.Diagnostics;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>Turns OneDrive off and back on from the outside.</summary>
public static class Fixer
{
    /// <summary>
    /// Set while any action below runs, so the watchdog can report that it is busy instead of
    /// starting a second one.
    /// </summary>
    public static bool Busy { get; private set; }

    private static async Task<T> Alone<T>(Func<Task<T>> work)
    {
        // Busy is cleared in finally, so a failing action never leaves it stuck on.
        Busy = true;
        try { return await work(); }
        finally { Busy = false; }
    }

    private static string NotFound => "OneDrive.exe was not found on this PC";

    /// <summary>Ask OneDrive to leave, and start it again once it has.</summary>
    public static Task<(bool ok, string message)> Restart(Action<string> say, TimeSpan? patience = null) =>
        Alone(async () =>
        {
            if (MonitorInfo.TestMode) { TestActions.Add("restart"); return (true, "OneDrive was restarted (test)"); }
            // `patience` is how long OneDrive gets to finish its own exit before it is ended.
            string? exe = OneDriveProcesses.Exe();
            if (exe is null) return (false, NotFound);

            say("Asking OneDrive to close...");
            Run(exe, "/shutdown");
            // Forty seconds by default before whatever is left is ended.
            DateTime end = DateTime.Now + (patience ?? TimeSpan.FromSeconds(40));
            while (DateTime.Now < end && OneDriveProcesses.All().Count > 0)
                await Task.Delay(500);

            // Anything still running after the polite request is ended, so the new start does not
            // meet an old instance.
            int ended = EndAll(say);
            // A short pause gives ended processes time to release their files before the new
            // launch.
            await Task.Delay(1500);
            say("Starting OneDrive...");
            Run(exe, "/background");

            return await Wait(ended);
        });

    /// <summary>End OneDrive without asking first, then start it.</summary>
    public static Task<(bool ok, string message)> EndAndStart(Action<string> say) =>
        Alone(async () =>
        {
            if (MonitorInfo.TestMode) { TestActions.Add("end"); return (true, "OneDrive was ended and started (test)"); }
            string? exe = OneDriveProcesses.Exe();
            if (exe is null) return (false, NotFound);

            int n = EndAll(say);
            await Task.Delay(2000);
            say("Starting OneDrive...");
            Run(exe, "/background");
            return await Wait(n);
        });

    public static Task<(bool ok, string message)> Start(Action<string> say) =>
        Alone(async () =>
        {
            if (MonitorInfo.TestMode) { TestActions.Add("start"); return (true, "OneDrive was started (test)"); }
            string? exe = OneDriveProcesses.Exe();
            if (exe is null) return (false, NotFound);

            say("Starting OneDrive...");
            Run(exe, "/background");
            return await Wait(0);
        });

    /// <summary>
    /// OneDrive's own reset: it starts again from the server and compares every file, which can
    /// take hours.
    /// </summary>
    public static Task<(bool ok, string message)> Reset(Action<string> say) =>
        Alone(async () =>
        {
            if (MonitorInfo.TestMode) { TestActions.Add("reset"); return (true, "OneDrive was reset (test)"); }
            string? exe = OneDriveProcesses.Exe();
            if (exe is null) return (false, NotFound);

            say("Resetting OneDrive...");
            Run(exe, "/reset");

            DateTime exitBy = DateTime.Now + TimeSpan.FromSeconds(150);
            // The reset closes OneDrive first; waiting eight seconds keeps the loop below from
            // seeing the old instance as the restarted one.
            await Task.Delay(8000);
            while (DateTime.Now < exitBy && OneDriveProcesses.All().Count == 0)
                await Task.Delay(1000);

            // OneDrive normally restarts itself after a reset; if after up to 150 seconds it has
            // not, it is started here.
            if (OneDriveProcesses.All().Count == 0)
                Run(exe, "/background");                // for a launch that went unnoticed

            return (true, "OneDrive was reset. It now compares every file with the server again, which can take hours");
        });

    static async Task<(bool ok, string message)> Wait(int ended)
    {
        // At most forty checks half a second apart, so about twenty seconds for OneDrive to
        // appear.
        for (int i = 0; i < 40 && OneDriveProcesses.All().Count == 0; i++)
            await Task.Delay(500);

        return OneDriveProcesses.All().Count > 0
            ? (true, "OneDrive is running again" + (ended > 0 ? $" ({Words.Count(ended, "process", "processes")} had to be ended)" : ""))
            : (false, "OneDrive was told to start but is not running yet");
    }

    /// <summary>
    /// End every OneDrive process that is still running.
    /// </summary>
    /// <returns>How many processes had to be ended</returns>
    static int EndAll(Action<string> say)
    {
        int killed = 0;
        foreach (int pid in OneDriveProcesses.All())
        {
            try
            {
                using Process p = Process.GetProcessById(pid);
                // The process id may have been reused between listing and opening, so the name is
                // checked before killing.
                if (!p.ProcessName.Equals("OneDrive", StringComparison.OrdinalIgnoreCase))
                    continue;

                say("Ending a OneDrive process that did not close...");
                p.Kill();
                p.WaitForExit(5000);
                killed++;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                AppLog.Write($"ending process {pid}: {ex.Message}");
            }
        }
        return killed;
    }

    static void Run(string exe, string args)
    {
        var info = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
        using Process? p = Process.Start(info);
    }

    /// <summary>Remove a link and say where it pointed.</summary>
    public static (bool ok, string message) RemoveLink(string path)
    {
        try
        {
            string target = LinkInfo.Remove(path);
            AppLog.Write($"link removed: {path} -> {target}");
            return (true, $"The link {Path.GetFileName(path)} was removed. It pointed to: {target}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// What a test mode run did instead of touching OneDrive: "restart", "end", "start", "reset".
    /// </summary>
    public static List<string> TestActions { get; } = [];
}
