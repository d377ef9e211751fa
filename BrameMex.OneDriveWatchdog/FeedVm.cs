using System.Windows.Media;

namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// View model for an item on the Dashboard's recent-activity feed.
/// </summary>
public sealed record FeedVm(string Time, string Text, string Path, Brush Brush);
