namespace BrameMex.AppKit.Feedback;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The secret this machine holds for talking to a feedback server.</summary>
public sealed record ClientIdentity(string ClientId, string ClientSecret, DateTimeOffset IssuedAt);

/// <summary>
/// This machine's secret with one feedback server: one file per user profile, encrypted
/// with Windows' DPAPI on Windows (readable by that user on this machine, not by
/// another account, and gone if the profile is), and a plain file for that user (mode
/// 600) anywhere the protection isn't available.
/// </summary>
public sealed class ClientIdentityStore(string? file = null)
{
    // DPAPI's own secret: this stops other programs running as the same user from
    // reading the file, it doesn't add a password anyone could know. What a DPAPI file
    // then really boils down to is "protected by this Windows account on this machine".
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrameMex.Feedback.client.v1");

    /// <summary>The file, where DPAPI protection is in use.</summary>
    public string FilePath { get; } = file ?? FeedbackPaths.ClientFile;

    /// <summary>
    /// This server's identity on this profile, or null if it has none here or can't be
    /// read.
    /// </summary>
    public ClientIdentity? Load(string server)
    {
        // Off Windows, the base64 holds the JSON itself, since Unprotect returns it unchanged.
        var data = ReadRoot()?["servers"]?[Normalize(server)]?["data"]?.GetValue<string>();
        if (data is not { Length: > 0 }) return null;
        try
        {
            var identity = JsonSerializer.Deserialize<ClientIdentity>(
                Unprotect(Convert.FromBase64String(data)), FeedbackJson.Options);
            // A record with an empty id or secret counts as having no identity.
            return identity is { ClientId.Length: > 0, ClientSecret.Length: > 0 } ? identity : null;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or
            System.Text.Json.JsonException)
        {
            return null; // unreadable after a move between computers: register afresh
        }
    }

    /// <summary>This server's identity on this profile, replacing ours for that server.</summary>
    public void Save(string server, ClientIdentity identity)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(identity, FeedbackJson.Options);
        // Protecting before the file is touched means a DPAPI failure leaves the stored file
        // unchanged.
        var blob = Convert.ToBase64String(Protect(plain));
        Change(servers =>
        {
            servers[Normalize(server)] = new JsonObject
            {
                ["data"] = blob,
                ["savedAt"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            };
        });
    }

    /// <summary>Drop what we had for that server on this profile (it refused our key).</summary>
    public void Forget(string server) => Change(servers => servers.Remove(Normalize(server)));

    /// <summary>
    /// Waits for this profile's lock, then returns it: hold it while registering, or the
    /// programs on this computer compare notes and register the same server more than
    /// once. Within a minute on this profile, anyway.
    /// </summary>
    public async Task<IDisposable> Lock(CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var lockFile = FilePath + ".lock";
        var until = DateTime.UtcNow.AddMinutes(1);
        while (true)
        {
            try
            {
                // The lock is the FileShare.None handle itself, released when the caller disposes
                // it. The file stays on disk, and OpenOrCreate reuses it next time.
                return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < until)
            {
                // Once the minute has passed the filter fails, so the IOException reaches the
                // caller instead of waiting forever. Cancellation ends the wait by throwing from
                // the delay.
                await Task.Delay(100, ct);
            }
        }
    }

    // --- Protection: DPAPI per Windows user on Windows; a plain file for that user
    // anywhere it's not available.

    private static byte[] Protect(byte[] plain) =>
        OperatingSystem.IsWindows() ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser) : plain;

    private static byte[] Unprotect(byte[] blob) =>
        OperatingSystem.IsWindows() ? ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser) : blob;

    // --- The file keeps everyone else's save intact: read, change, write back, atomically.

    private static string Normalize(string server) => server.TrimEnd('/').ToLowerInvariant() + "/";

    private JsonObject? ReadRoot()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // ReadWrite and Delete sharing keeps this reader from blocking a writer's rename
                // over the file. Twenty retries at 50 ms give about one second; after that the
                // IOException reaches the caller.
                using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Text that does not parse as JSON gives null, and a later Change then starts from
                // an empty object.
                return JsonNode.Parse(stream) as JsonObject;
            }
            catch (IOException) when (attempt < 20) { Thread.Sleep(50); }
            catch (System.Text.Json.JsonException) { return null; }
        }
    }

    private void Change(Action<JsonObject> edit)
    {
        // Entries for other servers are read and written back, so saving one server keeps the
        // rest.
        var root = ReadRoot() ?? new JsonObject();
        root["format"] = 1;
        root["about"] = (OperatingSystem.IsWindows()
                ? "BrameMex feedback: this PC's client key for each feedback server, readable only by this Windows user (DPAPI). "
                : "BrameMex feedback: this computer's client key for each feedback server, readable only by this user (file mode 600). ")
            + "Delete this file to make the programs register again.";
        // A missing or non-object "servers" value is replaced with an empty object.
        if (root["servers"] is not JsonObject servers) root["servers"] = servers = new JsonObject();
        edit(servers);
        AtomicFile.Write(FilePath, Encoding.UTF8.GetBytes(root.ToJsonString(FeedbackJson.Indented)));
        // Modes are set after the rename, because the new file takes the temporary file's
        // permissions.
        if (!OperatingSystem.IsWindows())
        {
            // Restrict the directory and file to this user (mode 700/600).
            File.SetUnixFileMode(Path.GetDirectoryName(FilePath)!,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}

/// <summary>Write a file all at once: same-folder temporary file, fsync, replace.</summary>
internal static class AtomicFile
{
    public static void Write(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Unique per process and per call, so concurrent writers never share a temporary file
        var temp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(content);
            // Flushing to disk before the rename keeps a crash from leaving an empty or partial
            // file under the final name.
            stream.Flush(flushToDisk: true);
        }

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The temporary file sits in the same folder, so this is a rename: readers see the
                // old content or the new, never half a file.
                File.Move(temp, path, overwrite: true);
                return;
            }
            // Windows throws IOException ("the file is in use") or UnauthorizedAccessException
            // when another program holds the name at that instant.
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 40)
            {
                // Forty attempts at 50 ms allow about two seconds before giving up.
                Thread.Sleep(50);
            }
            catch
            {
                // On any other failure, or when retries run out, the temporary file is removed and
                // the original exception is rethrown.
                try { File.Delete(temp); } catch (IOException) { }
                throw;
            }
        }
    }
}
