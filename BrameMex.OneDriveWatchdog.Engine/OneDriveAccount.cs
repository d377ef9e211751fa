using System.Text.Json;
using Microsoft.Win32;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>One account OneDrive syncs on this PC, and where OneDrive keeps its files for it.</summary>
public sealed class OneDriveAccount
{
    /// <summary>OneDrive's own name for the account: Personal, Business1, …</summary>
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>The synced folder.</summary>
    public string Folder { get; init; } = "";
    public string LogsDir { get; init; } = "";
    public string SettingsDir { get; init; } = "";
    public string SyncDb { get; init; } = "";
    public string UxDb { get; init; } = "";
    /// <summary>The address the account signs in with; empty when OneDrive does not say.</summary>
    public string Email { get; init; } = "";
    /// <summary>A work or school account (OneDrive for Business).</summary>
    public bool IsBusiness { get; init; }

    /// <summary>
    /// Every account that has a synced folder. In test mode they are read from account.json files
    /// under the test root; otherwise from the registry, where OneDrive keeps them on Windows.
    /// Anywhere else there are none.
    /// </summary>
    public static List<OneDriveAccount> All()
    {
        var list = new List<OneDriveAccount>();
        string root = MonitorInfo.OneDriveRoot;
        if (MonitorInfo.TestMode)
        {
            string settings = Path.Combine(root, "settings");
            if (!Directory.Exists(settings)) return list;
            foreach (string dir in Directory.GetDirectories(settings).Order(StringComparer.OrdinalIgnoreCase))
            {
                string file = Path.Combine(dir, "account.json");
                if (!File.Exists(file)) continue;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    string Value(string name) => doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                    if (Value("UserFolder") is { Length: > 0 } folder)
                        list.Add(Make(root, Path.GetFileName(dir), folder, Value("DisplayName"), Value("UserEmail"),
                            doc.RootElement.TryGetProperty("Business", out var b) && b.ValueKind == JsonValueKind.Number && b.GetDouble() != 0));
                }
                catch (Exception ex) when (ex is IOException or JsonException) { AppLog.Write("account " + file + ": " + ex.Message); }
            }
            return list;
        }
        if (!OperatingSystem.IsWindows()) return list;
        using RegistryKey? accounts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
        if (accounts is null) return list;
        foreach (string id in accounts.GetSubKeyNames())
        {
            using RegistryKey? key = accounts.OpenSubKey(id);
            if (key?.GetValue("UserFolder") is string { Length: > 0 } folder)
                list.Add(Make(root, id, folder, key.GetValue("DisplayName") as string ?? "", key.GetValue("UserEmail") as string ?? "",
                    key.GetValue("Business") is int business && business != 0));
        }
        return list;
    }

    private static OneDriveAccount Make(string root, string id, string folder, string title, string email, bool business)
    {
        string settings = Path.Combine(root, "settings", id);
        return new OneDriveAccount
        {
            Id = id,
            Title = title.Length > 0 ? title : id,
            Folder = folder,
            LogsDir = Path.Combine(root, "logs", id),
            SettingsDir = settings,
            SyncDb = Path.Combine(settings, "SyncEngineDatabase.db"),
            UxDb = Path.Combine(settings, "UxDatabase.db"),
            Email = email,
            IsBusiness = business,
        };
    }
}
