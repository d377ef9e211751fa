/*
 * View-model row for a throttle: its start, duration text, reason.
 */
namespace BrameMex.OneDriveWatchdog;

public sealed record ThrottleVm(DateTime Start, string ForText, string Reason);
