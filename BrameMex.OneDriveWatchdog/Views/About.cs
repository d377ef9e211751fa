using System.Windows;
using System.Windows.Controls;
using BrameMex.OneDriveWatchdog.Engine;
using BrameMex.OneDriveWatchdog.Infrastructure;
using BrameMex.OneDriveWatchdog.Services;
using V = System.Windows.Controls.Orientation;

namespace BrameMex.OneDriveWatchdog.Views;

/// <summary>
///   Yes and No, or a single OK: the monitor's local confirmations.
/// </summary>
public sealed class AskWindow : SmallWindow
{
    /// <summary>Builds the title, the scrolling text and the buttons.</summary>
    public AskWindow(string title, string text, string? yes = null) : base(title, 520)
    {
        StackPanel panel = new() { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(Text(title, 16, "Ink", 0, true));
        ScrollViewer scroll = new()
        {
            Content = Text(text, 13, "Ink", 10),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            // A longer text scrolls rather than growing the window.
            MaxHeight = 420
        };
        panel.Children.Add(scroll);
        // With no yes text this is the single accented OK; with one it becomes the Cancel beside
        // it. Either way it closes with false, and Escape does the same through IsCancel.
        Button ok = Push(yes == null ? "OK" : "Cancel", yes == null, () => { DialogResult = false; });
        ok.IsCancel = true;
        // The yes button goes first, so it sits to the left of Cancel in the right-aligned row.
        panel.Children.Add(yes == null ? Row(ok) : Row(Push(yes, true, () => { DialogResult = true; }), ok));
        Content = panel;
    }
}

/// <summary>The About window</summary>
public sealed class AboutWindow : SmallWindow
{
    /// <summary>What it is, where the settings and the log live.</summary>
    public AboutWindow() : base("About OneDrive Watchdog by BrameMex", 560)
    {
        StackPanel panel = new() { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(Text("OneDrive Watchdog by BrameMex", 18, "Ink", 0, true));
        // The second line repeats the name with the full version, in the quieter ink.
        panel.Children.Add(Text("OneDrive Watchdog by BrameMex " + MonitorInfo.Full, 13, "Ink2", 2));
        panel.Children.Add(Text("Shows what OneDrive is doing, file by file, and frees it when it is stuck. It reads OneDrive's own log and database on this PC and never writes to them. It sends nothing to Microsoft.", 13, "Ink", 12));
        panel.Children.Add(Text("Copyright (c) 2026 BrameMex LLC. All rights reserved. Free to use; LICENSE.txt and THIRD-PARTY-NOTICES.txt are in the program's folder. OneDrive, SharePoint and Windows are trademarks of Microsoft; BrameMex LLC is not connected with Microsoft.", 12, "Ink2", 12));
        // The paths are shown so a user can find the files by hand; the newline keeps each on its
        // own line.
        panel.Children.Add(Text("Settings: " + MonitorInfo.SettingsPath + "\nLog: " + AppLog.Folder, 12, "Ink3", 12));
        Button close = Push("Close", true, Close);
        close.IsCancel = true;
        panel.Children.Add(Row(close));
        Content = panel;
    }
}

/// <summary>The settings window</summary>
public sealed class SettingsWindow : SmallWindow
{
    /// <summary>Builds the choices from the host's current settings.</summary>
    public SettingsWindow(AppHost host) : base("Settings", 600)
    {
        MonitorSettings s = host.Settings;
        StackPanel p = new() { Margin = new Thickness(22, 18, 22, 18) };
        p.Children.Add(Text("When OneDrive is stuck", 15, "Ink", 0, true));
        p.Children.Add(Text("Stuck means: files wait that could move, the server has not told OneDrive to wait, and nothing has moved for the time below; or OneDrive has written nothing to its own log for that long.", 12, "Ink2", 4));
        ComboBox minutes = td("Call it stuck after", "minutes", [5, 10, 15, 20, 30, 45, 60], s.StuckMinutes, 0);
        CheckBox auto = tc("Restart OneDrive by itself when it is stuck. Never while a game or another full-screen program runs. No file is lost.", s.AutoRestart);
        // The left margin of 26 indents the limit under the auto-restart box it belongs to.
        ComboBox gap = td("At most once every", "minutes", [30, 60, 120, 240, 480, 1440], s.RestartGapMinutes, 26);
        CheckBox crash = tc("Start OneDrive again when it ends by itself (a crash). Leave this off if you sometimes close OneDrive on purpose.", s.StartAfterCrash);
        p.Children.Add(Text("The program", 15, "Ink", 18, true));
        CheckBox balloons = tc("Show a Windows notification when OneDrive gets stuck or is restarted. Never while a full-screen program runs. Left off, only the icon's colour changes.", s.ShowBalloons);
        // In test mode the startup switch is neither read nor changed.
        CheckBox start = tc("Start with Windows (in the tray, without a window)", !AppHost.TestMode && StartWithWindows.IsOn(), 10, !AppHost.TestMode);
        CheckBox updates = tc("Install updates from www.bramemex.org by itself, when this window is closed and no full-screen program runs", s.InstallUpdatesBySelf);
        Button cancel = Push("Cancel", false, Close);
        cancel.IsCancel = true;
        p.Children.Add(Row(Push("Save", true, save), cancel));
        Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // A label, a choice of values and a unit on one line. A saved value
        // outside the list keeps its value and shows as one more choice.
        ComboBox td(string before, string after, int[] values, int now, double left)
        {
            StackPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(left, 8, 0, 0) };
            // The saved value is added, duplicates dropped and the list sorted, so a hand-edited
            // 25 shows between 20 and 30 and stays selected rather than leaving the box empty.
            ComboBox box = new() { ItemsSource = values.Append(now).Distinct().OrderBy(v => v).ToList(), SelectedItem = now, Width = 80, Margin = new Thickness(8, 0, 8, 0) };
            TextBlock a = Text(before);
            a.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            TextBlock b = Text(after);
            b.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            row.Children.Add(a);
            row.Children.Add(box);
            row.Children.Add(b);
            p.Children.Add(row);
            return box;
        }

        // A long line wraps at a fixed width rather than running off the edge.
        CheckBox tc(string text, bool on, double top = 10, bool enabled = true)
        {
            CheckBox b = new() { IsChecked = on, Margin = new Thickness(0, top, 0, 0), IsEnabled = enabled, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Width = 500 } };
            p.Children.Add(b);
            return b;
        }

        void save()
        {
            // The lists hold only ints and always have a selection, so the casts cannot fail while
            // the window is open.
            s.StuckMinutes = (int)minutes.SelectedItem!;
            s.RestartGapMinutes = (int)gap.SelectedItem!;
            s.AutoRestart = auto.IsChecked == true;
            s.StartAfterCrash = crash.IsChecked == true;
            s.ShowBalloons = balloons.IsChecked == true;
            s.InstallUpdatesBySelf = updates.IsChecked == true;
            // Clamp runs before Save, so an out-of-range value is never written to disk.
            s.Clamp();
            s.Save();
            // The startup entry is written only when the box differs from its current state, so
            // saving with it unchanged leaves the registry alone.
            if (!AppHost.TestMode && (start.IsChecked == true) != StartWithWindows.IsOn())
            {
                StartWithWindows.Set(start.IsChecked == true);
            }
            // The window closes only after a save that did not throw; a failure leaves it open.
            Close();
        }
    }
}
