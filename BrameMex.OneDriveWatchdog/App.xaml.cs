using System.Windows;
using BrameMex.OneDriveWatchdog.Engine;

namespace BrameMex.OneDriveWatchdog;

/// <summary>
/// Watches the OneDrive account(s) on this PC.
/// One copy runs; a second copy started by hand shows the main window of the
/// running one. It keeps watching in the tray even when the window is closed.
/// </summary>
public partial class App
{
    public static AppHost Host { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => AppLog.Error("fatal", ev.ExceptionObject as Exception);
        // SetObserved stops an unobserved task fault from ending the process after it is logged.
        TaskScheduler.UnobservedTaskException += (_, ev) => { AppLog.Error("background task", ev.Exception); ev.SetObserved(); };

        Host = new AppHost(e.Args);
        if (!Host.Start())
            Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Host?.Dispose();
        AppLog.Write("exit");
        base.OnExit(e);
    }

    /// <summary>
    /// Something slipped past every catch. Record it and carry on.
    /// </summary>
    private static void OnUiException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("window", e.Exception);
        // Marking it handled keeps the app running after the error is logged.
        e.Handled = true;
    }
}
