namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// View model for a row in the Operations table.
/// </summary>
public sealed record OperationVm(DateTime Time, string What, string ResultText, string SizeText);
