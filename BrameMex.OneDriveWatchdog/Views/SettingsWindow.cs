/*
 * Builds the settings dialog in code: a vertical panel gets a heading, the stuck and restart
 * choices, the program's switches and a Save and Cancel row, in the order the calls run. The local
 * helpers add each control to the panel as they create it and return it, so save can read it
 * later. Save copies the controls back into the host's settings object, passes them through Clamp,
 * writes them, and changes the Windows startup entry only outside test mode and only when the box
 * differs from the current state.
 */
using System.Windows;
using System.Windows.Controls;
using BrameMex.OneDriveWatchdog.Engine;
using BrameMex.OneDriveWatchdog.Services;

namespace BrameMex.OneDriveWatchdog.Views;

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
        ComboBox minutes = choice("Call it stuck after", "minutes", [5, 10, 15, 20, 30, 45, 60], s.StuckMinutes, 0);
        CheckBox auto = check("Restart OneDrive by itself when it is stuck. Never while a game or another full-screen program runs. No file is lost.", s.AutoRestart);
        // The left margin of 26 sets this line under the automatic restart box it belongs to.
        ComboBox gap = choice("At most once every", "minutes", [30, 60, 120, 240, 480, 1440], s.RestartGapMinutes, 26);
        CheckBox crash = check("Start OneDrive again when it ends by itself (a crash). Leave this off if you sometimes close OneDrive on purpose.", s.StartAfterCrash);
        p.Children.Add(Text("The program", 15, "Ink", 18, true));
        CheckBox balloons = check("Show a Windows notification when OneDrive gets stuck or is restarted. Never while a full-screen program runs. Left off, only the icon's colour changes.", s.ShowBalloons);
        // In test mode the startup switch is neither read nor changed.
        CheckBox start = check("Start with Windows (in the tray, without a window)", !AppHost.TestMode && StartWithWindows.IsOn(), 10, !AppHost.TestMode);
        CheckBox updates = check("Install updates from www.bramemex.org by itself, when this window is closed and no full-screen program runs", s.InstallUpdatesBySelf);
        Button cancel = Push("Cancel", false, Close);
        // IsCancel lets Escape close the window the same way as the Cancel button, with nothing
        // saved.
        cancel.IsCancel = true;
        p.Children.Add(Row(Push("Save", true, save), cancel));
        // The base window caps its height at the screen's work area, so taller content scrolls
        // here instead of being cut off.
        Content = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // A label, a choice of values and a unit on one line. A saved value
        // outside the list keeps its value and shows as one more choice.
        ComboBox choice(string before, string after, int[] values, int now, double left)
        {
            StackPanel row = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(left, 8, 0, 0) };
            // With the list 5 to 60, a saved 25 yields 5, 10, 15, 20, 25, 30, 45, 60 with 25
            // selected; a saved 15 is already there and Distinct keeps one copy. Every item is an
            // int, which save relies on when it casts the selection.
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
        CheckBox check(string text, bool on, double top = 10, bool enabled = true)
        {
            CheckBox b = new() { IsChecked = on, Margin = new Thickness(0, top, 0, 0), IsEnabled = enabled, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Width = 500 } };
            p.Children.Add(b);
            return b;
        }

        void save()
        {
            // The cast holds because every item is an int and a value was selected when the box
            // was built.
            s.StuckMinutes = (int)minutes.SelectedItem!;
            s.RestartGapMinutes = (int)gap.SelectedItem!;
            s.AutoRestart = auto.IsChecked == true;
            s.StartAfterCrash = crash.IsChecked == true;
            s.ShowBalloons = balloons.IsChecked == true;
            s.InstallUpdatesBySelf = updates.IsChecked == true;
            // Clamp runs after every field is set and before Save, so the file gets the values as
            // Clamp leaves them.
            s.Clamp();
            s.Save();
            // The box is compared with the startup state read now, not when the window opened, so
            // an unchanged box leaves the entry alone.
            if (!AppHost.TestMode && (start.IsChecked == true) != StartWithWindows.IsOn())
            {
                StartWithWindows.Set(start.IsChecked == true);
            }
            Close();
        }
    }
}
