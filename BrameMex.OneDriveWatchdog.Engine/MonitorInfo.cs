using System.Reflection;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// Where the program finds OneDrive's data and keeps its own, and which version it is.
/// </summary>
/// <remarks>
/// Test mode is on while BRAMEMEX_ODW_ROOT names a folder. That folder then stands for OneDrive's
/// local data folder (logs, settings, a file "running" for the process), and the program keeps its
/// own settings and log beneath it, so a test never writes into the user's profile.
/// </remarks>
public static class MonitorInfo
{
    public static bool TestMode => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BRAMEMEX_ODW_ROOT"));

    /// <summary>OneDrive's local data folder, or the folder standing for it in test mode.</summary>
    public static string OneDriveRoot => TestMode
        ? Environment.GetEnvironmentVariable("BRAMEMEX_ODW_ROOT")!
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "OneDrive");

    /// <summary>The version as one line, for the title and the help text.</summary>
    public static string Full =>
        typeof(MonitorInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>The version as major.minor.patch, the form updates and the notes of what is new compare.</summary>
    public static string Version => typeof(MonitorInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>What the build adds after the version (the source revision), or empty.</summary>
    public static string BuildStamp => Full.Contains('+') ? Full[(Full.IndexOf('+') + 1)..] : "";

    /// <summary>Where installed copies look for updates.</summary>
    public const string UpdateFeed = "https://www.bramemex.org/apps/onedrive-watchdog/updates";

    public static string SettingsPath => Path.Combine(Home, "settings.json");

    /// <summary>The program's own folder: settings and the log folder.</summary>
    internal static string Home => TestMode
        ? Path.Combine(OneDriveRoot, "watchdog")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameMex", "OneDriveWatchdog");
}
