/*
 * Tests SyncDb's queries against SQLite files made by hand in EngineTest's Root folder. The
 * constructor creates the sync database's tables and a few rows, each chosen for one rule: a
 * literal underscore, a held file, a locally deleted file, a second library, and failed
 * operations. Tests that read the settings or ux database create those files first, then compare
 * exact names, counts and byte sums.
 */
using BrameMex.OneDriveWatchdog.Engine;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrameMex.Tests.Engine;

/// <summary>SyncDb's queries over a small database made by hand, with the rows each rule needs.</summary>
public class SyncDbTests : EngineTest
{
    /// <summary>
    /// An account whose database paths all point into Root.
    /// </summary>
    readonly OneDriveAccount _a;
    /// <summary>
    /// One minute in the past, used for every row so they all fall inside the summary's last-hour
    /// and last-day windows.
    /// </summary>
    readonly long _t = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60;

    public SyncDbTests()
    {
        _a = new OneDriveAccount { Id = "Personal", Folder = "/data/Main", SettingsDir = Root, SyncDb = Path.Combine(Root, "sync.db"), UxDb = Path.Combine(Root, "ux.db") };
        // IDs ending in "+2" belong to the second library (scope 'abc+2', /data/Lib). 'a4' is
        // locally deleted and 'a3' has hold reason 3. The history has one good upload, two 503
        // uploads and one 429 GetChanges.
        Sql(_a.SyncDb, $"""
            CREATE TABLE od_ScopeInfo_Records(scopeID, lastKnownFolderPath, webURL);
            CREATE TABLE od_ClientFolder_Records(resourceID, parentResourceID, folderName, locallyDeleted);
            CREATE TABLE od_ClientFile_Records(resourceID, parentResourceID, fileName, size, lastChange, fileStatus, reuploadNeeded,
                holdStateReason, serverFileIsNewerThanLocalFile, resyncState, locallyDeleted);
            CREATE TABLE od_ServiceOperationHistory(id INTEGER PRIMARY KEY, timestamp, operationName, resultCode, sizeInBytes);
            CREATE TABLE od_ClientFilePostponedChange_Records(x);
            CREATE TABLE od_ClientFolderPostponedChange_Records(x);
            CREATE TABLE od_CreateAddedFolderFailures(x);
            INSERT INTO od_ScopeInfo_Records VALUES ('abc', '', 'https://main'), ('abc+2', '/data/Lib', 'https://lib');
            INSERT INTO od_ClientFolder_Records VALUES ('F1', 'root', 'Docs', 0), ('F2', 'F1', 'Deep', 0), ('L1+2', 'x', 'Shared', 0);
            INSERT INTO od_ClientFile_Records VALUES
                ('a1', 'F1', 'a_b.txt', 100, {_t}, 2, 0, 0, 0, 0, 0),
                ('a2', 'F2', 'axb.txt', 300, {_t}, 8, 0, 0, 0, 0, 0),
                ('a3', 'F2', 'held.doc', 50, {_t}, 2, 0, 3, 0, 0, 0),
                ('a4', 'F2', 'gone.txt', 999, {_t}, 2, 0, 0, 0, 0, 1),
                ('b1+2', 'L1+2', 'lib.txt', 1000, {_t}, 2, 0, 0, 0, 0, 0);
            INSERT INTO od_ServiceOperationHistory(timestamp, operationName, resultCode, sizeInBytes) VALUES
                ({_t}, 'UploadFile', 200, 10), ({_t}, 'UploadFile', 503, 0), ({_t + 1}, 'UploadFile', 503, 0), ({_t}, 'GetChanges', 429, 0);
            """);
    }

    /// <summary>
    /// Pooling is off so the file is released when the connection is disposed, instead of being
    /// held open by the pool.
    /// </summary>
    static void Sql(string file, string sql)
    {
        using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void Files_match_names_literally_and_problems_only_when_asked()
    {
        // "a_b" must not also match "axb.txt", so the underscore is matched as itself and not as a
        // LIKE wildcard.
        Assert.Equal(["a_b.txt"], SyncDb.Files(_a, "a_b", false, 30).Select(f => f.Name));
        // The empty filter returns all four files that are not locally deleted; gone.txt is left
        // out.
        Assert.Equal(["a_b.txt", "axb.txt", "held.doc", "lib.txt"], SyncDb.Files(_a, "", false, 30).Select(f => f.Name).Order());
        // Asking for problems only leaves held.doc, the single row with a hold reason, shown in
        // its folder Deep as "On hold".
        FileRow held = Assert.Single(SyncDb.Files(_a, "", true, 30));
        Assert.Equal(("held.doc", "Deep", "On hold", true), (held.Name, held.Folder, held.State, held.Problem));
    }

    [Fact]
    public void Libraries_and_tree_count_what_each_library_holds()
    {
        var libs = SyncDb.Libraries(_a);
        // Main holds a1, a2 and a3: 100 + 300 + 50 = 450 bytes in 3 files. The deleted 999-byte
        // file is not counted, and Lib's single file is 1000 bytes.
        Assert.Equal([("2", "Lib", 1L, 1000L), ("0", "Main", 3L, 450L)], libs.Select(l => (l.Suffix, l.Name, l.Files, l.Bytes)));
        // Both mounts report scope "abc". The main library's empty lastKnownFolderPath comes back
        // as the account's folder.
        Assert.Equal([("abc", "/data/Main"), ("abc", "/data/Lib")], SyncDb.Mounts(_a));

        // libs[1] is Main, since Lib is listed first.
        FolderNode root = SyncDb.Tree(_a, libs[1]);
        FolderNode docs = Assert.Single(root.Children);
        Assert.Equal((450L, 3L, "Docs", Path.Combine("/data/Main", "Docs")), (root.Bytes, root.Files, docs.Name, docs.Path));
        // Deep holds axb.txt and held.doc, 300 + 50 = 350 bytes in 2 files.
        Assert.Equal((350L, 2L), (docs.Children[0].Bytes, docs.Children[0].Files));
    }

    [Fact]
    public void Errors_summary_and_recent_read_the_history()
    {
        // Failures are grouped by operation and result and named in words: two 503 uploads and one
        // 429; the 200 upload is not listed.
        Assert.Equal([("Upload file", 503, 2L), ("Get changes", 429, 1L)], SyncDb.Errors(_a).Select(e => (e.What, e.Result, e.Count)));
        Assert.Empty(SyncDb.Throttles(_a));
        // With the flag set, both 503 uploads are among the operations returned.
        Assert.Equal(2, SyncDb.Operations(_a, 10, true).Count(o => o.Result == 503));

        // LastFullScan comes from a separate settings database in the same folder, so it is
        // created here first.
        Sql(Path.Combine(Root, "SettingsDatabase.db"), $"CREATE TABLE integer_settings(name, value); INSERT INTO integer_settings VALUES ('LastFullScanTimestamp', {_t})");
        DbSummary s = SyncDb.Summary(_a);
        // Files counts all 5 rows, including the deleted one and the library's file. All 3 uploads
        // count as uploads in the last hour. Errors are 2, the two 503s, while the 429 counts as 1
        // throttle.
        Assert.Equal((5L, 3L, 1L, 3L, 2L, 1L), (s.Files, s.Folders, s.OnHold, s.UploadsLastHour, s.ErrorsLastDay, s.ThrottlesLastDay));
        // The stored Unix seconds come back as local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(_t).LocalDateTime, s.LastFullScan);

        // The recent list reads the ux database; What is "Opened by" followed by the file name
        // taken from HydratingExe's path.
        Sql(_a.UxDb, $"CREATE TABLE history_list(LastUpdatedTimeUTC, FileName, FilePath, ItemType, HydratingExe); INSERT INTO history_list VALUES ({_t}, 'a.txt', '/data/Main/a.txt', 'File', '/x/word.exe')");
        RecentRow r = Assert.Single(SyncDb.Recent(_a, 20));
        Assert.Equal(("/data/Main/a.txt", "Opened by word.exe"), (r.Path, r.What));
    }
}
