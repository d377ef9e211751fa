// A plain stand-in for the OneDrive client, a host program that cannot run here. For one account it writes what
// OneDrive itself keeps and the engine reads, in the test-mode layout (<root>/logs/<Id>, <root>/settings/<Id>,
// <root>/running): account.json, the sync log, the sync, settings and activity databases and SyncDiagnostics.log,
// all computed from a folder of real files. It moves nothing anywhere; it only writes down uploads of that folder.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Stubs.OneDrive;

public static class OneDriveStandIn
{
    /// <summary>ROOT ACCOUNT FOLDER [--follow SECONDS]: writes the account, then appends a round each second.</summary>
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: ROOT ACCOUNT FOLDER [--follow SECONDS]");
            return 2;
        }
        Write(args[0], args[1], args[2]);
        Console.WriteLine($"{args[1]}: {Path.GetFullPath(args[2])} written under {Path.GetFullPath(args[0])}");
        var i = Array.IndexOf(args, "--follow");
        var seconds = i > 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 0;
        for (var n = 0; n < seconds; n++)
        {
            Thread.Sleep(1000);
            Append(args[0], args[1], args[2]);
        }
        return 0;
    }

    /// <summary>
    /// Starts the account afresh: account.json, the "running" file, a new log and the three databases, then the
    /// first round, which queues every file and sends all but one, whose upload stays open.
    /// </summary>
    public static void Write(string root, string accountId, string folder)
    {
        folder = Path.GetFullPath(folder);
        var logs = Path.Combine(root, "logs", accountId);
        var settings = Path.Combine(root, "settings", accountId);
        Directory.CreateDirectory(logs);
        Directory.CreateDirectory(settings);
        foreach (var f in Directory.GetFiles(logs, "SyncEngine-*").Concat(Directory.GetFiles(settings, "*.db")))
            File.Delete(f);

        var business = accountId.StartsWith("Business", StringComparison.OrdinalIgnoreCase);
        File.WriteAllText(Path.Combine(settings, "account.json"), JsonSerializer.Serialize(new
        {
            UserFolder = folder,
            DisplayName = "OneDrive - " + accountId,
            UserEmail = Environment.UserName + "@" + Environment.MachineName.ToLowerInvariant(),
            Business = business ? 1 : 0,
        }));
        // The file stands for the OneDrive process; its pid is also the one in the log's name and records.
        File.WriteAllText(Path.Combine(root, "running"), Environment.ProcessId.ToString());
        var now = DateTime.UtcNow;
        // The log's 256-byte header is skipped by readers; the records follow it uncompressed.
        File.WriteAllBytes(Path.Combine(logs, $"SyncEngine-{now:yyyy-MM-dd.HHmm}.{Environment.ProcessId}.1.aodl"), new byte[256]);

        var scope = Scope(accountId);
        var (folders, files, refused) = Walk(folder);
        using (var db = Open(Path.Combine(settings, "SettingsDatabase.db")))
        {
            Sql(db, "CREATE TABLE integer_settings(name TEXT PRIMARY KEY, value INTEGER)");
            Sql(db, "INSERT INTO integer_settings VALUES('LastFullScanTimestamp', $0)", Unix(now));
        }
        using (var db = Open(Path.Combine(settings, "UxDatabase.db")))
            Sql(db, "CREATE TABLE history_list(LastUpdatedTimeUTC INTEGER, FileName TEXT, FilePath TEXT PRIMARY KEY, ItemType TEXT, HydratingExe TEXT)");
        using (var db = Open(Path.Combine(settings, "SyncEngineDatabase.db")))
        {
            Sql(db, """
                CREATE TABLE od_ScopeInfo_Records(scopeID TEXT PRIMARY KEY, lastKnownFolderPath TEXT, webURL TEXT);
                CREATE TABLE od_ClientFolder_Records(resourceID TEXT PRIMARY KEY, parentResourceID TEXT, folderName TEXT, locallyDeleted INTEGER);
                CREATE TABLE od_ClientFile_Records(resourceID TEXT PRIMARY KEY, parentResourceID TEXT, fileName TEXT, size INTEGER,
                    lastChange INTEGER, fileStatus INTEGER, reuploadNeeded INTEGER, holdStateReason INTEGER,
                    serverFileIsNewerThanLocalFile INTEGER, resyncState INTEGER, locallyDeleted INTEGER);
                CREATE TABLE od_ServiceOperationHistory(id INTEGER PRIMARY KEY, timestamp INTEGER, operationName TEXT, resultCode INTEGER, sizeInBytes INTEGER);
                CREATE TABLE od_ClientFilePostponedChange_Records(parentResourceID TEXT, fileName TEXT);
                CREATE TABLE od_ClientFolderPostponedChange_Records(parentResourceID TEXT, folderName TEXT);
                CREATE TABLE od_CreateAddedFolderFailures(parentResourceID TEXT, folderName TEXT);
                """);
            using var tx = db.BeginTransaction();
            Sql(db, "INSERT INTO od_ScopeInfo_Records VALUES($0, $1, $2)", scope, folder, "https://onedrive.live.com/?cid=" + scope);
            foreach (var d in folders)
                Sql(db, "INSERT INTO od_ClientFolder_Records VALUES($0, $1, $2, 0)", Res(scope, d.Rel), Res(scope, Parent(d.Rel)), Path.GetFileName(d.Rel));
            // Each file is on this PC (fileStatus 2) and needs uploading until a round has sent it.
            foreach (var f in files)
                Sql(db, "INSERT INTO od_ClientFile_Records VALUES($0, $1, $2, $3, $4, 2, 1, 0, 0, 0, 0)",
                    Res(scope, f.Rel), Res(scope, Parent(f.Rel)), Path.GetFileName(f.Rel), f.Size, Unix(f.Changed));
            // A name OneDrive refuses is never made on the server: the service answers 400 and the change stays behind.
            foreach (var r in refused)
            {
                Sql(db, $"INSERT INTO {(r.Folder ? "od_CreateAddedFolderFailures" : "od_ClientFilePostponedChange_Records")} VALUES($0, $1)",
                    Res(scope, Parent(r.Rel)), Path.GetFileName(r.Rel));
                Sql(db, "INSERT INTO od_ServiceOperationHistory(timestamp, operationName, resultCode, sizeInBytes) VALUES($0, $1, 400, $2)",
                    Unix(now), r.Folder ? "CreateFolder" : "UploadFile", r.Size);
            }
            tx.Commit();
        }
        Round(root, accountId, folder, first: true);
    }

    /// <summary>A further round: the open upload finishes and the next file's upload starts.</summary>
    public static void Append(string root, string accountId, string folder) => Round(root, accountId, Path.GetFullPath(folder), first: false);

    /// <summary>
    /// The file whose upload is open has reuploadNeeded set in the sync database; a round finishes it and starts the
    /// upload of the file sent longest ago (or never) by the activity database, so the rounds keep no state of
    /// their own. An upload's id comes from the file and its last upload time. Records are 20 ms apart, the last now.
    /// </summary>
    private static void Round(string root, string accountId, string folder, bool first)
    {
        var logs = Path.Combine(root, "logs", accountId);
        var settings = Path.Combine(root, "settings", accountId);
        var scope = Scope(accountId);
        var (_, files, refused) = Walk(folder);
        using var ux = Open(Path.Combine(settings, "UxDatabase.db"));
        using var sync = Open(Path.Combine(settings, "SyncEngineDatabase.db"));
        var sent = Rows(ux, "SELECT FilePath, LastUpdatedTimeUTC FROM history_list").ToDictionary(r => r.GetString(0), r => r.GetInt64(1));
        var waiting = Rows(sync, "SELECT resourceID FROM od_ClientFile_Records WHERE reuploadNeeded<>0").Select(r => r.GetString(0)).ToHashSet();
        long When(Item f) => sent.GetValueOrDefault(Path.Combine(folder, f.Rel));
        string Id(Item f) => Guid.ParseExact(Hash(f.Rel + "|" + When(f))[..32], "N").ToString();
        var queue = files.Where(f => waiting.Contains(Res(scope, f.Rel))).ToList();

        var log = new List<(string Function, byte[] Values)>();
        var done = new List<(Item File, int At)>();
        Item? open = null;
        long moved = 0, openSent = 0;
        if (first)
        {
            log.Add(("Scanner::HandleScanningState", []));
            // A name it refuses OneDrive can never sync: it counts a stall for each, then records their summary.
            foreach (var r in refused) log.Add(("StallTracker::IncrementCount", V(Remote(scope, r), StallCode)));
            if (refused.Count > 0) log.Add(("StallTracker::RecordStallErrorsSummary", V("SyncStall::InvalidName")));
            log.Add(("Realizer::ProcessChanges", V(Mount(scope), (uint)queue.Count)));
            foreach (var f in queue) log.Add(("UploadQueue::AddFileToQueue", V(Id(f), Path.GetFileName(f.Rel))));
            open = queue.LastOrDefault();
        }
        foreach (var f in first ? queue.SkipLast(1) : queue.Take(1))
        {
            moved += Send(log, scope, f, Id(f), first ? 0 : Blocks(f) / 2, Blocks(f));
            log.Add(("Uploader::LogFullFileUploadComplete", V("Success", Id(f))));
            done.Add((f, log.Count - 1));
        }
        if (!first)
        {
            open = files.Except(done.Select(d => d.File)).OrderBy(When).FirstOrDefault();
            if (open != null) log.Add(("UploadQueue::AddFileToQueue", V(Id(open), Path.GetFileName(open.Rel))));
        }
        if (open != null) moved += openSent = Send(log, scope, open, Id(open), 0, Blocks(open) / 2);
        if (first) log.Add(("Realizer::ProcessChanges", V(Mount(scope), open == null ? 0u : 1u)));
        if (open == null) log.Add(("IdleWorker::WaitForWork", []));

        var now = DateTime.UtcNow;
        DateTime At(int i) => now.AddMilliseconds((i - log.Count + 1) * Step);
        var file = Directory.GetFiles(logs, "SyncEngine-*.aodl").Max() ?? throw new InvalidOperationException("no log yet: Write comes first");
        var pid = uint.Parse(Path.GetFileName(file).Split('.')[2]);
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        for (var i = 0; i < log.Count; i++)
        {
            // Preamble, source file name, line, "Class::Function", then the values.
            var data = V(new byte[Preamble], log[i].Function.Split(':')[0].ToLowerInvariant() + ".cpp", 0u, log[i].Function, log[i].Values);
            w.Write(Mark);
            w.Write((ushort)Preamble);
            w.Write((ushort)0);
            w.Write((ulong)new DateTimeOffset(At(i)).ToUnixTimeMilliseconds());
            w.Write(pid);
            w.Write(0u);
            w.Write((uint)data.Length);
            w.Write(0u);
            w.Write(data);
        }
        using (var s = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            s.Write(m.ToArray());

        using (var tx = sync.BeginTransaction())
        {
            foreach (var (f, at) in done)
            {
                Sql(ux, "INSERT OR REPLACE INTO history_list VALUES($0, $1, $2, 'File', NULL)", Unix(At(at)), Path.GetFileName(f.Rel), Path.Combine(folder, f.Rel));
                Sql(sync, "INSERT INTO od_ServiceOperationHistory(timestamp, operationName, resultCode, sizeInBytes) VALUES($0, 'UploadFile', 200, $1)", Unix(At(at)), f.Size);
                Sql(sync, "UPDATE od_ClientFile_Records SET reuploadNeeded=0 WHERE resourceID=$0", Res(scope, f.Rel));
            }
            if (open != null) Sql(sync, "UPDATE od_ClientFile_Records SET reuploadNeeded=1 WHERE resourceID=$0", Res(scope, open.Rel));
            tx.Commit();
        }

        // OneDrive's own counters, rewritten whole (never half-written) as OneDrive does every few seconds.
        var uploaded = Rows(sync, "SELECT ifnull(sum(sizeInBytes),0) FROM od_ServiceOperationHistory WHERE resultCode<400").Select(r => r.GetInt64(0)).First() + openSent;
        var left = open == null ? 0 : open.Size - openSent;
        var rate = moved * 1000.0 / (log.Count * Step);
        var known = Rows(sync, "SELECT count(*) FROM od_ClientFile_Records").Select(r => r.GetInt64(0)).First();
        var diag = Path.Combine(logs, "SyncDiagnostics.log");
        File.WriteAllText(diag + ".tmp", $"Diagnostic Report\nUtcNow = {now:o}\nClientVersion = {typeof(OneDriveStandIn).Assembly.GetName().Version}\n" +
            $"FileCount = {known}\nBytesDownloaded = 0\nBytesToDownload = 0\n" +
            $"BytesToUpload = {left}\nBytesUploaded = {uploaded}\nEstTimeRemainingInSec = {(rate > 0 ? (long)Math.Ceiling(left / rate) : 0)}\n");
        File.Move(diag + ".tmp", diag, true);
    }

    /// <summary>Starts the upload when from is 0, sends blocks from..to-1, and says how far it is; returns the bytes sent.</summary>
    private static long Send(List<(string, byte[])> log, string scope, Item f, string id, int from, int to)
    {
        if (from == 0) log.Add(("Uploader::StartUpload", V(id, (ulong)f.Size, Remote(scope, f))));
        long moved = 0;
        for (var b = from; b < to; b++)
        {
            var n = Math.Min(Block, f.Size - b * Block);
            log.Add(("Uploader::BlockUploadCompleted", V(id + "#" + b)));
            // The measured rate (bytes a second over the two records the block took) and the bytes moved.
            log.Add(("UploadRates::CalculateUploadRates", V((uint)(n * 1000 / (2 * Step)), (uint)n)));
            moved += n;
        }
        log.Add(("Uploader::LogCurrentUpload", V(id, Path.GetFileName(f.Rel), (ulong)Math.Min(f.Size, to * Block))));
        return moved;
    }

    /// <summary>Values as the log holds them: strings as a u32 length and ASCII, numbers little-endian.</summary>
    private static byte[] V(params object[] parts)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        foreach (var p in parts)
            switch (p)
            {
                // A reader takes a string only from two characters on, so a shorter one is left out.
                case string s when s.Length > 1: var b = Encoding.ASCII.GetBytes(s); w.Write((uint)b.Length); w.Write(b); break;
                case ulong n: w.Write(n); break;
                case uint n: w.Write(n); break;
                case byte[] raw: w.Write(raw); break;
            }
        return m.ToArray();
    }

    private sealed record Item(string Rel, long Size, DateTime Changed, bool Folder);

    /// <summary>The folder's folders and files in a fixed order, and apart from them the names OneDrive refuses
    /// (whose contents it never reaches). Links are not followed.</summary>
    private static (List<Item> Folders, List<Item> Files, List<Item> Refused) Walk(string folder)
    {
        (List<Item> Folders, List<Item> Files, List<Item> Refused) all = ([], [], []);
        void Into(string dir, string rel)
        {
            foreach (var e in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = 0, IgnoreInaccessible = true })
                         .Where(e => e.LinkTarget is null).OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                var item = new Item(Path.Combine(rel, e.Name), e is FileInfo fi ? fi.Length : 0, e.LastWriteTimeUtc, e is DirectoryInfo);
                if (Refused(e.Name, item.Folder)) all.Refused.Add(item);
                else if (item.Folder) { all.Folders.Add(item); Into(e.FullName, item.Rel); }
                else all.Files.Add(item);
            }
        }
        Into(folder, "");
        return all;
    }

    private static bool Refused(string name, bool folder) =>
        name.EndsWith(' ') || name.EndsWith('.') || name.IndexOfAny(['"', '*', ':', '<', '>', '?', '|', '\\']) >= 0
        || folder && name.StartsWith("~$", StringComparison.Ordinal) || Reserved.Contains(Path.GetFileNameWithoutExtension(name));

    private static SqliteConnection Open(string file)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        c.Open();
        return c;
    }

    private static void Sql(SqliteConnection c, string sql, params object[] values)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$" + i, values[i]);
        cmd.ExecuteNonQuery();
    }

    private static IEnumerable<SqliteDataReader> Rows(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read()) yield return r;
    }

    private static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    /// <summary>The account's library id, hex as the log's "%MountPoint%[id]" wants it.</summary>
    private static string Scope(string accountId) => Hash("scope|" + accountId)[..16];
    private static string Mount(string scope) => $"%MountPoint%[{scope}]";
    /// <summary>The item's path as the log names it: the library's mount point, then the path with backslashes.</summary>
    private static string Remote(string scope, Item f) => Mount(scope) + "\\" + f.Rel.Replace(Path.DirectorySeparatorChar, '\\');
    private static string Res(string scope, string rel) => scope + "!" + Hash(rel)[..12];
    private static string Parent(string rel) => Path.GetDirectoryName(rel) ?? "";
    private static int Blocks(Item f) => (int)((f.Size + Block - 1) / Block);
    private static long Unix(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeSeconds();

    private const long Block = 10 * 1024 * 1024;
    private const int Step = 20, Preamble = 24;
    /// <summary>The stand-in's own stall code for a refused name; every refused name stalls with it.</summary>
    private const uint StallCode = 0x1A;
    private static readonly byte[] Mark = [0xCC, 0xDD, 0xEE, 0xFF];
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase) { "CON", "PRN", "AUX", "NUL" };
}
