namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// View model for a row in the Repair dialog's problem file list.
/// </summary>
public sealed record ProblemVm(string Path, string Name, string Reason, string Attempts, string NextTry, string Folder, bool IsLink);
