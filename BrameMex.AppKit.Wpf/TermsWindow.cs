using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BrameMex.AppKit.Terms;

namespace BrameMex.AppKit.Wpf;

/// <summary>
/// The terms, block by block. When they wait for an answer the window offers Accept and
/// Decline; opened for reading, it shows when they were accepted and offers only Close.
/// </summary>
public sealed class TermsWindow : Window
{
    private readonly TermsDoc _doc;
    private readonly TermsGateOptions _options;

    public TermsWindow(TermsDoc doc, TermsGateOptions options, TermsMode mode, string? acceptedLine)
    {
        _doc = doc;
        _options = options;
        var app = options.AppName;
        Title = doc.Say("title", app);
        Width = 620;
        Height = 640;
        MinHeight = 320;
        // Asking before the program's own window exists, the window stands alone: centred on the
        // screen and in the taskbar. For reading it sits over the program's window.
        var asking = mode != TermsMode.None;
        ShowInTaskbar = asking;
        WindowStartupLocation = asking ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");

        var top = new StackPanel { Margin = new Thickness(22, 18, 22, 0) };
        var why = mode switch
        {
            TermsMode.New => doc.Say("new", app),
            TermsMode.Changed => doc.Say("changed", app),
            _ => acceptedLine,
        };
        if (why != null)
        {
            var line = Text(why, "Ink", 13.5);
            line.FontWeight = FontWeights.SemiBold;
            top.Children.Add(line);
        }

        // Changed terms say what changed before the whole text.
        if (mode == TermsMode.Changed)
        {
            foreach (var change in doc.Changes)
            {
                top.Children.Add(Text("•  " + change, "Ink2"));
            }
        }

        var blocks = new StackPanel();
        foreach (var block in doc.Blocks())
        {
            blocks.Children.Add(Block(block));
        }

        var version = Text(doc.VersionLine, "Ink2", 12);
        version.Margin = new Thickness(0, 8, 0, 0);
        blocks.Children.Add(version);
        var privacy = new Hyperlink(new Run(doc.Say("privacy", app)));
        privacy.Click += (_, _) => Open(options.PrivacyUrl);
        blocks.Children.Add(new TextBlock(privacy) { Margin = new Thickness(0, 8, 0, 0) });

        var scroll = new ScrollViewer
        {
            Content = blocks,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(22, 12, 22, 0)
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(22, 14, 22, 18) };
        if (asking)
        {
            // Declining, like closing the window any other way, leaves AcceptedNow false.
            var decline = new Button { Content = doc.Say("decline", app), MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
            decline.Click += (_, _) => Close();
            var accept = new Button { Content = doc.Say("accept", app), MinWidth = 110 };
            if (TryFindResource("AccentButton") is Style accent)
            {
                accept.Style = accent;
            }

            accept.Click += (_, _) => Accept();
            buttons.Children.Add(decline);
            buttons.Children.Add(accept);
        }
        else
        {
            var close = new Button { Content = "Close", MinWidth = 110 };
            close.Click += (_, _) => Close();
            buttons.Children.Add(close);
        }

        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(top);
        dock.Children.Add(buttons);
        dock.Children.Add(scroll);
        Content = dock;
    }

    /// <summary>True once Accept was pressed in this window and the host was told.</summary>
    public bool AcceptedNow { get; private set; }

    /// <summary>The host stores the version and the time; the gate then lets the program go on.</summary>
    private void Accept()
    {
        _options.Accepted(_doc.Version, TermsLogic.Stamp());
        AcceptedNow = true;
        Close();
    }

    private static FrameworkElement Block(TermsBlock block)
    {
        var text = block.Kind switch
        {
            TermsBlockKind.Title => Text(block.Text, "Ink", 17),
            TermsBlockKind.Heading => Text(block.Text, "Ink", 14),
            TermsBlockKind.Bullets => Text(string.Join("\n", block.Lines.Select(line => "•  " + line)), "Ink"),
            _ => Text(block.Text, "Ink"),
        };
        text.FontWeight = block.Kind is TermsBlockKind.Title or TermsBlockKind.Heading ? FontWeights.SemiBold : FontWeights.Normal;
        text.Margin = new Thickness(0, block.Kind == TermsBlockKind.Heading ? 8 : 0, 0, 8);
        return text;
    }

    private static void Open(string url)
    {
        // UseShellExecute is needed on .NET to open a URL in the default browser. A page that will
        // not open leaves the window as it is.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private static TextBlock Text(string text, string ink, double size = 13)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size };
        block.SetResourceReference(TextBlock.ForegroundProperty, ink);
        return block;
    }
}
