/*
 * Shows or collapses the strip by the service's ShowsBar, recomputed on every Changed event. The
 * subscription follows both the Service setter and Loaded and Unloaded, so an unloaded bar stops
 * receiving events and is refreshed when it loads again. The buttons forward to the service and do
 * nothing while no service is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BrameMex.AppKit.Licensing;

namespace BrameMex.AppKit.Wpf.Licensing;

/// <summary>
/// The "not registered" strip of the About tab: shown while the service says the bar shows.
/// </summary>
public partial class ReminderBar : UserControl
{
    private LicenseService _service;

    public ReminderBar()
    {
        LicenseTheme.Prepare(this);
        InitializeComponent();
        // Keeps _service so a later Loaded can attach again.
        Unloaded += (_, _) => { if (_service != null) _service.Changed -= OnChanged; };
        // Removing before adding keeps a single handler when the setter already subscribed; Update
        // catches changes missed while unloaded.
        Loaded += (_, _) => { if (_service != null) { _service.Changed -= OnChanged; _service.Changed += OnChanged; Update(); } };
    }

    /// <summary>The service the bar shows.</summary>
    public LicenseService Service
    {
        get => _service;
        set
        {
            // Setting the same service again removes then adds the handler, so it is never
            // attached twice.
            if (_service != null) _service.Changed -= OnChanged;
            _service = value;
            if (_service != null) _service.Changed += OnChanged;
            Update();
        }
    }

    private void OnChanged(object sender, EventArgs e) => Update();

    /// <summary>
    /// A null service or ShowsBar false collapses the bar.
    /// </summary>
    private void Update() => Visibility = _service?.ShowsBar == true ? Visibility.Visible : Visibility.Collapsed;

    private void Register_Click(object sender, RoutedEventArgs e) => _service?.OpenRegister(false);

    private void Restore_Click(object sender, RoutedEventArgs e) => _service?.OpenRegister(true);

    private void Close_Click(object sender, RoutedEventArgs e) => _service?.CloseBar();
}
