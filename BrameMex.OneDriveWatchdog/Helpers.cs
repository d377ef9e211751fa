using System;
using System.IO;
using System.IO.Pipes;

using System.Windows;

using System.Windows.Interop;

using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog;

public sealed record LibraryVm(LibraryRow Row, string Name, string Path, string Url, long Files,
                               string SizeText, double Share)
{
    /// <summary>
    /// The ToString override makes controls that show the object as text without a template display
    /// the library name.
    /// </summary>
    public override string ToString() => Name;
}
/// <summary>
/// ForText is the throttle duration already formatted for display.
/// </summary>
public sealed record ThrottleVm(DateTime Start, string ForText, string Reason);
