using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace BrameMex.Tests.Engine;

/// <summary>Each test gets its own test-mode root (BRAMEMEX_ODW_ROOT), removed afterwards.</summary>
public abstract class EngineTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("odw-").FullName;

    protected EngineTest() => Environment.SetEnvironmentVariable("BRAMEMEX_ODW_ROOT", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BRAMEMEX_ODW_ROOT", null);
        Directory.Delete(Root, true);
    }

    /// <summary>A folder of real files under the root, for the OneDrive stand-in to sync.</summary>
    protected string Folder(params string[] files)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Root, "OneDrive")).FullName;
        foreach (string f in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
            File.WriteAllText(Path.Combine(dir, f), new string('x', 1000 + f.Length));
        }
        return dir;
    }
}

/// <summary>Log records in the form OdlTail reads, made by hand.</summary>
static class Odl
{
    /// <summary>A 32-byte header, 24 bytes of preamble, the source file, the function, then the values.</summary>
    public static byte[] Record(DateTime utc, int pid, string function, params object[] values)
    {
        var data = new MemoryStream();
        void Str(string s) { data.Write(BitConverter.GetBytes((uint)s.Length)); data.Write(Encoding.ASCII.GetBytes(s)); }
        data.Write(new byte[24]);
        Str("sync.cpp");
        data.Write(new byte[4]);
        Str(function);
        foreach (object v in values)
            if (v is string s) Str(s);
            else if (v is uint u) data.Write(BitConverter.GetBytes(u));
            else data.Write(BitConverter.GetBytes((ulong)v));
        var head = new byte[32];
        new byte[] { 0xCC, 0xDD, 0xEE, 0xFF }.CopyTo(head, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(4), 24);
        BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(8), (ulong)new DateTimeOffset(utc).ToUnixTimeMilliseconds());
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(16), (uint)pid);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(24), (uint)data.Length);
        return [.. head, .. data.ToArray()];
    }

    /// <summary>A 256-byte file header, then the records, gzipped when asked.</summary>
    public static void Write(string path, bool gzip, params byte[][] records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var f = File.Create(path);
        f.Write(new byte[256]);
        using Stream body = gzip ? new GZipStream(f, CompressionLevel.Fastest) : f;
        foreach (byte[] r in records) body.Write(r);
    }
}
