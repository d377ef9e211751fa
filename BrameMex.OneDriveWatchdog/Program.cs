using Velopack;
using BrameMex.OneDriveWatchdog.Services;

namespace BrameMex.OneDriveWatchdog;

/// <summary>Entry point: lets the installer's hooks run, then starts the application.</summary>
public static class Program
{
    /// <summary>Runs the installer hooks, then the application.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Before an uninstall, the startup entry that points at this copy goes too.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => StartWithWindows.RemoveIfPointsTo(Environment.ProcessPath))
            .SetArgs(args)
            .Run();
        // Velopack's Run may end or restart the process while handling an install hook, so the
        // window is only created once it returns.
        App app = new();
        app.InitializeComponent();
        app.Run();
    }
}
