namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// View model for a fact shown on the Dashboard's "what is this" pane.
/// </summary>
public sealed record FactVm(string Name, string Value, string Tip);
