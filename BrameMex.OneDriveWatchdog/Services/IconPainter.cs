using System.Drawing;
using System.Drawing.Drawing2D;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog.Services;

/// <summary>The colour of each state, and the tray icon painted in it.</summary>
public static class IconPainter
{
    private static readonly Dictionary<HealthState, Icon> Painted = new();

    /// <summary>Green up to date, blue working, amber slowed or needing a look, red stuck or not running.</summary>
    public static Color ColorOf(HealthState s) => s switch
    {
        HealthState.UpToDate => Color.FromArgb(0x3D, 0xD6, 0x8C),
        HealthState.Working => Color.FromArgb(0x4D, 0xA3, 0xFF),
        HealthState.Slowed or HealthState.NeedsAttention => Color.FromArgb(0xF0, 0xA2, 0x3B),
        HealthState.Stuck or HealthState.NotRunning => Color.FromArgb(0xFF, 0x6B, 0x6F),
        _ => Color.FromArgb(0xA3, 0xAF, 0xBF),
    };

    /// <summary>A round icon in the state's colour. One per state is made and kept for the life of the program.</summary>
    public static Icon IconOf(HealthState s)
    {
        if (Painted.TryGetValue(s, out Icon? icon)) return icon;
        using var bitmap = new Bitmap(32, 32);
        using (Graphics g = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(ColorOf(s)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 3, 3, 26, 26);
        }
        return Painted[s] = Icon.FromHandle(bitmap.GetHicon());
    }
}
