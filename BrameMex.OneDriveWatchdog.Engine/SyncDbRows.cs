namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>One operation row. Length bytes are kept as a signed long.</summary>
public sealed record OperationRow(DateTime Time, string What, string Operation, int Result, long Bytes);

/// <summary>One error row with its occurrence count and last time seen.</summary>
public sealed record ErrorRow(
    string What, int Result, string Meaning, long Count, DateTime Last);

/// <summary>One throttle row: when it started, how long it lasts and why.</summary>
public sealed record ThrottleRow(DateTime Start, int Seconds, string Reason);

/// <summary>One item worth telling the user about.</summary>
public sealed record RecentRow(DateTime Time, string Name, string Path, string What);

/// <summary>
/// Counts and times read from the sync client's local database, all settable only at construction;
/// every count is a long to match the database's integer width.
/// </summary>
public sealed class DbSummary
{
    public long Files { get; init; }
    public long Folders { get; init; }
    public long OnHold { get; init; }
    public long ToReupload { get; init; }
    public long Postponed { get; init; }
    public long FolderFailures { get; init; }
    public long UploadsLastHour { get; init; }
    public long DownloadsLastHour { get; init; }
    public long ErrorsLastDay { get; init; }
    public long ThrottlesLastDay { get; init; }
    /// <summary>
    /// Null when no operation row exists, so an empty database stays distinct from a real time.
    /// </summary>
    public DateTime? LastOperation { get; init; }
    /// <summary>
    /// Null when no full scan has been recorded.
    /// </summary>
    public DateTime? LastFullScan { get; init; }
}
