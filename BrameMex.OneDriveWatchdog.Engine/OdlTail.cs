using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// Reads the tail of OneDrive's live log, the SyncEngine-*.odl(gz) files in the logs folder,
/// carrying on from where the last read stopped. The first read rewinds by the given interval,
/// over no more than 160 MB of files.
/// </summary>
public sealed class OdlTail
{
    public OdlTail(string logsDir, IEnumerable<string> functions)
    {
        _dir = logsDir;
        _functions = new HashSet<string>(functions, StringComparer.Ordinal);
    }

    /// <summary>
    /// The time of the last entry read.
    /// </summary>
    public DateTime LastEntry { get; private set; }

    public int LastPid { get; private set; }

    /// <summary>
    /// Whether the folder holds at least one live log. Without it, a quiet log and a missing one look alike.
    /// </summary>
    public bool Found { get; private set; }

    private List<LogFile> Files()
    {
        var list = new List<LogFile>();
        if (!Directory.Exists(_dir))
            return list;
        foreach (var path in Directory.EnumerateFiles(_dir, "SyncEngine-*"))
        {
            var m = NameRx.Match(Path.GetFileName(path));
            // Name "SyncEngine-2024-05-01.1330.1234.7.odl" gives start 2024-05-01 13:30 UTC and
            // number 7.
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value, "yyyy-MM-ddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start))
                list.Add(new LogFile(path, Path.GetFileNameWithoutExtension(path), start, int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture), m.Groups[5].Value));
        }
        // Files sharing a start minute are ordered by their numeric part.
        list.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.Number.CompareTo(b.Number));
        return list;
    }

    public IEnumerable<OdlBlock> ReadNew(TimeSpan back)
    {
        List<LogFile> files;
        try
        {
            files = Files();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        // Set before rewinding so callers can tell no logs from quiet logs.
        Found = files.Count > 0;
        if (files.Count == 0)
            yield break;

        if (_current is null)
        {
            var since = DateTime.UtcNow - back;
            var size = 0L;
            var i = files.Count - 1;
            // Rewind walks back from the newest file while it started after the cutoff and under
            // 160 MB has been counted; index 0 is always kept as a floor.
            while (i > 0 && files[i].Start > since && size < 160_000_000)
            {
                try { size += new FileInfo(files[i].Path).Length; } catch (IOException) { }
                i--;
            }
            _current = files[i].Stem;
            _currentOrder = (files[i].Start, files[i].Number);
            _offset = 0;
        }

        while (true)
        {
            var file = files.FirstOrDefault(f => f.Stem == _current);
            if (file is null)
            {
                // When the current file has vanished (renamed or compressed), continue with the
                // first file ordered after it by start time and number.
                var next = files.FirstOrDefault(f => f.Start > _currentOrder.Start || (f.Start == _currentOrder.Start && f.Number > _currentOrder.Number));
                if (next is null) break;
                Move(next);
                continue;
            }
            var before = _offset;
            foreach (var b in Read(file))
                yield return b;
            // An .aodl file is the one still being written, so reading stops there and resumes at
            // the saved offset next time.
            if (file.Ext == "aodl")
                break;
            // A finished file over 64 MB takes more than one read: it is read again until a read
            // moves no further, and only then left for the next file.
            if (_offset != before)
                continue;
            var idx = files.IndexOf(file);
            if (idx + 1 >= files.Count)
                break;
            Move(files[idx + 1]);
        }
    }

    private void Move(LogFile f)
    {
        _current = f.Stem;
        _currentOrder = (f.Start, f.Number);
        _offset = 0;
    }

    private List<OdlBlock> Read(LogFile f)
    {
        byte[] buf;
        try
        {
            using var stream = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length <= HeaderSize) return [];
            stream.Position = HeaderSize;
            var first = stream.ReadByte();
            var second = stream.ReadByte();
            stream.Position = HeaderSize;
            if (first == 0x1f && second == 0x8b)
            {
                using var gzip = new GZipStream(stream, CompressionMode.Decompress);
                using var mem = new MemoryStream();
                gzip.CopyTo(mem);
                // Compressed files are inflated whole each time and the offset is applied to the
                // decompressed bytes, so it counts positions past the header in the unpacked
                // stream.
                buf = _offset < mem.Length ? mem.ToArray()[(int)_offset..] : [];
            }
            else
            {
                var rest = stream.Length - HeaderSize - _offset;
                if (rest <= 0) return [];
                stream.Position = HeaderSize + _offset;
                // One call reads at most 64 MB; the remainder comes on later calls, at once for a
                // finished file.
                buf = new byte[Math.Min(rest, 64_000_000)];
                var n = stream.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
                if (n < buf.Length) Array.Resize(ref buf, n);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return [];
        }

        var blocks = new List<OdlBlock>();
        var i = 0;
        while (i + 32 <= buf.Length)
        {
            var span = buf.AsSpan(i);
            // The marker and the header are read through BinaryPrimitives.
            if (!span.StartsWith(Mark))
            {
                var found = span[1..].IndexOf(Mark);
                if (found < 0)
                {
                    // With no marker left, keep the last three bytes unconsumed, since a marker
                    // may be split across the end of what is written so far.
                    i = Math.Max(i, buf.Length - Mark.Length + 1);
                    break;
                }
                i += 1 + found;
                continue;
            }
            var hdrSize = (int)BinaryPrimitives.ReadUInt16LittleEndian(span[4..]);
            var unixMs = BinaryPrimitives.ReadUInt64LittleEndian(span[8..]);
            var pid = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[16..]);
            var blockSize = BinaryPrimitives.ReadUInt32LittleEndian(span[24..]);
            // An implausible size means this was not a real marker, so skip past it and keep
            // scanning.
            if (blockSize > 4_000_000) { i += 4; continue; }
            if (i + 32 + blockSize > buf.Length) break;

            // The field is treated as Unix milliseconds; values outside this range are skipped but
            // still consumed.
            if (unixMs > 1_000_000_000_000UL && unixMs < 9_000_000_000_000UL)
            {
                var time = DateTimeOffset.FromUnixTimeMilliseconds((long)unixMs).LocalDateTime;
                LastEntry = time;
                LastPid = pid;
                var data = span.Slice(32, (int)blockSize);
                // A zero header size falls back to 24 bytes of preamble before the name.
                var skip = hdrSize != 0 ? hdrSize : 24;
                if (Entry(data, skip, time, pid) is { } block)
                    blocks.Add(block);
            }
            i += 32 + (int)blockSize;
        }
        // The offset advances only past whole blocks; a block cut off at the end of the buffer is
        // reread on the next call.
        _offset += i;
        return blocks;
    }

    private OdlBlock? Entry(ReadOnlySpan<byte> d, int skip, DateTime time, int pid)
    {
        if (d.Length < skip + 12) return null;
        d = d[skip..];

        // OneDrive's event strings are Pascal strings: a u32 length, then ASCII bytes, no trailing zero.
        var nameLen = BinaryPrimitives.ReadUInt32LittleEndian(d);
        if (nameLen > 260 || 4 + nameLen + 8 > (uint)d.Length) return null;
        var name = d.Slice(4, (int)nameLen);

        var funcOff = 4 + (int)nameLen + 4;
        var funcLen = BinaryPrimitives.ReadUInt32LittleEndian(d[funcOff..]);
        if (funcLen > 400 || funcOff + 4 + funcLen > d.Length) return null;
        var func = Encoding.ASCII.GetString(d.Slice(funcOff + 4, (int)funcLen));

        var last = func.LastIndexOf("::", StringComparison.Ordinal);
        // Only the part after the last "::" is matched, so a function set of "StartUpload"
        // accepts "Uploader::StartUpload".
        if (!_functions.Contains(last < 0 ? func : func[(last + 2)..])) return null;

        return new OdlBlock(time, pid, Encoding.ASCII.GetString(name), func, d[(funcOff + 4 + (int)funcLen)..].ToArray());
    }

    private sealed record LogFile(string Path, string Stem, DateTime Start, int Number, string Ext);

    static readonly byte[] Mark = [0xCC, 0xDD, 0xEE, 0xFF];
    const int HeaderSize = 256;
    static readonly Regex NameRx = new(@"^SyncEngine-(\d{4}-\d{2}-\d{2})\.(\d{4})\.(\d+)\.(\d+)\.(aodl|odl|odlgz|odlsent)$", RegexOptions.Compiled);
    readonly string _dir;
    readonly HashSet<string> _functions;
    string? _current;
    long _offset;
    (DateTime Start, int Number) _currentOrder;
}
