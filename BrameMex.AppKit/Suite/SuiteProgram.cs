namespace BrameMex.AppKit.Suite;

/// <summary>
/// One BrameMex program: what to call it, which folder and executable it lives
/// in, and which installer pack delivers it.
/// </summary>
public sealed record SuiteProgram(string Name, string Folder, string Exe, string PackId);
