using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>One repair, as the history shows it.</summary>
public sealed record FixRecord(DateTime At, string What, string Why, string Result, bool ByItself);

/// <summary>What the user chose, kept as JSON at <see cref="MonitorInfo.SettingsPath"/>.</summary>
/// <remarks>NaN is written as a name, so a window place not yet known survives a save.</remarks>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed class MonitorSettings
{
    /// <summary>How long nothing may move while work waits before OneDrive is called stuck.</summary>
    public int StuckMinutes { get; set; } = 15;
    /// <summary>The shortest time between two automatic restarts.</summary>
    public int RestartGapMinutes { get; set; } = 60;
    public bool AutoRestart { get; set; } = true;
    public bool StartAfterCrash { get; set; }
    public DateTime? LastAutoRestart { get; set; }
    /// <summary>Newest first. Take its lock to read or change it.</summary>
    public List<FixRecord> FixHistory { get; set; } = [];

    // The program's own choices and what it remembers between starts.
    public bool ShowBalloons { get; set; } = true;
    public bool InstallUpdatesBySelf { get; set; }
    public string SelectedAccount { get; set; } = "";
    public double WindowWidth { get; set; } = 1100;
    public double WindowHeight { get; set; } = 720;
    /// <summary>NaN until the window has a place of its own; it then opens centred.</summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public bool WindowMaximized { get; set; }
    public double WindowScale { get; set; } = 1.0;
    public int AcceptedTermsVersion { get; set; }
    public string? AcceptedTermsAt { get; set; }
    public string LastSeenVersion { get; set; } = "";
    /// <summary>Whether the settings were read from a file, rather than started fresh.</summary>
    [JsonIgnore] public bool Existed { get; private set; }

    /// <summary>The saved settings, or the defaults when there are none or they cannot be read.</summary>
    public static MonitorSettings Load()
    {
        MonitorSettings? s = null;
        try
        {
            if (File.Exists(MonitorInfo.SettingsPath))
                s = JsonSerializer.Deserialize<MonitorSettings>(File.ReadAllText(MonitorInfo.SettingsPath));
            if (s is not null) s.Existed = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Error("settings", ex);
        }
        s ??= new MonitorSettings();
        s.Clamp();
        return s;
    }

    /// <summary>Brings every value into the range the settings window offers, and keeps the last 100 repairs.</summary>
    public void Clamp()
    {
        StuckMinutes = Math.Clamp(StuckMinutes, 5, 60);
        RestartGapMinutes = Math.Clamp(RestartGapMinutes, 30, 1440);
        lock (FixHistory)
            if (FixHistory.Count > 100) FixHistory.RemoveRange(100, FixHistory.Count - 100);
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MonitorInfo.SettingsPath)!);
            string json;
            lock (FixHistory) json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(MonitorInfo.SettingsPath, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("settings not saved", ex);
        }
    }
}
