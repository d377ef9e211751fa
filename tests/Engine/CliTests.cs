using System.Reflection;
using System.Text.Json;
using Stubs.OneDrive;
using Xunit;

namespace BrameMex.Tests.Engine;

/// <summary>Each command of the command-line tool (odw) through its own Main, on data the OneDrive stand-in writes.</summary>
public class CliTests : EngineTest
{
    readonly string _folder;

    public CliTests()
    {
        // CON and the names ending in a dot or a space are the ones the scan and problem checks
        // flag. c_1.txt is the only name with an underscore, which the files --name test relies
        // on.
        _folder = Folder("a.txt", "b.txt", "c_1.txt", "sub/d.txt", "CON", "dot.", "space ");
        OneDriveStandIn.Write(Root, "Personal", _folder);
    }

    /// <summary>
    /// Console.Out is swapped for a StringWriter and restored in finally even if Main throws. The
    /// entry point's boxed result is cast to int as the exit code.
    /// </summary>
    static (int Code, string Out) Run(params string[] args)
    {
        TextWriter was = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        // The argument array is wrapped so that it becomes Main's single string[] parameter.
        try { return ((int)Assembly.Load("odw").EntryPoint!.Invoke(null, [args])!, w.ToString()); }
        finally { Console.SetOut(was); }
    }

    [Fact]
    public void Status_shows_the_account_its_health_transfers_and_feed()
    {
        var (code, text) = Run("status");
        Assert.Equal(0, code);
        Assert.Contains("Personal  OneDrive - Personal  " + _folder, text);
        Assert.Contains("Working: Moving d.txt", text);
        Assert.Contains("Up   Moving", text);
        Assert.Contains("Uploaded b.txt", text);
    }

    [Fact]
    public void Status_json_holds_the_same_and_the_refused_names_as_problems_that_cannot_sync()
    {
        var (code, text) = Run("status", "--json");
        Assert.Equal(0, code);
        // The JSON holds one element per account; Single requires exactly one.
        JsonElement a = JsonDocument.Parse(text).RootElement.EnumerateArray().Single();
        Assert.Equal(("Personal", "Working", true), (a.GetProperty("account").GetString(), a.GetProperty("health").GetString(), a.GetProperty("running").GetBoolean()));
        Assert.Equal("d.txt", a.GetProperty("transfers")[0].GetProperty("name").GetString());
        Assert.Contains(a.GetProperty("recentFeed").EnumerateArray(), f => f.GetString()!.StartsWith("Uploaded a.txt"));
        Assert.Contains(a.GetProperty("recentFeed").EnumerateArray(), f => f.GetString() == "Cannot sync CON: OneDrive has stopped trying it (code 0x1A)");
        const string Ends = "the name ends with a space or a dot, which OneDrive refuses";
        // Problems are ordered by file name with ordinal comparison, so "CON" sorts before the
        // lower-case names.
        Assert.Equal(
            [("CON", true, "OneDrive has stopped trying it (code 0x1A)"), ("dot.", true, Ends), ("space ", true, Ends)],
            a.GetProperty("problems").EnumerateArray()
                .Select(p => (Path.GetFileName(p.GetProperty("path").GetString()), p.GetProperty("cannotSync").GetBoolean(), p.GetProperty("reason").GetString()))
                .OrderBy(p => p.Item1, StringComparer.Ordinal));
    }

    [Fact]
    public void Watch_prints_only_the_feed_lines_that_arrive()
    {
        var more = Task.Run(() => { Thread.Sleep(1500); OneDriveStandIn.Append(Root, "Personal", _folder); });
        var (code, text) = Run("watch", "--seconds=3");
        more.Wait();
        Assert.Equal(0, code);
        Assert.Contains("Personal   Good Uploaded d.txt", text);
        Assert.DoesNotContain("Uploaded a.txt", text);
        Assert.Contains("Personal   [Working]", text);
    }

    [Fact]
    public void Summary_libraries_recent_and_errors_print_the_databases()
    {
        Assert.Contains("\"Files\":4,\"Folders\":1", Run("summary").Out);
        Assert.Matches(@"Personal +[\d.]+ KB +4  OneDrive  " + Regex(_folder), Run("libraries").Out);
        Assert.Contains(Path.Combine(_folder, "a.txt"), Run("recent").Out);
        Assert.Contains("3  Upload file: the server refused the request (400)", Run("errors").Out);
    }

    /// <summary>
    /// Escapes the folder path so that its backslashes and dots match literally in the patterns.
    /// </summary>
    static string Regex(string s) => System.Text.RegularExpressions.Regex.Escape(s);

    [Fact]
    public void Files_by_name_and_problems()
    {
        // Only c_1.txt contains "_", so the name filter gives a single line. The problems filter
        // gives only sub\d.txt, which waits to upload.
        string line = Assert.Single(Run("files", "--name=_").Out.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Matches(@"^On this PC +\d+ B  \\c_1\.txt", line);
        line = Assert.Single(Run("files", "--problems").Out.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Matches(@"^Waits to upload +\d+ B  sub\\d\.txt", line);
    }

    [Fact]
    public void Tree_prints_the_first_library_and_its_folders()
    {
        var (code, text) = Run("tree");
        Assert.Equal(0, code);
        Assert.Contains("OneDrive  ", text);
        Assert.Contains("4 files", text);
        Assert.Contains(Path.Combine(_folder, "sub"), text);
    }

    [Fact]
    public void Scan_lists_names_OneDrive_refuses()
    {
        var (code, text) = Run("scan", _folder);
        Assert.Equal(0, code);
        Assert.Contains("A name Windows keeps for itself: " + Path.Combine(_folder, "CON"), text);
        Assert.Contains("A name that ends with a space or a dot: " + Path.Combine(_folder, "dot."), text);
        Assert.Contains("A name that ends with a space or a dot: " + Path.Combine(_folder, "space "), text);
        Assert.DoesNotContain("a.txt", text);
    }

    [Fact]
    public void Link_and_removelink_leave_a_plain_file_alone()
    {
        string file = Path.Combine(_folder, "a.txt");
        // link is run twice, once for its exit code and once for its text.
        Assert.Equal((0, "not a link"), (Run("link", file).Code, Run("link", file).Out.Trim()));
        var (code, text) = Run("removelink", file);
        // removelink on a plain file exits with 1, and the file must still exist.
        Assert.Equal(1, code);
        Assert.Contains("not a link", text);
        Assert.True(File.Exists(file));
    }

    [Theory]
    [InlineData("help", 0)]
    [InlineData("nonsense", 2)]
    public void Help_exits_0_and_an_unknown_command_2(string command, int exit)
    {
        var (code, text) = Run(command);
        Assert.Equal(exit, code);
        // Help and an unknown command both print the banner; only the exit code differs.
        Assert.StartsWith("OneDrive Watchdog by BrameMex", text);
    }
}
