using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BrameMex.AppKit.Setup;

/// <summary>Check rows for Windows itself: whether Windows Update also fetches Microsoft's other fixes, and
/// whether this Windows still gets security fixes.</summary>
public static class WindowsChecks
{
    /// <summary>Windows Update's advanced options, where "Receive updates for other Microsoft products" is.</summary>
    public const string AdvancedOptionsPage = "ms-settings:windowsupdate-options";

    /// <summary>When Microsoft stops fixing each Windows build for Home and Pro, newest first. Builds below
    /// 22000 are Windows 10.</summary>
    static readonly (int Build, string Name, DateTime Ends)[] Ends =
    {
        (26100, "Windows 11 24H2", new DateTime(2026, 10, 13)),
        (22631, "Windows 11 23H2", new DateTime(2025, 11, 11)),
        (22621, "Windows 11 22H2", new DateTime(2024, 10, 8)),
        (22000, "Windows 11 21H2", new DateTime(2023, 10, 10)),
        (0, "Windows 10", new DateTime(2025, 10, 14)),
    };

    /// <summary>Whether Windows Update also installs fixes for other Microsoft products, .NET among them.</summary>
    public static SetupItem MicrosoftUpdate()
    {
        const string title = "Updates for other Microsoft products";
        if (!OperatingSystem.IsWindows())
        {
            return new SetupItem("microsoft-update", SetupGroup.Updates, SetupStatus.Info, title, "Only Windows has this setting.");
        }

        return MicrosoftUpdateOn()
            ? new SetupItem("microsoft-update", SetupGroup.Updates, SetupStatus.Ok, title,
                "On: Windows Update also installs .NET fixes.")
            : new SetupItem("microsoft-update", SetupGroup.Updates, SetupStatus.Off, title,
                "Off: Windows Update does not install .NET fixes. Turn on \"Receive updates for other Microsoft products\" " +
                "(Windows Update > Advanced options).",
                new SetupFix("Open Windows Update options", AdvancedOptionsPage));
    }

    /// <summary>Whether this version of Windows still gets security fixes on <paramref name="today"/>.</summary>
    public static SetupItem Windows(DateTime today)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new SetupItem("windows", SetupGroup.Updates, SetupStatus.Info, Environment.OSVersion.VersionString,
                "Not Windows, so there is nothing to check here.");
        }

        int build = Environment.OSVersion.Version.Build;
        // A build newer than every row has no end date here yet.
        if (build > Ends[0].Build)
        {
            return new SetupItem("windows", SetupGroup.Updates, SetupStatus.Ok, "Windows 11, build " + build,
                "Newer than the versions this program knows the end of support for.");
        }

        // The first row at or below this build is its version.
        var row = Ends.First(e => build >= e.Build);
        string ends = row.Ends.ToString("yyyy-MM-dd");
        // As with .NET, the end date itself still counts as supported.
        if (today.Date > row.Ends)
        {
            return new SetupItem("windows", SetupGroup.Updates, SetupStatus.OutOfDate,
                row.Name + " stopped getting security fixes on " + ends,
                "Microsoft no longer fixes this version of Windows (Home and Pro). Windows Update offers a newer one.",
                new SetupFix("Open Windows Update", DotNetReleases.WindowsUpdatePage));
        }

        return new SetupItem("windows", SetupGroup.Updates, SetupStatus.Ok, row.Name,
            "Microsoft fixes this version (Home and Pro) until " + ends + ".");
    }

    [SupportedOSPlatform("windows")]
    static bool MicrosoftUpdateOn()
    {
        // The Settings switch is kept as this value; 1 is on.
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings");
        return key?.GetValue("AllowMUUpdateService") is int on && on == 1;
    }
}
