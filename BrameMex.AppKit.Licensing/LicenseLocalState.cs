using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Licensing;

/// <summary>
/// What licensing remembers on this PC besides the license (state.json): the install id, the
/// reminder counts, the site's last word. Every change is a read-modify-write under one lock.
/// </summary>
public sealed class LicenseLocalState
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public string FilePath { get; } = LicensePaths.StateFile;

    /// <summary>This install's id: 32 lowercase hex digits, made on first use and kept.</summary>
    public string InstallId => Update(root =>
    {
        // A stored id is kept as it is; only a missing one is made.
        if (Text(root["installId"]) is { Length: > 0 } id) return id;
        string made = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        root["installId"] = made;
        return made;
    });

    /// <summary>The whole state; a missing or damaged file reads as empty.</summary>
    public JsonObject Read()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject o) return o;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            return new();
        }
    }

    /// <summary>Reads the state, lets <paramref name="change"/> edit it, writes it back and returns what it returned.</summary>
    public T Update<T>(Func<JsonObject, T> change)
    {
        lock (Gate)
        {
            JsonObject root = Read();
            T result = change(root);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside it and moved over it, so a reader never sees half a file.
            string temp = FilePath + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, root.ToJsonString(Indented));
            File.Move(temp, FilePath, overwrite: true);
            return result;
        }
    }

    public void Update(Action<JsonObject> change) => Update(root => { change(root); return true; });

    /// <summary>The string in a node; null for anything else.</summary>
    public static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>The whole number in a node; 0 for anything else.</summary>
    public static int Int(JsonNode? node) => node is JsonValue v && v.TryGetValue(out int n) ? n : 0;

    /// <summary>The object under <paramref name="name"/>, made (in place of anything else) when there is none.</summary>
    public static JsonObject Section(JsonObject parent, string name)
    {
        if (parent[name] is not JsonObject section)
        {
            parent[name] = section = new JsonObject();
        }
        return section;
    }
}
