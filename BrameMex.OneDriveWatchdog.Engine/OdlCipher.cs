using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// Makes the values in the log readable again. OneDrive protects sensitive text with a keystore that
/// sits next to the logs: it turns each strange run of letters back into the path, the name, the site.
/// </summary>
public sealed class OdlCipher
{
    private readonly List<byte[]> _keys = [];
    private readonly Dictionary<string, string> _known = new(StringComparer.Ordinal);
    private static readonly Regex Token = new(@"[A-Za-z0-9_-]{22,}", RegexOptions.Compiled);

    public bool HasKey => _keys.Count > 0;

    public OdlCipher(string logsDir)
    {
        try
        {
            string file = Path.Combine(logsDir, "general.keystore");
            if (!File.Exists(file)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(ReadShared(file));
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                // Characters that are not Base64 are stripped first, so stray whitespace or
                // escapes do not make FromBase64String throw.
                string b64 = System.Text.RegularExpressions.Regex.Replace(entry.GetProperty("Key").GetString() ?? "", "[^A-Za-z0-9+/=]", "");
                byte[] key = Convert.FromBase64String(b64);
                // Only AES key lengths are kept; any other entry is dropped without a word.
                if (key.Length is 16 or 24 or 32) _keys.Add(key);
            }
        }
        catch (Exception ex) { AppLog.Write("the log's key could not be read, names stay hidden: " + ex.Message); }
    }

    private static string ReadShared(string file)
    {
        // The client keeps its files open, so the read shares write and delete access rather than
        // failing on a lock.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    /// <summary>Decrypts every token in the text. Ordinary words are left alone; anything that does not decrypt to clean text is left alone too.</summary>
    public string Plain(string text)
    {
        if (_keys.Count == 0) return text;
        return Token.Replace(text, m => One(m.Value));
    }

    private string One(string token)
    {
        if (_known.TryGetValue(token, out string? plain)) return plain;
        string value = Decrypt(token) ?? token;
        // The cache is emptied once it passes 50,000 entries, so a long session cannot grow it
        // without bound.
        if (_known.Count > 50_000) _known.Clear();
        _known[token] = value;
        return value;
    }

    private string? Decrypt(string token)
    {
        string s = token.Replace('_', '/').Replace('-', '+');
        // The missing '=' padding is added back. A 22-letter token becomes 24 characters: (4 - 22
        // % 4) % 4 = 2.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        byte[] raw;
        try { raw = Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
        // CBC works in whole 16-byte blocks, so any other length cannot be ciphertext.
        if (raw.Length == 0 || raw.Length % 16 != 0) return null;

        foreach (byte[] key in _keys)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            // The IV is all zeros, and padding is checked by hand below. A wrong key then gives
            // garbage that is skipped, not an exception.
            byte[] clear = aes.DecryptCbc(raw, new byte[16], PaddingMode.None);
            int pad = clear[^1];
            if (pad is < 1 or > 16) continue;
            bool ok = true;
            // Every padding byte must equal the pad count, as in PKCS#7. For example, a pad of 3
            // needs the last three bytes all to be 3.
            for (int i = clear.Length - pad; i < clear.Length; i++) ok &= clear[i] == pad;
            if (!ok) continue;

            var body = clear.AsSpan(0, clear.Length - pad);
            if (body.Length == 0) return "";
            // The text is either little-endian pairs of bytes or plain single bytes. It is read as pairs
            // only where enough of the high bytes are zero; otherwise it is read as UTF-8.
            int zeros = 0;
            // Only the odd-index bytes are counted, since these hold the high bytes of UTF-16LE
            // characters.
            for (int i = 1; i < body.Length; i += 2) if (body[i] == 0) zeros++;
            // For example, 20 bytes with at least 5 zero high bytes are read as UTF-16; otherwise
            // the text is read as UTF-8.
            string plain = body.Length % 2 == 0 && zeros * 4 >= body.Length
                ? Encoding.Unicode.GetString(body) : Encoding.UTF8.GetString(body);
            // Control characters or replacement characters after the decryption mean the wrong reading.
            if (plain.Any(c => c < 0x20 || c == 0xFFFD)) continue;
            return plain;
        }
        return null;
    }
}

/// <summary>One log record: when it happened, which thread wrote it, and its raw values.</summary>
public readonly record struct OdlBlock(DateTime Time, int Pid, string File, string Function, byte[] Rest)
{
    /// <summary>The routine, without its namespace.</summary>
    public string Short
    {
        get { int i = Function.LastIndexOf("::", StringComparison.Ordinal); return Function[(i >= 0 ? i + 2 : 0)..]; }
    }
}

/// <summary>
/// The values a record was written with: length-prefixed printable strings, and the raw bytes around them.
/// </summary>
public sealed class OdlValues
{
    /// <summary>A printable run of a plausible length behind a four-byte length is taken as a string.</summary>
    public static OdlValues Parse(ReadOnlySpan<byte> d, OdlCipher cipher)
    {
        var v = new OdlValues();
        int cut = 0, scan = 0;
        while (scan < d.Length)
        {
            if (scan + 4 <= d.Length)
            {
                uint n = BinaryPrimitives.ReadUInt32LittleEndian(d[scan..]);
                // Lengths of 0 or 1 and lengths of 8192 or more are rejected, so that random bytes
                // are seldom taken for a string.
                if (n > 1 && n < 8192 && scan + 4 + n <= d.Length && Printable(d.Slice(scan + 4, (int)n)))
                {
                    // Raw always holds one more entry than Text: the bytes before each string,
                    // then the tail. After and Before index into it on that basis.
                    v.Raw.Add(d.Slice(cut, scan - cut).ToArray());
                    v.Text.Add(cipher.Plain(Encoding.ASCII.GetString(d.Slice(scan + 4, (int)n))));
                    scan += 4 + (int)n;
                    cut = scan;
                    continue;
                }
            }
            // When nothing matches, the scan moves one byte forward, so a string is found at any
            // offset.
            scan++;
        }
        v.Raw.Add(d[cut..].ToArray());
        return v;
    }

    private static bool Printable(ReadOnlySpan<byte> s)
    {
        foreach (byte c in s) if (c < 32 || c > 126) return false;
        return true;
    }

    /// <summary>
    /// Reads past the end give 0 rather than throwing.
    /// </summary>
    public static ulong U64(byte[] raw, int at) => raw.Length >= at + 8 ? BinaryPrimitives.ReadUInt64LittleEndian(raw.AsSpan(at)) : 0;
    public static uint U32(byte[] raw, int at) => raw.Length >= at + 4 ? BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(at)) : 0;

    public List<string> Text { get; } = [];
    public List<byte[]> Raw { get; } = [];
    public string T(int i) => i < Text.Count ? Text[i] : "";
    public byte[] After(int textIndex) => textIndex + 1 < Raw.Count ? Raw[textIndex + 1] : [];
    public byte[] Before(int textIndex) => textIndex < Raw.Count ? Raw[textIndex] : [];
    public byte[] Last => Raw.Count > 0 ? Raw[^1] : [];
}
