namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// View model for a record of a fix that was applied.
/// </summary>
public sealed record FixVm(string At, string What, string By, string Why, string Result);
