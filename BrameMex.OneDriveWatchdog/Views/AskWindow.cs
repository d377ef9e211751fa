using System.Windows;
using System.Windows.Controls;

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
