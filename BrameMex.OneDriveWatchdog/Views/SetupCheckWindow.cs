/*
 * Shows the rows from SetupCheck.Lines for the host, each with a status label coloured by its
 * level, a title and detail, and up to two fix buttons. Fill rebuilds the list; the constructor
 * runs it once and the Check again button runs it again.
 */
using System.Windows;
using System.Windows.Controls;
using BrameMex.AppKit.Setup;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog.Views;

/// <summary>Lists the setup checks, each with its fixes</summary>
public sealed class SetupCheckWindow : SmallWindow
{
    private readonly AppHost _host;
    private readonly StackPanel _lines = new();

    /// <summary>Builds the window and runs the checks once.</summary>
    public SetupCheckWindow(AppHost host) : base("Setup check", 640)
    {
        _host = host;
        DockPanel panel = new() { Margin = new Thickness(22, 18, 22, 18) };
        TextBlock head = Text("Setup check", 16, "Ink", 0, true);
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);
        Button close = Push("Close", true, Close);
        close.IsCancel = true;
        // The button row is docked before the scroll viewer is added, because a DockPanel's last
        // child fills what is left.
        StackPanel bottom = Row(Push("Check again", false, Fill), close);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        // Added last, the scroll viewer takes the space between the heading and the buttons.
        panel.Children.Add(new ScrollViewer { Content = _lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 0) });
        Content = panel;
        Fill();
    }

    /// <summary>
    ///   Runs the checks again and shows one row per line: its state, its
    ///   title and detail, and a button per fix.
    /// </summary>
    private void Fill()
    {
        // Clearing first makes a re-check replace the rows instead of appending to them.
        _lines.Children.Clear();
        foreach (SetupItem item in SetupCheck.Lines(_host))
        {
            DockPanel row = new() { Margin = new Thickness(0, 6, 0, 6) };
            // The status picks a colour key: Ok, Critical as "Record", Warn, anything else "Ink2";
            // the fixed width keeps titles aligned.
            TextBlock state = Text(item.StatusLabel, 11, item.Status switch { SetupStatus.Ok => "Ok", SetupStatus.Critical => "Record", SetupStatus.Warn => "Warn", _ => "Ink2" }, 0, true);
            state.Width = 120;
            row.Children.Add(state);
            // Either fix may be null and is then skipped, so a row has zero, one or two buttons.
            foreach (SetupFix? fix in new[] { item.Fix, item.Fix2 })
            {
                if (fix is not null)
                {
                    // A fix with a Uri opens it through the host; otherwise only the
                    // "start-onedrive" action starts OneDrive through Monitor.Fix, and any other
                    // action leaves the button doing nothing.
                    Button button = Push(fix.Label, false, () => { if (fix.Uri is not null) { _host.OpenFile(fix.Uri); } else if (fix.Action == "start-onedrive") { _host.Monitor.Fix("Started OneDrive", "from the setup check", say => Fixer.Start(say), false); } });
                    // Buttons docked right stack from the edge inward, so the first fix sits
                    // rightmost and the text panel added after fills the middle.
                    DockPanel.SetDock(button, Dock.Right);
                    row.Children.Add(button);
                }
            }
            StackPanel text = new();
            text.Children.Add(Text(item.Title, 13, "Ink", 0, true));
            text.Children.Add(Text(item.Detail, 12, "Ink2", 1));
            row.Children.Add(text);
            _lines.Children.Add(row);
        }
    }
}
