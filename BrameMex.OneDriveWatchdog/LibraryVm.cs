/*
 * Immutable record pairing a LibraryRow with its display values, such as size text and share.
 */
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog;

public sealed record LibraryVm(LibraryRow Row, string Name, string Path, string Url, long Files,
                               string SizeText, double Share)
{
    /// <summary>
    /// String conversion yields Name alone, ignoring the other fields.
    /// </summary>
    public override string ToString() => Name;
}
