namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>The program's own log: one file a day, onedrivewatchdog-YYYY-MM-DD.log, in <see cref="Folder"/>.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string Folder => Path.Combine(MonitorInfo.Home, "logs");

    /// <summary>Writes one line. A log that cannot be written is no reason to stop the program.</summary>
    public static void Write(string text)
    {
        DateTime now = DateTime.Now;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"onedrivewatchdog-{now:yyyy-MM-dd}.log"), $"{now:HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static void Error(string where, Exception? ex) => Write($"ERROR {where}: {ex}");
}
