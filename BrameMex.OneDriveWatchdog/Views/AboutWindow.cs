using System.Windows;
using System.Windows.Controls;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog.Views;

/// <summary>The About window</summary>
public sealed class AboutWindow : SmallWindow
{
    /// <summary>What it is, where the settings and the log live.</summary>
    public AboutWindow() : base("About OneDrive Watchdog by BrameMex", 560)
    {
        StackPanel panel = new() { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(Text("OneDrive Watchdog by BrameMex", 18, "Ink", 0, true));
        panel.Children.Add(Text("OneDrive Watchdog by BrameMex " + MonitorInfo.Full, 13, "Ink2", 2));
        panel.Children.Add(Text("Shows what OneDrive is doing, file by file, and frees it when it is stuck. It reads OneDrive's own log and database on this PC and never writes to them. It sends nothing to Microsoft.", 13, "Ink", 12));
        panel.Children.Add(Text("Copyright (c) 2026 BrameMex LLC. All rights reserved. Free to use; LICENSE.txt and THIRD-PARTY-NOTICES.txt are in the program's folder. OneDrive, SharePoint and Windows are trademarks of Microsoft; BrameMex LLC is not connected with Microsoft.", 12, "Ink2", 12));
        // Both paths sit in one text block, the log path on a new line, so a user can find and
        // copy them.
        panel.Children.Add(Text("Settings: " + MonitorInfo.SettingsPath + "\nLog: " + AppLog.Folder, 12, "Ink3", 12));
        Button close = Push("Close", true, Close);
        // IsCancel lets the Esc key press this button, so Escape closes the window like Close
        // does.
        close.IsCancel = true;
        panel.Children.Add(Row(close));
        // The panel is the whole content; no other layout wraps it.
        Content = panel;
    }
}
