namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// View model for a row in the Files table.
/// </summary>
public sealed record FileVm(string Name, string Folder, string State, long Size, string SizeText, DateTime? Changed);
