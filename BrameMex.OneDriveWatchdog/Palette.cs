/*
 * Builds the frozen WPF brushes the views share. These are five fixed colours parsed from hex, one
 * brush for each feed level, and one brush for each health state using the colour from
 * IconPainter.ColorOf.
 */
using System.Windows.Media;
using BrameMex.OneDriveWatchdog.Engine;
using BrameMex.OneDriveWatchdog.Services;

namespace BrameMex.OneDriveWatchdog;

/// <summary>The off-white inks, success green, warning amber and error red.</summary>
public static class Palette
{
    private static Brush Make(string hex)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
        // Freezing makes the brush read-only, so one static instance can be shared by every
        // binding and used from any thread.
        brush.Freeze();
        return brush;
    }

    public static readonly Brush Ink = Make("#E7ECF3");
    public static readonly Brush Ink2 = Make("#A3AFBF");
    public static readonly Brush Ok = Make("#3DD68C");
    public static readonly Brush Warn = Make("#F0A23B");
    public static readonly Brush Bad = Make("#FF6B6F");

    /// <summary>The same colour wherever the state is shown.</summary>
    public static Brush For(HealthState s)
    {
        System.Drawing.Color c = IconPainter.ColorOf(s);
        // A new brush is built on each call, and only red, green and blue are copied, so the
        // result is always opaque.
        var brush = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    public static Brush For(FeedLevel l) => l switch
    {
        FeedLevel.Good => Ok,
        FeedLevel.Warn => Warn,
        FeedLevel.Bad => Bad,
        _ => Ink,
    };
}
