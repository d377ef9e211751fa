using System;
using System.Windows.Media;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// View model for an item on the Dashboard's recent-activity feed.
/// </summary>
public sealed record FeedVm(string Time, string Text, string Path, Brush Brush);

/// <summary>
/// View model for a fact shown on the Dashboard's "what is this" pane.
/// </summary>
public sealed record FactVm(string Name, string Value, string Tip);

/// <summary>
/// View model for a row in the Repair dialog's problem file list.
/// </summary>
public sealed record ProblemVm(string Path, string Name, string Reason, string Attempts, string NextTry, string Folder, bool IsLink);

/// <summary>
/// View model for a record of a fix that was applied.
/// </summary>
public sealed record FixVm(string At, string What, string By, string Why, string Result);

/// <summary>
/// View model for a row in the Operations table.
/// </summary>
public sealed record OperationVm(DateTime Time, string What, string ResultText, string SizeText);

/// <summary>
/// View model for a row in the Files table.
/// </summary>
public sealed record FileVm(string Name, string Folder, string State, long Size, string SizeText, DateTime? Changed);
