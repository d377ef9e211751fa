using System.Windows;
using BrameMex.AppKit.Terms;

namespace BrameMex.AppKit.Wpf;

/// <summary>
/// Opens the terms before the program's own window and says whether to carry on,
/// or shows them for reading over the program's own window.
/// </summary>
public static class TermsGate
{
    /// <returns>True to carry on, false to close.</returns>
    public static bool Run(TermsGateOptions options, Action<Window>? prepare = null)
    {
        var doc = TermsDoc.Load();
        var mode = TermsLogic.Mode(options.AcceptedVersion, doc.Version);
        // When the mode is None, there is nothing to show, and the program goes on without opening
        // a window.
        if (mode == TermsMode.None)
        {
            return true;
        }

        // The window can be the only UI on screen, and closing that window must not end
        // the process before the program's own window exists.
        var application = Application.Current;
        // The current mode is saved so it can be put back. OnLastWindowClose is used as the
        // fallback when there is no application.
        var shutdown = application?.ShutdownMode ?? ShutdownMode.OnLastWindowClose;
        if (application != null)
        {
            // With an explicit shutdown mode, closing the terms window, which may be the only
            // window, does not end the process.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        // The finally block restores the shutdown mode even if building or showing the window
        // throws.
        try
        {
            var window = new TermsWindow(doc, options, mode, null);
            if (TestWindows.TestCopy)
            {
                TestWindows.Prepare(window);
            }

            prepare?.Invoke(window);
            window.ShowDialog();
            // Only an acceptance in this window counts. Closing it any other way returns false.
            return window.AcceptedNow;
        }
        finally
        {
            if (application != null)
            {
                application.ShutdownMode = shutdown;
            }
        }
    }

    /// <summary>
    /// Opens the full terms for reading, from the program's own window.
    /// </summary>
    public static void ShowFull(Window? owner, string appName, int acceptedVersion, string? acceptedAt, Action<Window>? prepare = null)
    {
        var doc = TermsDoc.Load();
        var options = new TermsGateOptions { AppName = appName, AcceptedVersion = acceptedVersion, Accepted = (_, _) => { } };
        // An accepted line is shown only when some version has been accepted, meaning the version
        // is above zero.
        var window = new TermsWindow(doc, options, TermsMode.None, acceptedVersion > 0
            ? doc.AcceptedLine(acceptedVersion, TermsLogic.DateText(acceptedAt))
            : null);
        // The owner is set only when it is visible. A hidden owner is left unset, so the window is
        // shown without an owner.
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
        }

        if (TestWindows.TestCopy)
        {
            TestWindows.Prepare(window);
        }

        prepare?.Invoke(window);
        window.ShowDialog();
    }
}
