/*
 * Builds a release-notes dialog: a heading with the running version on top, a scrolling list of
 * releases with their bulleted items, and one Close button at the bottom. Colours are bound to
 * theme resource keys rather than fixed values, so they follow whatever those keys hold.
 */
using System.Windows;
using System.Windows.Controls;
using BrameMex.AppKit.Updates;

namespace BrameMex.AppKit.Wpf;

/// <summary>
/// What each release brought, in the order given (newest first), under the version the
/// person runs now.
/// </summary>
public sealed class WhatsNewWindow : Window
{
    public WhatsNewWindow(string version, IReadOnlyList<WhatsNewEntry> entries)
    {
        Title = "What's new";
        Width = 520;
        // With height sized to content and capped at 640, short notes give a short window; longer
        // notes stop at 640 and the list scrolls.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");

        var heading = Text("What's new", "Ink", 16);
        heading.FontWeight = FontWeights.SemiBold;
        // Shows the version passed in, which need not be one of the entries.
        var yours = Text("You have version " + version + ".", "Ink2");
        yours.Margin = new Thickness(0, 4, 0, 12);
        var top = new StackPanel { Margin = new Thickness(22, 18, 22, 0) };
        top.Children.Add(heading);
        top.Children.Add(yours);

        var list = new StackPanel();
        foreach (var entry in entries)
        {
            // The date is left out when the notes file has none for the release.
            var release = Text("Version " + entry.Version + (entry.Date.Length > 0 ? ", " + entry.Date : ""), "Ink", 13.5);
            release.FontWeight = FontWeights.SemiBold;
            list.Children.Add(release);
            foreach (var item in entry.Items)
            {
                var line = Text("•  " + item, "Ink");
                line.Margin = new Thickness(0, 4, 0, 0);
                list.Children.Add(line);
            }

            // An empty 12-pixel border spaces each release from the next; the last release gets
            // one too.
            list.Children.Add(new Border { Height = 12 });
        }

        var close = new Button { Content = "Close", MinWidth = 120 };
        // When no AccentButton style can be found, the lookup yields null and Close keeps the
        // default button look.
        if (TryFindResource("AccentButton") is Style accent)
        {
            close.Style = accent;
        }

        close.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(22, 14, 22, 18) };
        buttons.Children.Add(close);

        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(top);
        dock.Children.Add(buttons);
        // The scroll viewer is added last so the DockPanel gives it all the space left between the
        // docked top and buttons.
        dock.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(22, 0, 22, 0) });
        Content = dock;
    }

    /// <summary>
    /// Returns a wrapping text block whose colour follows the named resource.
    /// </summary>
    private static TextBlock Text(string text, string ink, double size = 13)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size };
        block.SetResourceReference(TextBlock.ForegroundProperty, ink);
        return block;
    }
}
