using System.Windows;
using BrameMex.AppKit.Licensing;

namespace BrameMex.AppKit.Wpf.Licensing;

/// <summary>What a program tells the licensing library about itself.</summary>
public sealed class LicenseOptions
{
    public required LicenseProgram Program { get; init; }

    /// <summary>The manager's own options; <see cref="Reminder"/> and <see cref="Log"/> here win over theirs.</summary>
    public LicenseManagerOptions? Manager { get; init; }

    public ReminderPolicy? Reminder { get; init; }

    public Action<string>? Log { get; init; }

    /// <summary>
    /// The program's update-check setting: the licence checks at start use the network only while
    /// it is on. Left null, they never do.
    /// </summary>
    public Func<bool>? UpdateChecksOn { get; init; }

    /// <summary>True while the program is busy; the reminder window waits then.</summary>
    public Func<bool>? IsBusy { get; init; }

    public Func<Window>? Owner { get; init; }

    public Action<Window>? PrepareWindow { get; init; }
}
