using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>
/// The look of the draw-your-feedback window, so it reads as the design in
/// <c>design/BrameMex_WPF_Prototype.html</c>: the darkened app, one accent blue, a title bar that goes
/// dark with it.
///
/// <para>Theme-friendly, like <see cref="BrameMex.AppKit.Wpf.Updates.UpdateTheme"/>: a window calls
/// <see cref="Prepare"/> on itself and the fixed keys below resolve to the APPLICATION'S OWN resources
/// when it has them - when the application is dark, the sketch pad is dark, with no code in the
/// application's part. The fallbacks are only a stranger's light baseline.</para>
///
/// <para>The window paints its own title bar (<c>AllowsTransparency</c>, the design's traffic-light
/// dots) while keeping the native ONE, so Win+arrow snapping still works; <see cref="ColourTitleBar"/>
/// darkens Windows' own border and text to match. It is not the borderless style the design drawing
/// suggests - to native windows an app always looks bordered, which is how the tweaks window is drawn
/// too.</para>
/// </summary>
public static class FeedbackTheme
{
    /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE.</summary>
    private const int UseImmersiveDarkMode = 20;

    /// <summary>DWMWA_CAPTION_COLOR.</summary>
    private const int CaptionColor = 35;

    /// <summary>DWMWA_TEXT_COLOR.</summary>
    private const int TextColor = 36;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private static ResourceDictionary? _icons;

    /// <summary>The lucide icons - stroked path data as <c>DrawingImage</c> resources
    /// (<c>lucide.<i>name</i>.img</c>), rendering at any size since they are vectors.</summary>
    public static System.Uri IconsUri
        => new($"{System.IO.Packaging.PackUriHelper.UriSchemePack}://application:,,,/BrameMex.AppKit.Wpf;component/Feedback/FeedbackIcons.xaml");

    /// <summary>
    /// One shared dictionary is loaded lazily and merged into every prepared window, so the XAML is
    /// parsed once per process.
    /// </summary>
    public static ResourceDictionary Icons => _icons ??= new ResourceDictionary { Source = IconsUri };

    /// <summary>
    /// A feedback window's part: merge the icons into its own resources (so they win over the
    /// application's, which have none), fill in the fallbacks, and paint the title bar once the
    /// window has its handle. Called by <see cref="FeedbackWindow"/> itself.
    /// </summary>
    internal static void Prepare(Window w)
    {
        // The icons are merged first and into the window's own resources, so the window's lookups
        // find them before the application's.
        w.Resources.MergedDictionaries.Add(Icons);

        var app = Application.Current;
        // Each key is looked up on the application, not the window, so an application resource
        // always wins and a fallback fills in only where the application has no such key.
        foreach (var (key, value) in Fallbacks())
            if (app?.TryFindResource(key) is null)
                w.Resources[key] = value;

        // The handle only exists from SourceInitialized on; colouring earlier would see a zero
        // handle and return without painting.
        w.SourceInitialized += (_, _) => ColourTitleBar(w);
    }

    /// <summary>
    /// Throws on a string the converter cannot parse; every call here passes a fixed #RRGGBB
    /// literal.
    /// </summary>
    private static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// The keys yielded here should stay in step with Keys below, which lists the same names for
    /// the theme inspector to skip.
    /// </summary>
    private static IEnumerable<(string key, object value)> Fallbacks()
    {
        // The colours of the design's darkened app, and the application's own key names so an
        // application that defines them is used as-is.
        yield return ("Bg", B("#0F1318"));
        yield return ("Surface", B("#171C23"));
        yield return ("Surface2", B("#1F2630"));
        yield return ("Surface3", B("#28313D"));
        yield return ("Line", B("#2E3845"));
        yield return ("Ink", B("#E7ECF3"));
        yield return ("Ink2", B("#A3AFBF"));
        yield return ("Ink3", B("#6F7B8C"));
        yield return ("Accent", B("#4DA3FF"));
        yield return ("AccentDark", B("#2B7FD8"));
        yield return ("Ok", B("#3DD68C"));
        yield return ("Warn", B("#F0A23B"));
        yield return ("RecordDark", B("#B9363A"));

        yield return ("UiFont", new FontFamily("Segoe UI Variable Text, Segoe UI"));
        yield return ("MonoFont", new FontFamily("Cascadia Mono, Consolas"));

        // The design's cards, captions and buttons.
        var card = new Style(typeof(Border));
        // The card's colours repeat the Surface and Line fallbacks as fixed brushes, not resource
        // references, so an application that overrides Surface or Line still gets these colours in
        // a fallback Card.
        card.Setters.Add(new Setter(Border.BackgroundProperty, B("#171C23")));
        card.Setters.Add(new Setter(Border.BorderBrushProperty, B("#2E3845")));
        card.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        card.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(10)));
        card.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(12)));
        card.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10)));
        yield return ("Card", card);

        var cardTitle = new Style(typeof(TextBlock));
        cardTitle.Setters.Add(new Setter(TextBlock.ForegroundProperty, B("#A3AFBF")));
        cardTitle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
        cardTitle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        cardTitle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 8)));
        yield return ("CardTitle", cardTitle);

        var caption = new Style(typeof(TextBlock));
        caption.Setters.Add(new Setter(TextBlock.ForegroundProperty, B("#6F7B8C")));
        caption.Setters.Add(new Setter(TextBlock.FontSizeProperty, 11.0));
        caption.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        caption.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4)));
        yield return ("Caption", caption);

        var button = new Style(typeof(Button));
        button.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)));
        yield return ("BaseButton", button);

        var accentButton = new Style(typeof(Button));
        accentButton.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)));
        accentButton.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        yield return ("AccentButton", accentButton);

        var text = new Style(typeof(TextBlock));
        text.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        yield return ("ButtonText", text);
    }

    /// <summary>
    /// Colour Windows' own title bar in the look's colours: the design's title bars are the app's own
    /// surface. Called once the window has its handle; a host without DWM just skips the styling and
    /// keeps its native title bar.
    /// </summary>
    public static void ColourTitleBar(Window w)
    {
        // The broad catch also covers a missing dwmapi.dll, which surfaces as an exception at the
        // first call, not at load.
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            // Both brushes must be solid to give the title bar colours; a gradient or image brush
            // under either key leaves the title bar native, as does a window without a handle yet.
            if (hwnd == nint.Zero || w.TryFindResource("Bg") is not SolidColorBrush bg
                || w.TryFindResource("Ink") is not SolidColorBrush ink)
                return;
            // Rec. 709 luma on 0-255 channels: the fallback Bg #0F1318 gives 0.2126*15 + 0.7152*19
            // + 0.0722*24 ≈ 18.5, well under 128, so dark mode is asked for.
            var luminance = 0.2126 * bg.Color.R + 0.7152 * bg.Color.G + 0.0722 * bg.Color.B;
            // DwmSetWindowAttribute takes this flag as a 4-byte BOOL, so it is an int 1 or 0 and
            // not a C# bool.
            var dark = luminance < 128 ? 1 : 0;
            DwmSetWindowAttribute(hwnd, UseImmersiveDarkMode, ref dark, sizeof(int));

            // COLORREF is 0x00BBGGRR.
            var caption = bg.Color.R | (bg.Color.G << 8) | (bg.Color.B << 16);
            // The two colour attributes are set even if the dark-mode call failed; the return
            // codes are ignored, so each attribute takes effect or not on its own.
            DwmSetWindowAttribute(hwnd, CaptionColor, ref caption, sizeof(int));
            var text = ink.Color.R | (ink.Color.G << 8) | (ink.Color.B << 16);
            DwmSetWindowAttribute(hwnd, TextColor, ref text, sizeof(int));
        }
        catch (System.Exception)
        {
            // Older Windows (or no DWM): leave the native title bar alone.
        }
    }

    /// <summary>The keys of the resources a window drawn with this look resolves
    /// (<see cref="BrameMex.AppKit.Wpf.AI.ThemeInspector"/> skips them - they are part of the look, not
    /// the host's own theme to override).</summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "Bg", "Surface", "Surface2", "Surface3", "Line", "Ink", "Ink2", "Ink3",
        "Accent", "AccentDark", "Ok", "Warn", "RecordDark",
        "UiFont", "MonoFont", "Card", "CardTitle", "Caption", "AccentButton", "BaseButton", "ButtonText",
    ];
}
