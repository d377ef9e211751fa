/*
 * Draws a FolderNode's children as tiles whose area follows byte size, laid out by Treemap.Layout,
 * with one nested level inside large top-level tiles. Show stores the node, raises Opened and
 * requests a repaint. Each render then rebuilds the list of top-level tile rectangles. Mouse moves
 * read that list for the tooltip, and a left-button release uses it to drill in through Show. Up
 * re-shows the parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog.Infrastructure;

/// <summary>
/// Squarified-treemap rendering of a folder's children: tile area proportional to size, so the biggest
/// cost is the biggest box that catches the eye. One click drills in; "Up" climbs back out.
/// </summary>
public sealed class TreemapView : FrameworkElement
{
    private FolderNode? _node;
    /// <summary>
    /// Holds the top-level tiles from the latest render only, and is cleared at the start of each
    /// OnRender. Nested tiles are not recorded, so a point resolves to the top-level tile that
    /// contains it.
    /// </summary>
    private readonly List<(Rect Rect, FolderNode Child, string Label, long Bytes)> _boxes = new();
    private static readonly System.Windows.Media.Color[] Colors =
    {
        Color.FromRgb(43, 92, 143), Color.FromRgb(46, 122, 92), Color.FromRgb(134, 90, 42), Color.FromRgb(106, 74, 140),
        Color.FromRgb(138, 63, 77), Color.FromRgb(47, 117, 131), Color.FromRgb(110, 106, 46), Color.FromRgb(77, 91, 115),
    };

    public TreemapView()
    {
        ToolTip = new ToolTip();
        SetToolTipDelay();
        ClipToBounds = true;
        Cursor = System.Windows.Input.Cursors.Hand;
    }

    public event Action<FolderNode>? Opened;
    public FolderNode? Node => _node;

    private void SetToolTipDelay() => ToolTipService.SetInitialShowDelay(this, 200);

    public void Show(FolderNode n)
    {
        _node = n;
        Opened?.Invoke(n);
        InvalidateVisual();
    }

    /// <summary>
    /// Does nothing at the root or before the first Show.
    /// </summary>
    public void Up() { if (_node?.Parent is { } p) Show(p); }

    /// <summary>
    /// On an unbounded axis the control asks for 100 units instead of infinity.
    /// </summary>
    protected override Size MeasureOverride(Size s) =>
        new(double.IsInfinity(s.Width) ? 100 : s.Width, double.IsInfinity(s.Height) ? 100 : s.Height);

    protected override void OnRender(DrawingContext dc)
    {
        _boxes.Clear();
        var area = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(15, 19, 24)), null, area);
        // An area under 20 units on either side shows only the background and leaves no clickable
        // tiles.
        if (_node is null || area.Width < 20 || area.Height < 20) return;
        Draw(dc, _node, area, 0, 0);
    }

    private void Draw(DrawingContext dc, FolderNode n, Rect area, int depth, int colour)
    {
        var items = n.Children.Where(c => c.Bytes > 0).Select(c => (Node: (FolderNode?)c, Name: c.Name, Bytes: c.Bytes)).ToList();
        // Bytes of files directly in this folder get a tile of their own with a null node.
        if (n.OwnBytes > 0) items.Add((null, Words.Count(n.OwnFiles, "file", "files") + " here", n.OwnBytes));
        items.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
        // The sort runs before the cap, so only the 250 largest items are laid out, and boxes
        // stays indexed in step with items.
        if (items.Count > 250) items = items.Take(250).ToList();
        var boxes = Treemap.Layout(items.Select(i => (double)i.Bytes).ToList(), new Treemap.Box(area.X, area.Y, area.Width, area.Height));
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int i = 0; i < items.Count; i++)
        {
            var b = boxes[i];
            // Tiles under 2 units on a side are skipped entirely. The rest are inset by 1 unit on
            // each side to leave a gap.
            if (b.W < 2 || b.H < 2) continue;
            var rect = new Rect(b.X + 1, b.Y + 1, Math.Max(0, b.W - 2), Math.Max(0, b.H - 2));
            // Top-level tiles cycle through the palette by rank, so rank 9 takes Colors[1]. Nested
            // tiles reuse their parent's colour, lightened by 1.25 and clamped at 255, and
            // files-here tiles are darkened by a further 0.70.
            int cIdx = depth == 0 ? i % Colors.Length : colour;
            var col = Colors[cIdx];
            double shade = depth == 0 ? 1.0 : 1.25;
            if (items[i].Node is null) shade *= 0.70;
            var brush = new SolidColorBrush(Color.FromRgb(
                (byte)Math.Min(255, col.R * shade), (byte)Math.Min(255, col.G * shade), (byte)Math.Min(255, col.B * shade)));
            dc.DrawRectangle(brush, null, rect);
            if (depth == 0) _boxes.Add((rect, items[i].Node!, items[i].Name, items[i].Bytes));
            if (rect.Width > 54 && rect.Height > 18)
            {
                var ft = new FormattedText(items[i].Name, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), depth == 0 ? 12.5 : 11.0, Brushes.White, dpi)
                { MaxTextWidth = Math.Max(1, rect.Width - 10), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
                dc.DrawText(ft, new Point(rect.X + 5, rect.Y + 2));
                if (rect.Height > 36)
                {
                    // A larger top-level folder tile that has subfolders skips the size line,
                    // leaving the space below its name for the nested map.
                    if (items[i].Node is null || items[i].Node!.Children.Count == 0 || depth > 0 || rect.Height < 70)
                    {
                    var sub = new FormattedText(Words.Bytes(items[i].Bytes), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 10.5, new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), dpi);
                    dc.DrawText(sub, new Point(rect.X + 5, rect.Y + 19));
                    }
                }
            }
            // Nesting stops at one level because the nested call passes depth 1. The inner area
            // starts 20 units down, below the name, and is inset 3 units at the sides and bottom.
            if (depth == 0 && items[i].Node is { } child && rect.Width > 80 && rect.Height > 70)
                Draw(dc, child, new Rect(rect.X + 3, rect.Y + 20, rect.Width - 6, rect.Height - 23), 1, cIdx);
        }
    }

    /// <summary>
    /// Every point inside the element counts as a hit, so mouse events arrive over gaps and
    /// background too.
    /// </summary>
    protected override HitTestResult HitTestCore(PointHitTestParameters p) => new PointHitTestResult(this, p.HitPoint);

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var at = e.GetPosition(this);
        var hit = _boxes.FirstOrDefault(b => b.Rect.Contains(at));
        // With no tile under the pointer, FirstOrDefault returns a default tuple whose Label is
        // null, which clears the tooltip.
        if (ToolTip is ToolTip tt) tt.Content = hit.Label is null ? null : hit.Label + ": " + Words.Bytes(hit.Bytes);
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        var at = e.GetPosition(this);
        var hit = _boxes.FirstOrDefault(b => b.Rect.Contains(at));
        // The files-here tile has no child, and a folder with neither subfolders nor bytes of its
        // own is not opened.
        if (hit.Child is { } c && (c.Children.Count > 0 || c.OwnBytes > 0)) Show(c);
    }
}
