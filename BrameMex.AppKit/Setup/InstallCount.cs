using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Setup;

/// <summary>
/// Counting the computers that use the programs: the first start asks; on yes each program
/// checks in with bramemex.org once a day.
/// </summary>
public static class InstallCount
{
    /// <summary>A test folder instead of the real one, so the tests never touch the real file.</summary>
    public const string DataVariable = "BRAMEMEX_INSTALLCOUNT_DATA";

    /// <summary>The first-start question is asked at most this many times across runs.</summary>
    public const int MaxAsks = 2;

    /// <summary>
    /// Shown on the yes button; the answer saved is the bool the callback receives, not this text.
    /// </summary>
    public const string YesWords = "Yes, count this install";
    public const string NoWords = "No thanks";

    /// <summary>
    /// Serialises read-modify-write of the file within this process, so two writers do not lose
    /// each other's keys.
    /// </summary>
    static readonly object Gate = new();
    static readonly string[] TestSwitches = { "BRAMEMEX_FEEDBACK_DATA", "BRAMEMEX_FEEDBACK_URL", "BRAMEMEX_TEST_OFFSCREEN" };

    /// <summary>
    /// False until Enable is called, so ShouldAsk stays false until then.
    /// </summary>
    static bool _enabled;

    /// <summary>Off during automation, so a first-start question never waits for a person; a test data folder keeps it on.</summary>
    public static void Enable(bool testCopy) =>
        _enabled = DataOverride != null
                   || (!testCopy && !TestSwitches.Any(v => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(v))));

    /// <summary>Fires after a yes/no was saved, so other windows re-read their toggles (settings and setup).</summary>
    public static event Action Changed;

    /// <summary>
    /// An empty variable counts as unset, so only a non-empty value redirects the file.
    /// </summary>
    static string DataOverride =>
        Environment.GetEnvironmentVariable(DataVariable) is { Length: > 0 } data ? data : null;

    public static string FilePath => Path.Combine(
        DataOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrameMex"),
        "install.json");

    public static bool Enabled => _enabled;

    /// <summary>The computer's own yes or no, or null before anyone has answered.</summary>
    public static bool? Answer => Read()["counting"] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    /// <summary>
    /// Ask the first-start question at all: counting is on, nobody answered yet and fewer than
    /// <see cref="MaxAsks"/> asks have been made across runs.
    /// </summary>
    public static bool ShouldAsk => _enabled && Answer is null && Asks < MaxAsks;

    /// <summary>
    /// A missing or non-integer "asks" reads as 0, so a damaged file allows the question again.
    /// </summary>
    static int Asks => Read()["asks"] is JsonValue v && v.TryGetValue(out int n) ? n : 0;

    /// <summary>Was the question set up this run.</summary>
    public static bool AskedThisRun { get; private set; }

    /// <summary>
    /// The computer's own non-guessable id for the count: 32 lowercase hex digits, created on first call and
    /// kept next to the yes/no answer.
    /// </summary>
    public static string InstallId
    {
        get
        {
            // Without the lock two first calls could each make and save a different id.
            lock (Gate)
            {
                var o = Read();
                // A stored id that is not 32 hex digits is replaced rather than trusted as is.
                if (o["installId"] is JsonValue v && v.TryGetValue(out string id) && IsId(id)) return id;
                var made = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                o["installId"] = made;
                Write(o);
                return made;
            }
        }
    }

    public static string Heading => "Count this install?";

    public static string Text =>
        "BrameMex would like to know how many computers use its programs. If you say yes, each BrameMex "
        + "program on this computer tells www.bramemex.org once a day that it is in use: a random number made "
        + "for this computer, the program's name and version, and the version of " + OsWord + ". The "
        + "site keeps the internet address the count came from. Nothing about you, your files or your photos is sent. "
        + "You can change this at any time with Feedback > Count this install.";

    static string OsWord => OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : "Windows";

    public static void NoteAsked()
    {
        lock (Gate)
        {
            var o = Read();
            // Asks reads the file again inside the lock, so the count rises by exactly one per
            // call.
            o["asks"] = Asks + 1;
            Write(o);
        }
    }

    /// <summary>
    /// The first-start question; setting it up counts as an ask. <paramref name="after"/> runs after the answer was saved.
    /// </summary>
    public static FirstStartQuestion Question(Func<bool, Task> after = null)
    {
        // Counted when set up, not when answered, so closing the question unanswered still uses
        // one of MaxAsks.
        AskedThisRun = true;
        NoteAsked();
        return new FirstStartQuestion("install-count", Heading, Text, YesWords, NoWords, async yes =>
        {
            SetAnswer(yes);
            if (after != null) await after(yes);
        });
    }

    /// <summary>Records the answer without counting a new ask.</summary>
    public static void SetAnswer(bool yes)
    {
        lock (Gate)
        {
            var o = Read();
            o["counting"] = yes;
            o["answeredAt"] = DateTimeOffset.UtcNow.ToString("o");
            Write(o);
        }
        // Raised outside the lock so handlers that read the file again do not run while it is
        // held.
        Changed?.Invoke();
    }

    /// <summary>The last check-in for the program: when and at which version, or null before the first one.</summary>
    public static (DateTimeOffset at, string version)? LastCheckIn(string programId)
    {
        if (Read()["programs"] is not JsonObject programs || programs[programId] is not JsonObject entry) return null;
        // A missing or zero time makes the whole check-in count as absent, even when a version is
        // stored.
        var at = entry["at"] is JsonValue atValue && atValue.TryGetValue(out long seconds) ? seconds : 0L;
        string version = entry["version"] is JsonValue versionValue && versionValue.TryGetValue(out string v)
            ? v ?? ""
            : "";
        return at <= 0 ? null : (DateTimeOffset.FromUnixTimeSeconds(at), version);
    }

    /// <summary>Records that the program just checked in (null removes it, for a program that drops out).</summary>
    public static void NoteCheckIn(string programId, string version)
    {
        lock (Gate)
        {
            var o = Read();
            if (o["programs"] is not JsonObject programs)
                o["programs"] = programs = new();
            // Removing a program that was never recorded leaves the file unchanged apart from the
            // rewrite.
            if (version is null) programs.Remove(programId);
            else programs[programId] = new JsonObject { ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["version"] = version };
            Write(o);
        }
    }

    /// <summary>The system, its version and the architecture, as short names.</summary>
    public static (string Os, string Version, string Arch) System()
    {
        var os = OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "windows";
        // Any architecture other than Arm64, including 32-bit ones, is reported as x64.
        var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        return (os, Environment.OSVersion.Version.ToString(), arch);
    }

    /// <summary>The state at a glance for automated tests.</summary>
    public static object Look() => new
    {
        enabled = Enabled, counting = Answer, asks = Asks, shouldAsk = ShouldAsk,
        askedThisRun = AskedThisRun, file = FilePath,
        installId = Read()["installId"]?.ToString() ?? "",
        lastCheckIn = Read()["programs"] is JsonObject p ? p.ToJsonString() : "{}",
    };

    /// <summary>
    /// Accepts upper- and lowercase hex; InstallId itself always writes lowercase.
    /// </summary>
    static bool IsId(string s) => s is { Length: 32 } && s.All(Uri.IsHexDigit);

    static JsonObject Read()
    {
        for (var tries = 1; ; tries++)
        {
            try
            {
                // A file holding valid JSON that is not an object is treated like a missing file.
                if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject o) return o;
            }
            // Another program replacing the file makes a read fail for a moment: it is read again,
            // so a later Write does not replace the file with only the new keys.
            catch (IOException) when (tries < 10) { Thread.Sleep(50); continue; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            // Every other failure gives a fresh empty object, so a later Write replaces a damaged
            // file with only the new keys.
            return new();
        }
    }

    static void Write(JsonObject o)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The process id keeps two processes from writing the same temporary file; the move
            // then replaces the file in one step, so readers never see half a file.
            var temp = FilePath + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
