using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BrameMex.OneDriveWatchdog.Views;

/// <summary>A small window apart from the main one.</summary>
public abstract class SmallWindow : Window
{
    /// <summary>Title</summary>
    /// <param name="width">the window's width</param>
    protected SmallWindow(string title, double width)
    {
        Title = title;
        Width = width;
        // Only the height follows the content; the width stays the fixed one given by the
        // subclass.
        SizeToContent = System.Windows.SizeToContent.Height;
        // The cap follows the screen's work area, so a tall window still fits.
        // Sixty units are held back so the title bar and the buttons stay on screen; on a work
        // area 1040 high the cap is 980.
        MaxHeight = SystemParameters.WorkArea.Height - 60;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        SetResourceReference(BackgroundProperty, "Bg");
        SetResourceReference(ForegroundProperty, "Ink");
        SetResourceReference(FontFamilyProperty, "UiFont");
        FontSize = 13;
        // The title bar's native handle only exists once the source is initialized, so the dark
        // frame is applied then rather than in the constructor.
        SourceInitialized += (_, _) => BrameMex.AppKit.Wpf.Feedback.FeedbackTheme.ColourTitleBar(this);
        // If the icon cannot be loaded, the window keeps the default one.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/OneDriveWatchdog.ico")); } catch (IOException) { } catch (NotSupportedException) { }
    }

    /// <summary>A line of text in the palette</summary>
    /// <param name="size">the text's size</param>
    /// <param name="ink">resource key of the text's brush</param>
    /// <param name="top">top gap</param>
    /// <param name="bold">weight 600, where the theme has it</param>
    protected static TextBlock Text(string t, double size = 13, string ink = "Ink", double top = 0, bool bold = false)
    {
        TextBlock block = new()
        {
            Text = t,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0, top, 0, 0)
        };
        // A resource reference rather than a fixed brush lets the text follow a change of theme
        // while the window is open.
        block.SetResourceReference(TextBlock.ForegroundProperty, ink);
        return block;
    }

    /// <summary>A button at the palette's scale, accented for the window's one action.</summary>
    protected static Button Push(string text, bool accent, Action click)
    {
        Button b = new()
        {
            Content = text,
            MinWidth = 90,
            Margin = new Thickness(8, 0, 0, 0)
        };
        if (accent)
        {
            // Only the accented button takes the accent style; the rest keep the theme's default
            // button.
            b.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        }

        b.Click += (_, _) => { click(); };
        return b;
    }

    /// <summary>The dialogs' buttons, right-aligned below the text.</summary>
    protected static StackPanel Row(params UIElement[] items)
    {
        StackPanel p = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        foreach (UIElement i in items)
        {
            p.Children.Add(i);
        }

        return p;
    }
}
