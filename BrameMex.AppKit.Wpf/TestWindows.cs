using System.Windows;

namespace BrameMex.AppKit.Wpf;

/// <summary>
/// A test copy is one started with BRAMEMEX_TEST_OFFSCREEN=1. Its windows open far off every
/// screen, take no focus and stay out of the taskbar, so a test run never puts a window on
/// anyone's desk.
/// </summary>
public static class TestWindows
{
    public static bool TestCopy => Environment.GetEnvironmentVariable("BRAMEMEX_TEST_OFFSCREEN") == "1";

    public static void Prepare(Window w)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.ShowActivated = false;
        w.ShowInTaskbar = false;
        // -32000 places the window far outside any usual desktop area.
        w.Left = -32000;
        w.Top = -32000;
    }
}
