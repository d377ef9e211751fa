/*
 * Reads the sync client's SQLite databases (the sync database, the UX history database and the
 * settings database) without writing, and turns their rows into summary counts, lists and a folder
 * tree. Each public method returns an empty result when its file is missing, opens its own
 * connection through Open and disposes it before returning. Rows streams readers, and S, N and T
 * turn column values into strings, numbers and local times. Libraries and Tree share a key taken
 * from the text after '+' in resource and scope IDs, and Tree expects a LibraryRow produced by
 * Libraries.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>Read-only queries over the OneDrive client's own databases.</summary>
public static class SyncDb
{
    /// <summary>
    /// SQL template for string.Format, where {0} is a column: it yields the text after the first
    /// '+' or '0' when there is none, so 'abc+3' gives '3' and 'abc' gives '0'.
    /// </summary>
    private const string Suffix = "CASE WHEN instr({0},'+')>0 THEN substr({0}, instr({0},'+')+1) ELSE '0' END";

    /// <summary>Opens the file read-only. If its schema cannot be read that way, opens it again
    /// with immutable=1. Writers are never used.</summary>
    private static SqliteConnection Open(string file)
    {
        // Builds a file URI from the path, then restores '/' and ':' after escaping, so C:\Users\x
        // y\a.db becomes file:C:/Users/x%20y/a.db with only the space encoded.
        var uri = "file:" + System.Uri.EscapeDataString(file.Replace('\\', '/'))
                                .Replace("%2F", "/").Replace("%3A", ":");
        // Pooling is off so disposing the connection releases the file handle; DefaultTimeout is
        // the command timeout in seconds.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = uri + "?mode=ro", Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 20
        }.ToString());
        // A SqliteException from opening or from the schema read falls back to immutable=1, under
        // which SQLite takes no locks and assumes the file cannot change. Exceptions from the
        // second Open reach the caller.
        try
        {
            c.Open();
            Scalar(c, "SELECT count(*) FROM sqlite_master");  // forces schema parsing
            return c;
        }
        catch (SqliteException)
        {
            c.Dispose();
            var c2 = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = uri + "?immutable=1", Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 20
            }.ToString());
            c2.Open();
            return c2;
        }
    }

    /// <summary>
    /// Returns the first column of the first row as a long; no row or a NULL gives 0, so max(id)
    /// over an empty table yields 0.
    /// </summary>
    private static long Scalar(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        var v = cmd.ExecuteScalar();
        return v == null || v is System.DBNull ? 0 : System.Convert.ToInt64(v);
    }

    /// <summary>
    /// Nothing runs until enumeration starts, and the command and reader are disposed when the loop
    /// ends or breaks. Each item is the same reader moved to the next row, so columns must be read
    /// before advancing.
    /// </summary>
    private static IEnumerable<SqliteDataReader> Rows(
        SqliteConnection c, string sql, params (string, object?)[] values)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in values) cmd.Parameters.AddWithValue(k, v);
        using var r = cmd.ExecuteReader();
        while (r.Read()) yield return r;
    }

    /// <summary>
    /// NULL reads as an empty string.
    /// </summary>
    private static string S(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetValue(i).ToString() ?? "";

    private static long N(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return 0;
        var v = r.GetValue(i);
        // Integer, real and numeric text all read as a number; anything else reads as zero.
        return v is long l ? l
            : v is double d ? (long)d
            : long.TryParse(v.ToString(), out var p) ? p : 0;
    }

    // UTC Unix seconds to local time, or null for values outside a sensible range.
    private static System.DateTime? T(long seconds) =>
        seconds > 0 && seconds < 4_000_000_000
            ? System.DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime
            : null;

    /// <summary>
    /// One entry per scope record, with the scope cut at its first '+' ("abc+5" gives "abc"; a
    /// scope with no '+' or starting with '+' stays whole). An empty folder path falls back to the
    /// account's main folder.
    /// </summary>
    public static List<(string Scope, string Path)> Mounts(OneDriveAccount a)
    {
        var list = new List<(string, string)>();
        if (!File.Exists(a.SyncDb)) return list;
        using var c = Open(a.SyncDb);
        foreach (var r in Rows(c, "SELECT scopeID, lastKnownFolderPath FROM od_ScopeInfo_Records"))
        {
            var scope = S(r, 0);
            var path = S(r, 1);
            if (path.Length == 0) path = a.Folder;
            var i = scope.IndexOf('+');
            list.Add((i > 0 ? scope[..i] : scope, path));
        }
        return list;
    }

    public static DbSummary Summary(OneDriveAccount a)
    {
        if (!File.Exists(a.SyncDb)) return new DbSummary();
        using var c = Open(a.SyncDb);
        // hour is one hour ago and day is 24 hours ago, both in Unix seconds, matching the
        // timestamp column used below.
        long hour = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600;
        long day = hour - 23 * 3600;

        // The history queries only look at the newest 200,000 rows.
        long maxId = Scalar(c, "SELECT max(id) FROM od_ServiceOperationHistory");
        // With maxId 250,000 the floor is 50,000, so only ids above it are counted; Math.Max keeps
        // the floor at 0 for smaller tables.
        long floor = System.Math.Max(0, maxId - 200_000);

        // The last full scan time is kept in the client's settings database.
        System.DateTime? lastScan = null;
        // A settings database that fails to open or query leaves lastScan null, while failures on
        // the sync database reach the caller.
        var set = System.IO.Path.Combine(a.SettingsDir, "SettingsDatabase.db");
        if (File.Exists(set))
            try
            {
                using var s = Open(set);
                lastScan = T(Scalar(s, "SELECT value FROM integer_settings WHERE name='LastFullScanTimestamp'"));
            }
            catch (SqliteException) { }

        // ErrorsLastDay leaves out code 429, which ThrottlesLastDay counts instead. LastOperation
        // reads the newest row without the id floor.
        return new DbSummary
        {
            Files = Scalar(c, "SELECT count(*) FROM od_ClientFile_Records"),
            Folders = Scalar(c, "SELECT count(*) FROM od_ClientFolder_Records"),
            OnHold = Scalar(c, "SELECT count(*) FROM od_ClientFile_Records WHERE holdStateReason IS NOT NULL AND holdStateReason<>0"),
            ToReupload = Scalar(c, "SELECT count(*) FROM od_ClientFile_Records WHERE reuploadNeeded IS NOT NULL AND reuploadNeeded<>0"),
            Postponed = Scalar(c, "SELECT (SELECT count(*) FROM od_ClientFilePostponedChange_Records)+(SELECT count(*) FROM od_ClientFolderPostponedChange_Records)"),
            FolderFailures = Scalar(c, "SELECT count(*) FROM od_CreateAddedFolderFailures"),
            UploadsLastHour = Scalar(c, $"SELECT count(*) FROM od_ServiceOperationHistory WHERE id>{floor} AND timestamp>{hour} AND operationName LIKE '%Upload%'"),
            DownloadsLastHour = Scalar(c, $"SELECT count(*) FROM od_ServiceOperationHistory WHERE id>{floor} AND timestamp>{hour} AND operationName LIKE '%Download%'"),
            ErrorsLastDay = Scalar(c, $"SELECT count(*) FROM od_ServiceOperationHistory WHERE id>{floor} AND timestamp>{day} AND resultCode>=400 AND resultCode<>429"),
            ThrottlesLastDay = Scalar(c, $"SELECT count(*) FROM od_ServiceOperationHistory WHERE id>{floor} AND timestamp>{day} AND resultCode=429"),
            LastOperation = T(Scalar(c, "SELECT timestamp FROM od_ServiceOperationHistory ORDER BY id DESC LIMIT 1")),
            LastFullScan = lastScan,
        };
    }

    /// <summary>
    /// Newest rows first by id. failuresOnly keeps codes 400 and up, 429 included. Rows whose
    /// timestamp T rejects are dropped, so the list can be shorter than top.
    /// </summary>
    public static List<OperationRow> Operations(OneDriveAccount a, int top, bool failuresOnly)
    {
        var list = new List<OperationRow>();
        if (!File.Exists(a.SyncDb)) return list;
        using var c = Open(a.SyncDb);
        foreach (var r in Rows(c,
            $"SELECT timestamp, operationName, resultCode, sizeInBytes FROM od_ServiceOperationHistory " +
            $"{(failuresOnly ? "WHERE resultCode>=400" : "")} ORDER BY id DESC LIMIT {top}"))
        {
            if (T(N(r, 0)) is not System.DateTime when) continue;  // skip a row with an unusable timestamp
            var op = S(r, 1);
            list.Add(new OperationRow(when, OperationWords.For(op), op, (int)N(r, 2), N(r, 3)));
        }
        return list;
    }

    /// <summary>
    /// One row per operation name and result code, with the number of occurrences and the latest
    /// time, most recently seen first.
    /// </summary>
    public static List<ErrorRow> Errors(OneDriveAccount a)
    {
        var list = new List<ErrorRow>();
        if (!File.Exists(a.SyncDb)) return list;
        using var c = Open(a.SyncDb);
        foreach (var r in Rows(c,
            "SELECT operationName, resultCode, count(*), max(timestamp) FROM od_ServiceOperationHistory " +
            "WHERE resultCode>=400 GROUP BY 1,2 ORDER BY 4 DESC"))
        {
            if (T(N(r, 3)) is not System.DateTime when) continue;
            var op = S(r, 0);
            var code = (int)N(r, 1);
            list.Add(new ErrorRow(OperationWords.For(op), code, HttpWords.For(code), N(r, 2), when));
        }
        return list;
    }

    /// <summary>The client's own record of servers throttling it. od_ThrottleHistory is
    /// the client logging what the service said; it is not this program inferring.
    /// Absent on older clients, in which case the list stays empty.</summary>
    public static List<ThrottleRow> Throttles(OneDriveAccount a)
    {
        // Open sits outside the try, so a file that cannot be opened still throws. An exception
        // during reading keeps the rows already added.
        var list = new List<ThrottleRow>();
        if (!File.Exists(a.SyncDb)) return list;
        using var c = Open(a.SyncDb);
        try
        {
            foreach (var r in Rows(c,
                "SELECT startTime, duration, reason FROM od_ThrottleHistory ORDER BY startTime DESC LIMIT 200"))
            {
                if (T(N(r, 0)) is not System.DateTime when) continue;
                list.Add(new ThrottleRow(when, (int)N(r, 1), S(r, 2)));
            }
        }
        catch (SqliteException) { }   // table not present on this client, which is fine
        return list;
    }

    public static List<RecentRow> Recent(OneDriveAccount a, int top)
    {
        var list = new List<RecentRow>();
        if (!File.Exists(a.UxDb)) return list;
        using var c = Open(a.UxDb);
        foreach (var r in Rows(c,
            $"SELECT LastUpdatedTimeUTC, FileName, FilePath, ItemType, HydratingExe FROM history_list " +
            $"ORDER BY LastUpdatedTimeUTC DESC LIMIT {top}"))
        {
            if (T(N(r, 0)) is not System.DateTime when) continue;
            // Only the executable's file name is shown, so a stored path ending in \tools\app.exe
            // gives "Opened by app.exe".
            var exe = S(r, 4);
            list.Add(new RecentRow(when, S(r, 1), S(r, 2),
                exe.Length > 0 ? "Opened by " + System.IO.Path.GetFileName(exe) : ""));
        }
        return list;
    }

    /// <summary>Latest update time per path in the client's history, from the given time on.</summary>
    public static Dictionary<string, System.DateTime> DoneSince(OneDriveAccount a, System.DateTime since)
    {
        // Paths match case-insensitively. since converts to Unix seconds with its local offset
        // unless its Kind is UTC.
        var map = new Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(a.UxDb)) return map;
        using var c = Open(a.UxDb);
        foreach (var r in Rows(c,
            "SELECT FilePath, max(LastUpdatedTimeUTC) FROM history_list WHERE LastUpdatedTimeUTC>=$t GROUP BY FilePath",
            ("$t", new System.DateTimeOffset(since).ToUnixTimeSeconds())))
            if (T(N(r, 1)) is System.DateTime when) map[S(r, 0)] = when;
        return map;
    }

    public static List<FileRow> Files(OneDriveAccount a, string like, bool problemsOnly, int top)
    {
        var list = new List<FileRow>();
        if (!File.Exists(a.SyncDb)) return list;
        using var c = Open(a.SyncDb);
        // A NULL locallyDeleted counts as not deleted.
        var where = "ifnull(f.locallyDeleted,0)=0";
        if (problemsOnly)
            where += " AND ((f.reuploadNeeded IS NOT NULL AND f.reuploadNeeded<>0) " +
                     " OR (f.holdStateReason IS NOT NULL AND f.holdStateReason<>0) " +
                     " OR (f.serverFileIsNewerThanLocalFile IS NOT NULL AND f.serverFileIsNewerThanLocalFile<>0) " +
                     " OR (f.resyncState IS NOT NULL AND f.resyncState<>0))";
        // The LIKE clause is added only for a non-empty search. Its pattern escapes backslash, '%'
        // and '_', so "50%_a" becomes "%50\%\_a%" and matches those characters literally anywhere
        // in the name.
        if (like.Length > 0) where += " AND f.fileName LIKE $like ESCAPE '\\'";
        var pattern = "%" + like.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // The ORDER BY treats lastChange values at or above 4,000,000,000 as 0, so out-of-range
        // times sort last, matching the range T accepts.
        foreach (var r in Rows(c,
            $"""
            SELECT f.fileName, d.folderName, f.size, f.lastChange, f.fileStatus, f.reuploadNeeded, f.holdStateReason,
                   f.serverFileIsNewerThanLocalFile, f.resyncState
            FROM od_ClientFile_Records f LEFT JOIN od_ClientFolder_Records d ON d.resourceID=f.parentResourceID
            WHERE {where} ORDER BY CASE WHEN f.lastChange<4000000000 THEN f.lastChange ELSE 0 END DESC LIMIT {top}
            """,
            ("$like", pattern)))
        {
            // Checks run in priority order: holdStateReason, reuploadNeeded,
            // serverFileIsNewerThanLocalFile, resyncState. Only then does fileStatus decide, with
            // 8 and 2 given names and any other value shown as its number.
            var state = N(r, 6) != 0 ? "On hold"
                      : N(r, 5) != 0 ? "Waits to upload"
                      : N(r, 7) != 0 ? "Waits to download"
                      : N(r, 8) != 0 ? "Being compared"
                      : N(r, 4) == 8 ? "Online only"
                      : N(r, 4) == 2 ? "On this PC"
                      : "State " + N(r, 4);
            // The flag is set exactly when one of the first four labels was chosen.
            var problem = N(r, 6) != 0 || N(r, 5) != 0 || N(r, 7) != 0 || N(r, 8) != 0;
            list.Add(new FileRow(S(r, 0), S(r, 1), state, problem, N(r, 2), T(N(r, 3))));
        }
        return list;
    }

    public static List<LibraryRow> Libraries(OneDriveAccount a)
    {
        var list = new List<LibraryRow>();
        if (!File.Exists(a.SyncDb)) return list;
        using var c = Open(a.SyncDb);
        // Keyed by the scope's suffix after '+', or "0" when the '+' is missing or at index 0, so
        // the key matches the Suffix expression on files.
        var mounts = new Dictionary<string, (string Scope, string Path, string Url)>();
        foreach (var r in Rows(c, "SELECT scopeID, lastKnownFolderPath, webURL FROM od_ScopeInfo_Records"))
        {
            var scope = S(r, 0);
            var path = S(r, 1);
            var url = S(r, 2);
            var i = scope.IndexOf('+'); // key is the part after '+'
            var key = i > 0 ? scope[(i + 1)..] : "0";
            // The first record per key is kept, unless it has no path and a later one has.
            if (!mounts.TryGetValue(key, out var known) || (known.Path == "" && path != ""))
                mounts[key] = (scope, path, url);
        }
        // Files are grouped by their resourceID suffix, and the library with the largest total
        // size comes first.
        foreach (var r in Rows(c,
            "SELECT " + string.Format(Suffix, "resourceID") +
            " s, count(*), sum(ifnull(size,0)) FROM od_ClientFile_Records WHERE ifnull(locallyDeleted,0)=0 " +
            "GROUP BY s ORDER BY 3 DESC"))
        {
            var suffix = S(r, 0);
            var m = mounts.GetValueOrDefault(suffix, (Scope: "", Path: "", Url: ""));
            // A suffix with no scope record gets empty values, and only suffix "0" falls back to
            // the account folder.
            var path = m.Path.Length > 0 ? m.Path : suffix == "0" ? a.Folder : "";
            // The trailing backslash is trimmed so "D:\Lib\" is named "Lib"; with no path the name
            // is like "Library 7".
            var name = path.Length > 0 ? System.IO.Path.GetFileName(path.TrimEnd('\\')) : "Library " + suffix;
            list.Add(new LibraryRow(m.Scope, suffix, name, path, m.Url, N(r, 1), N(r, 2)));
        }
        return list;
    }

    // A library's folders (od_ClientFolder_Records) as a tree, with the count and size
    // of the files in each folder and its subtree.
    public static FolderNode Tree(OneDriveAccount a, LibraryRow lib)
    {
        var root = new FolderNode { Name = lib.Name, Path = lib.Path };
        if (!File.Exists(a.SyncDb)) return root;
        using var c = Open(a.SyncDb);
        // Maps each folder's resourceID to its node and its parent's ID. A duplicate ID keeps the
        // last row read.
        var map = new Dictionary<string, (FolderNode Node, string ParentId)>(System.StringComparer.Ordinal);
        var sfx = string.Format(Suffix, "resourceID");
        foreach (var r in Rows(c,
            "SELECT resourceID, parentResourceID, folderName FROM od_ClientFolder_Records " +
            "WHERE ifnull(locallyDeleted,0)=0 AND " + sfx + "=$s", ("$s", lib.Suffix)))
            map[S(r, 0)] = (new FolderNode { Name = S(r, 2) }, S(r, 1));
        // A folder whose parent is unknown or outside this library hangs from the root. So does a
        // folder that names itself as parent, which would otherwise become its own child.
        foreach (var (node, pid) in map.Values)
        {
            var parent = map.TryGetValue(pid, out var p) && !ReferenceEquals(p.Node, node) ? p.Node : root;
            node.Parent = parent;
            parent.Children.Add(node);
        }
        foreach (var r in Rows(c,
            "SELECT parentResourceID, count(*), sum(ifnull(size,0)) FROM od_ClientFile_Records " +
            "WHERE ifnull(locallyDeleted,0)=0 AND " + sfx + "=$s GROUP BY 1", ("$s", lib.Suffix)))
        {
            // Files whose parent folder is not in the map are counted on the root.
            var n = map.TryGetValue(S(r, 0), out var hit) ? hit.Node : root;
            n.OwnFiles += N(r, 1);
            n.OwnBytes += N(r, 2);
        }
        // Fills the subtree totals and child paths and sorts children; Bytes and Files are zero
        // until this runs.
        root.Total(0);
        return root;
    }
}

/// <summary>One folder in a library's enumerated tree. OwnBytes/OwnFiles are the files filed
/// directly inside it; Bytes/Files are its whole subtree once Total has been called on the root.</summary>
public sealed class FolderNode
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long OwnBytes { get; set; }
    public long OwnFiles { get; set; }
    /// <summary>
    /// Set only by Total.
    /// </summary>
    public long Bytes { get; private set; }
    public long Files { get; private set; }
    public FolderNode? Parent { get; set; }
    public List<FolderNode> Children { get; } = new();

    /// <summary>Fills Bytes/Files across the subtree (own plus every descendant), sets each
    /// child's Path and puts siblings biggest-first. Below depth 400 it stops descending.</summary>
    public void Total(int depth)
    {
        // Starting again from the node's own values means a second call to Total does not
        // double-count.
        Bytes = OwnBytes;
        Files = OwnFiles;
        // A node past depth 400 keeps only its own totals, and its children are neither summed nor
        // given paths.
        if (depth > 400) return;
        foreach (var k in Children)
        {
            // Paths are built only under a parent that has one, so with an empty root path the
            // children keep whatever Path they had.
            if (Path.Length > 0) k.Path = System.IO.Path.Combine(Path, k.Name);
            k.Total(depth + 1);
            Bytes += k.Bytes;
            Files += k.Files;
        }
        // Runs after the children's totals are known, so children of 5 MB, 20 MB and 1 MB end up
        // ordered 20, 5, 1.
        Children.Sort((x, y) => y.Bytes.CompareTo(x.Bytes));
    }
}
