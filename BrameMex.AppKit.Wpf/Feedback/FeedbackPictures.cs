using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>
/// Pictures of the program's own windows, and the pictures a person adds.
///
/// A full screenshot on a big screen can be large, so the client fits each picture under
/// the size it has been told the server takes: it scales the picture down and encodes it
/// as JPEG, and sends the original only if it is already small enough.
/// </summary>
public static class FeedbackPictures
{
    /// <summary>
    /// The windows of this program that can be seen, rendered under their own name.
    /// </summary>
    public static IReadOnlyList<FeedbackPicture> OpenWindows()
    {
        var result = new List<FeedbackPicture>();
        // Without a running WPF application there are no windows to picture, so the list is empty
        // rather than an error.
        if (Application.Current is null) { return result; }

        foreach (Window window in Application.Current.Windows)
        {
            // The feedback library's own windows are left out, so a report never pictures the
            // window it is being written in.
            var pictured = window.IsVisible && window is not (FeedbackWindow or MyFeedbackWindow or FeedbackPrivacyWindow);
            if (!pictured) { continue; }

            var picture = Capture(window);
            if (picture is not null)
            {
                // An empty title falls back to "window", and two windows with the same title give
                // two entries with the same name.
                result.Add(new FeedbackPicture(SafeName(window.Title.Length > 0 ? window.Title : "window") + ".png", picture));
            }
        }
        return result;
    }

    /// <summary>
    /// The whole of a window, as a PNG. Nested popups, dropdowns and tooltips are not
    /// part of a window's own visual tree, so they are not drawn.
    /// </summary>
    public static byte[]? Capture(Window window)
    {
        // Only content that is a FrameworkElement has an ActualWidth and ActualHeight to size the
        // bitmap; any other content gives no picture.
        if (window.Content is not FrameworkElement root) { return null; }

        // Rounding up keeps a fractional last pixel, so 800.4 becomes 801 columns rather than
        // losing the edge.
        var width = (int)Math.Ceiling(root.ActualWidth);
        var height = (int)Math.Ceiling(root.ActualHeight);
        // A window that has not been laid out yet reports zero size, and RenderTargetBitmap cannot
        // be made at zero.
        if (width <= 0 || height <= 0) { return null; }

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The window's own background goes under the content.
            dc.DrawRectangle(window.Background ?? Brushes.Black, null, new Rect(0, 0, width, height));
            // Drawing the content through a brush lets it land at the origin whatever its offset
            // inside the window.
            dc.DrawRectangle(WholeOf(root, width, height), null, new Rect(0, 0, width, height));
        }

        // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the measured
        // width and height.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return Encode(new PngBitmapEncoder(), bitmap);
    }

    /// <summary>A brush showing the whole of <paramref name="root"/> mapped to a given size.</summary>
    public static VisualBrush WholeOf(Visual root, int width, int height)
    {
        // Absolute Viewbox units with no stretch keep the content at its own size, clipped to
        // width by height from the top left.
        return new VisualBrush(root)
        {
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, width, height),
        };
    }

    /// <summary>
    /// Fits one picture under a byte budget: scaled down and re-encoded as JPEG when
    /// it is bigger than the budget. <c>null</c> when it cannot be made to fit (a
    /// picture the server would reject).
    /// </summary>
    public static (string Name, byte[] Bytes)? Fit(string name, byte[] picture, long budget)
    {
        // A picture already within the budget is sent as it is, keeping its name and format.
        if (picture.Length <= budget) { return (name, picture); }

        BitmapSource source;
        // Bytes that are not an image the platform can read make the picture unfit rather than
        // throwing.
        try { source = Decode(picture); }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException) { return null; }

        var jpegName = Path.ChangeExtension(name, ".jpg");
        // The first try keeps full size at quality 85; only if that is still too big does scaling
        // begin.
        var smaller = Encode(new JpegBitmapEncoder { QualityLevel = 85 }, source);
        var scale = 0.75;
        // Scales go 0.75, 0.6, 0.45, 0.3; subtracting 0.15 again gives about 0.15, below 0.2, so
        // there are at most four scaled tries.
        while (smaller.Length > budget && scale >= 0.2)
        {
            var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            smaller = Encode(new JpegBitmapEncoder { QualityLevel = 80 }, scaled);
            scale -= 0.15;
        }

        // When even the smallest scale is over budget the result is null, and the caller leaves
        // the picture out.
        return smaller.Length <= budget ? (jpegName, smaller) : null;
    }

    /// <summary>A picture the window can show, small. <c>null</c> when it is not one.</summary>
    public static ImageSource? Thumbnail(byte[] bytes)
    {
        // ArgumentException is caught here as well, so any bytes a person adds give either a
        // thumbnail or null.
        try { return Decode(bytes, decodeWidth: 120); }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or ArgumentException) { return null; }
    }

    private static BitmapSource Decode(byte[] bytes, int decodeWidth = 0)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image does not depend on the
        // MemoryStream after it returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        // Decoding at a set width makes a small image directly; zero means full size.
        if (decodeWidth > 0) { image.DecodePixelWidth = decodeWidth; }
        image.EndInit();
        // Freezing makes the image read-only so it can be used on threads other than the one that
        // made it.
        image.Freeze();
        return image;
    }

    private static byte[] Encode(BitmapEncoder encoder, BitmapSource source)
    {
        // An encoder is given one frame here and saved once, so every call needs a new encoder.
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// A title as a file name a Windows dialog and a Windows drive both take.
    /// </summary>
    private static string SafeName(string title)
    {
        var bad = Path.GetInvalidFileNameChars();
        var cleaned = new string(title.Select(c => bad.Contains(c) ? ' ' : c).ToArray()).Trim();
        // Names are cut to 60 characters and trimmed again, so a cut never leaves a trailing space
        // before ".png".
        return cleaned.Length > 60 ? cleaned[..60].Trim() : cleaned;
    }
}
