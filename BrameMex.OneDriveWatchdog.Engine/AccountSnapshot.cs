namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// A file or folder that is currently transferring.
/// </summary>
/// <remarks>
/// <para>A transfer without a <see cref="Size"/> is shown as a thin strip, not a bar that is
/// 0 % full. That is deliberate: *"No size known yet"* and *"0 % done"* must not look the same.</para>
/// <para>A <see cref="State"/> other than <see cref="TransferState.Moving"/> is not an
/// assumption but an observation: no new log line for <see cref="Path"/> within
/// <c>StuckMinutes</c> → stuck; a 401/403 in the transfer's context → awaiting approval.</para>
/// </remarks>
public sealed class Transfer
{
   /// <summary>Identifies the transfer.</summary>
   public required string Id { get; init; }
   /// <summary>File name, without a path.</summary>
   public string Name { get; set; } = "";
   /// <summary>Full path, when the log gives it (download). Empty for uploads.</summary>
   public string Path { get; set; } = "";
   public required Direction Direction { get; init; }

   /// <summary>0 = not yet known. The GUI must not turn that into "100 % complete".</summary>
   public long Size { get; set; }
   /// <summary>0 = not yet known. The GUI must not turn that into "0 % complete".</summary>
   public long Done { get; set; }
   public TransferState State { get; set; }
   /// <summary>Human explanation for the UI. Empty while everything is fine.</summary>
   public string Note { get; set; } = "";

   public DateTime Since { get; set; }
   /// <summary>Timestamp of the last log line for <see cref="Path"/>.</summary>
   public DateTime Last { get; set; }
   /// <summary>OneDrive's <c>retryAt</c>: when Explorer is allowed to try again (otherwise 401).</summary>
   public DateTime? NextTry { get; set; }
   public double Speed { get; set; }          // bytes/second
   /// <summary>
   /// Only throttling retries are counted here. Other failed attempts for the item appear as
   /// ProblemItem entries instead.
   /// </summary>
   public int Attempts { get; set; }       // HTTP 429/511 retries while throttled
   /// <summary>
   /// When set, progress comes from block numbers rather than byte counts.
   /// </summary>
   public bool ByBlocks { get; set; }      // block transfer (from block #N onwards)
   /// <summary>
   /// The copy is shallow, but every field is a value type or an immutable string. A copy therefore
   /// shares no mutable state with the original and can go into a snapshot while the worker keeps
   /// updating its own instance.
   /// </summary>
   public Transfer Copy() => (Transfer)MemberwiseClone();
}

/// <summary>
/// A file or folder that OneDrive has marked as problematic.
/// </summary>
/// <remarks>
/// <para>For downloads, <c>cannotsyncdown</c> is the authority (case-insensitive):
/// such an item cannot be synced down at all. For uploads this flag does not exist in the
/// log — there, problematic items are recognised via the status code list (409/423) and the
/// way they are processed after an hour. <see cref="CannotSync"/> is therefore
/// <c>false</c> for uploads; they are shown distinguishably via <see cref="Code"/>.</para>
/// <para>Thirty repetitions per minute are one entry, not 30 new ones: the engine counts
/// <see cref="Last"/> up, it does not open a new entry.</para>
/// </remarks>
public sealed class ProblemItem
{
   public required string Path { get; init; }
   public bool CannotSync { get; set; }          // only from downloads (cannotsyncdown)
   public string Reason { get; set; } = "";
   /// <summary>
   /// Zero marks a cannotsyncdown entry, not a missing status. Read it together with CannotSync,
   /// which is true only for downloads.
   /// </summary>
   public uint Code { get; set; }                // HTTP status (409, 423, 429, 511, …); 0 = cannotsyncdown
   public int Attempts { get; set; }
   public DateTime First { get; set; }
   public DateTime Last { get; set; }
   public DateTime? NextTry { get; set; }
   /// <summary>
   /// The shallow copy is independent for the same reason: only strings, numbers, flags and dates
   /// are copied. Later Attempts or Last updates by the worker do not reach a snapshot taken
   /// earlier.
   /// </summary>
   public ProblemItem Copy() => (ProblemItem)MemberwiseClone();
}

/// <summary>One line of the activity feed: a human-readable event, derived from the log.</summary>
public sealed record FeedLine( DateTime Time, FeedLevel Level, string Text, string Path );

/// <summary>
/// Everything one worker knows at a point in time.
/// </summary>
/// <remarks>
/// <para><b>Immutable:</b> the worker builds a value object and hands it over. That is the
/// whole thread-safety — the GUI holds one worker's snapshot and keeps it consistent even
/// while the next is already being built.</para>
/// <para><b>The only sanctioned read access for the GUI.</b> It sees only what
/// <see cref="AccountMonitor"/> deliberately includes. The GUI does not parse the log and does
/// not read <c>SyncDiagnostics.db</c>; it does not know that either exists.</para>
/// </remarks>
public sealed class AccountSnapshot
{
   public required OneDriveAccount Account { get; init; }
   public DateTime At { get; init; }

   // The process
   public int Pid { get; init; }
   /// <summary>
   /// When false, Pid, CpuPercent and Memory describe no live process and should not be read as
   /// current.
   /// </summary>
   public bool Running { get; init; }
   public DateTime? Started { get; init; }
   /// <summary>
   /// This is measured against all cores together. One fully busy core on an eight-core machine
   /// reads as 12.5, not 100.
   /// </summary>
   public double CpuPercent { get; init; }       // % of all cores
   public long Memory { get; init; }             // bytes

   // What it is doing
   public double UpSpeed { get; init; }          // bytes/second, uploads
   public double DownSpeed { get; init; }
   public long FeedCount { get; init; }

   // Health and activity — derived by the worker, so the GUI merely displays
   public HealthReport Health { get; set; } = HealthReport.Unknown;
   public string Activity { get; init; } = "";   // "Syncing · 12 MB/s ↑ · 4 files" / "Idle" / …
   public string ThrottleReason { get; init; } = "";     // what is governing the pace
   public DateTime? ThrottledUntil { get; init; }
   /// <summary>
   /// The property defaults to an empty array, never null, so the GUI can draw without a null
   /// check. Values are bytes per second, as UpSpeed and DownSpeed are.
   /// </summary>
   public double[] UpGraph { get; init; } = [];          // one value a second, the last 600 seconds
   public double[] DownGraph { get; init; } = [];

   /// <summary>
   /// Init-only stops the list reference from being replaced after construction, but the type does
   /// not stop list entries from being changed. That is why items are handed over as Copy() results
   /// rather than the worker's own instances.
   /// </summary>
   public List<Transfer> Transfers { get; init; } = [];
   public List<ProblemItem> Problems { get; init; } = [];
   public List<FeedLine> Feed { get; init; } = [];

   // Log state, for the footer
   public DateTime LastProgress { get; init; }           // last line that was not just an API read
   /// <summary>
   /// This can be later than LastProgress. A log made up only of API reads advances this value but
   /// leaves LastProgress behind.
   /// </summary>
   public DateTime LastLogEntry { get; init; }           // last line that could be interpreted
   public bool LogFound { get; init; }
   public bool NamesReadable { get; init; }      // file names encrypted → folders are derived

   /// <summary>
   /// What OneDrive itself counts — the SyncDiagnostics ledger, read read-only.
   /// Null when the file is missing or too small — the engine keeps running then; the footer says so.
   /// There are no estimates as a substitute.
   /// </summary>
   public SyncDiagnostics? Diagnostics { get; init; }

   // Explorer's activity-center vocabulary. These are bytes, not file counts.
   /// <summary>This calendar day's per-account baseline.</summary>
   public DateTime CountsSince { get; init; }
   /// <summary>
   /// This counts bytes since CountsSince, despite the file-like name. It resets when the calendar
   /// day's baseline moves.
   /// </summary>
   public long UploadedToday { get; init; }
   public long DownloadedToday { get; init; }
   public long BytesUpToday { get; init; }
   public long BytesDownToday { get; init; }
   public int LocalChangesLeft { get; init; }
}
