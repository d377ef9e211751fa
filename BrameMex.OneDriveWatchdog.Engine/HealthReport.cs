namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// The verdict on one account: its state, a headline, the detail behind it, and whether a restart
/// of OneDrive would help.
/// </summary>
public sealed record HealthReport(HealthState State, string Headline, string Detail, bool RestartHelps = false)
{
    /// <summary>Before the first reading.</summary>
    public static HealthReport Unknown { get; } = new(HealthState.Unknown, "Not known yet", "OneDrive has not been read yet");
}
