using System.Windows;
using System.Windows.Controls;
using BrameMex.AppKit.Setup;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>
/// The install-count question in a window of its own: the heading, the text, and yes or no.
/// The answer covers every BrameMex program on this computer; closing the window without one
/// leaves the question open.
/// </summary>
public sealed class InstallCountWindow : Window
{
    public InstallCountWindow()
    {
        FeedbackTheme.Prepare(this);
        Title = InstallCount.Heading;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");

        var heading = new TextBlock { Text = InstallCount.Heading, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        var text = new TextBlock { Text = InstallCount.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");

        var no = Answer(InstallCount.NoWords, false);
        var yes = Answer(InstallCount.YesWords, true);
        if (TryFindResource("AccentButton") is Style accent)
        {
            yes.Style = accent;
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(no);
        buttons.Children.Add(yes);

        var body = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        body.Children.Add(heading);
        body.Children.Add(text);
        body.Children.Add(buttons);
        Content = body;
    }

    private Button Answer(string words, bool yes)
    {
        var button = new Button { Content = words, MinWidth = 110, Margin = new Thickness(8, 0, 0, 0) };
        // SetAnswer raises InstallCount.Changed: the menu's tick follows and the install checks in
        // again (FeedbackService).
        button.Click += (_, _) =>
        {
            InstallCount.SetAnswer(yes);
            Close();
        };
        return button;
    }
}
