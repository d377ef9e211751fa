/*
 * Saves a window's content element as a PNG at the size it appears on screen. The content's
 * laid-out size plus its margins is multiplied by any ScaleTransform layout scale. The content is
 * then drawn over the window background through a VisualBrush, encoded to the given path, and the
 * pixel size is returned.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrameMex.OneDriveWatchdog.Infrastructure;

/// <summary>Renders WPF chrome as-is into a PNG.</summary>
public static class Snapshot
{
    public static Size Save(Window w, string file)
    {
        var root = (FrameworkElement)w.Content;
        double scale = root.LayoutTransform is ScaleTransform st ? st.ScaleX : 1.0;
        double cw = root.ActualWidth + root.Margin.Left + root.Margin.Right, ch = root.ActualHeight + root.Margin.Top + root.Margin.Bottom;
        // ScaleX is applied to both axes. For content of 400 by 300, margins of 10 and ScaleX 1.5,
        // the image is 630 by 480 pixels.
        int W = (int)Math.Ceiling(cw * scale), H = (int)Math.Ceiling(ch * scale);
        var visual = new DrawingVisual();
        using (var dv = visual.RenderOpen())
        {
            dv.DrawRectangle(w.Background ?? Brushes.Black, null, new Rect(0, 0, W, H));
            dv.DrawRectangle(new VisualBrush(root) { Stretch = Stretch.Uniform, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, cw, ch) }, null, new Rect(0, 0, W, H));
        }
        var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        using var fs = File.Create(file);
        enc.Save(fs);
        return new Size(W, H);
    }
}
