using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog.Infrastructure;

/// <summary>
/// The upload and download speed history (bytes per second, one value a second) as two lines, newest
/// at the right, scaled to the highest value shown.
/// </summary>
public sealed class SpeedGraph : FrameworkElement
{
    private const int Slots = 60;
    private static readonly Brush Back = Frozen(new SolidColorBrush(Color.FromRgb(15, 19, 24)));
    private static readonly Brush UpInk = Frozen(new SolidColorBrush(Color.FromRgb(77, 163, 255)));
    private static readonly Pen UpPen = Frozen(new Pen(UpInk, 1.5));
    private static readonly Pen DownPen = Frozen(new Pen(Palette.Ok, 1.5));
    private double[] _up = [], _down = [];

    public void Show(double[] up, double[] down)
    {
        _up = up;
        _down = down;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Back, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // At least 1 MB/s high, so a quiet stretch is not blown up to fill the graph.
        double top = Math.Max(1 << 20, _up.Concat(_down).DefaultIfEmpty(0).Max());
        Line(dc, _up, UpPen, top);
        Line(dc, _down, DownPen, top);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        dc.DrawText(Label(Words.Speed(top), Palette.Ink2, dpi), new Point(6, 4));
        dc.DrawText(Label("↑ up", UpInk, dpi), new Point(6, ActualHeight - 18));
        dc.DrawText(Label("↓ down", Palette.Ok, dpi), new Point(50, ActualHeight - 18));
    }

    private void Line(DrawingContext dc, double[] values, Pen pen, double top)
    {
        if (values.Length < 2 || ActualWidth < 2 || ActualHeight < 2) return;
        double step = ActualWidth / (Math.Max(values.Length, Slots) - 1);
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open())
            for (int i = 0; i < values.Length; i++)
            {
                // The newest value sits at the right edge; the top tenth stays free for the scale.
                var p = new Point(ActualWidth - (values.Length - 1 - i) * step, ActualHeight - ActualHeight * 0.9 * values[i] / top);
                if (i == 0) c.BeginFigure(p, false, false);
                else c.LineTo(p, true, true);
            }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    private static FormattedText Label(string text, Brush ink, double dpi) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, ink, dpi);

    private static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }
}
