using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using BrameMex.AppKit.Wpf.Feedback;

namespace BrameMex.AppKit.Wpf.Licensing;

/// <summary>
/// The look the licensing windows share with the feedback windows, and the small helpers the windows use.
/// </summary>
public static class LicenseTheme
{
    private static ResourceDictionary? _icons;

    /// <summary>Where the licensing icons dictionary is.</summary>
    public static Uri IconsUri
    {
        get
        {
            // touching the pack scheme makes sure it is registered
            _ = PackUriHelper.UriSchemePack;
            // Pack URIs cannot be built before the pack scheme is registered; reading
            // UriSchemePack above registers it.
            return new("pack://application:,,,/BrameMex.AppKit.Wpf;component/Licensing/LicenseIcons.xaml", UriKind.Absolute);
        }
    }

    /// <summary>The icons dictionary; it is read once and shared.</summary>
    public static ResourceDictionary Icons => _icons ??= new ResourceDictionary { Source = IconsUri };

    /// <summary>Prepares a window the way the feedback windows are prepared, plus the licensing icons.</summary>
    internal static void Prepare(Window w)
    {
        FeedbackTheme.Prepare(w);
        // Merged after the feedback theme, so icon keys here win over keys of the same name from
        // it.
        w.Resources.MergedDictionaries.Add(Icons);
    }

    internal static void Prepare(UserControl c)
        => c.Resources.MergedDictionaries.Add(Icons);

    /// <summary>Whether the window is shown and at least part of it is on a screen — false when it is hidden, minimized or off every screen.</summary>
    internal static bool OnAScreen(Window w)
    {
        if (!w.IsVisible || w.WindowState == WindowState.Minimized) return false;
        var screens = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // Uses the bounding rectangle of all monitors; a window in a gap between monitors of
        // different sizes still counts as on a screen. At least 1×1 pixels, so a window not yet
        // measured (size 0) can still intersect.
        return screens.IntersectsWith(new Rect(w.Left, w.Top, Math.Max(1, w.ActualWidth), Math.Max(1, w.ActualHeight)));
    }
}
