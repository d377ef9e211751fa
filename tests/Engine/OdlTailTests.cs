/*
 * Tests OdlTail on log files built by the Odl helper under the test root. Only records whose
 * function ends in a wanted name come back. A record cut short is held back until the rest of it
 * is appended. A gzipped file is read, then the later plain file.
 */
using BrameMex.OneDriveWatchdog.Engine;
using Xunit;

namespace BrameMex.Tests.Engine;

public class OdlTailTests : EngineTest
{
    /// <summary>
    /// Matching is on the part of the function after "::", which is what Short holds: "Up::Other"
    /// is skipped.
    /// </summary>
    static readonly string[] Wanted = ["StartUpload", "WaitForWork"];

    [Fact]
    public void A_record_cut_short_is_read_once_it_is_whole()
    {
        DateTime t = DateTime.UtcNow.AddMinutes(-1);
        string file = Path.Combine(Root, $"SyncEngine-{t:yyyy-MM-dd.HHmm}.42.1.aodl");
        byte[] second = Odl.Record(t.AddSeconds(2), 42, "Up::StartUpload", "id-12345678", "C:\\a\\b.txt");
        // Of the three records, the first matches, the second's function is not wanted, and only
        // the first 40 bytes of the third are written: its 32-byte header and 8 bytes of its body.
        Odl.Write(file, false, Odl.Record(t, 42, "Up::StartUpload", "first"), Odl.Record(t.AddSeconds(1), 42, "Up::Other"), second[..40]);
        var tail = new OdlTail(Root, Wanted);

        OdlBlock one = Assert.Single(tail.ReadNew(TimeSpan.FromMinutes(75)));
        Assert.Equal(("Up::StartUpload", 42, "sync.cpp"), (one.Function, one.Pid, one.File));
        Assert.Equal(["first"], OdlValues.Parse(one.Rest, new OdlCipher(Root)).Text);

        // Appending the rest makes the third record whole. The next read returns it once, and the
        // read after that returns nothing new.
        using (var f = new FileStream(file, FileMode.Append)) f.Write(second.AsSpan(40));
        OdlBlock two = Assert.Single(tail.ReadNew(TimeSpan.FromMinutes(75)));
        Assert.Equal(["id-12345678", "C:\\a\\b.txt"], OdlValues.Parse(two.Rest, new OdlCipher(Root)).Text);
        // LastEntry is the record's UTC time turned into local time; the header keeps
        // milliseconds, hence the one-millisecond tolerance.
        Assert.Equal(t.AddSeconds(2).ToLocalTime(), tail.LastEntry, TimeSpan.FromMilliseconds(1));
        Assert.Empty(tail.ReadNew(TimeSpan.FromMinutes(75)));
    }

    [Fact]
    public void A_gzipped_log_is_read_and_then_the_next_file()
    {
        DateTime t = DateTime.UtcNow.AddMinutes(-10);
        Odl.Write(Path.Combine(Root, $"SyncEngine-{t:yyyy-MM-dd.HHmm}.7.1.odlgz"), true,
            Odl.Record(t, 7, "Idle::WaitForWork"), Odl.Record(t.AddSeconds(1), 7, "Up::StartUpload"));
        Odl.Write(Path.Combine(Root, $"SyncEngine-{t.AddMinutes(5):yyyy-MM-dd.HHmm}.8.1.aodl"), false,
            Odl.Record(t.AddMinutes(5), 8, "Idle::WaitForWork"));
        var tail = new OdlTail(Root, Wanted);
        // A root that does not exist yields no blocks rather than an error.
        Assert.False(new OdlTail(Path.Combine(Root, "none"), Wanted).ReadNew(TimeSpan.FromMinutes(75)).Any());

        var blocks = tail.ReadNew(TimeSpan.FromMinutes(75)).ToList();
        Assert.Equal(["WaitForWork", "StartUpload", "WaitForWork"], blocks.Select(b => b.Short));
        // The pids come from the record headers, and LastPid is the pid from the last file read.
        Assert.Equal([7, 7, 8], blocks.Select(b => b.Pid));
        Assert.True(tail.Found);
        Assert.Equal(8, tail.LastPid);
    }
}
