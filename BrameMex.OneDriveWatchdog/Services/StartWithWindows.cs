using Microsoft.Win32;

namespace BrameMex.OneDriveWatchdog.Services;

/// <summary>The program's entry in the current user's Run key, which starts it in the tray at sign-in.</summary>
public static class StartWithWindows
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "OneDrive Watchdog by BrameMex";

    public static bool IsOn()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(Name) is string { Length: > 0 };
    }

    /// <summary>On: this copy starts with Windows, in the tray without a window. Off: the entry goes.</summary>
    public static void Set(bool on)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --background");
        else key.DeleteValue(Name, false);
    }

    /// <summary>Removes the entry only when it starts the given program, so another copy's entry stays.</summary>
    public static void RemoveIfPointsTo(string? exe)
    {
        if (string.IsNullOrEmpty(exe)) return;
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (key?.GetValue(Name) is string command && command.Contains(exe, StringComparison.OrdinalIgnoreCase))
            key.DeleteValue(Name, false);
    }
}
