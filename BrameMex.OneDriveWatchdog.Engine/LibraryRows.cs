namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>
/// One library row: scope, suffix, name, path, web address, and its count of files and bytes.
/// </summary>
public sealed record LibraryRow(
    string Scope,
    string Suffix,
    string Name,
    string Path,
    string Url,
    long Files,
    long Bytes);

/// <summary>
/// A file or folder: name, folder, state, whether it has a problem, size and time of change.
/// </summary>
public sealed record FileRow(
    string Name,
    string Folder,
    string State,
    bool Problem,
    long Size,
    DateTime? Changed);
