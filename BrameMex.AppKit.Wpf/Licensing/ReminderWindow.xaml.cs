using System.Windows;
using BrameMex.AppKit.Licensing;

namespace BrameMex.AppKit.Wpf.Licensing;

/// <summary>
/// The reminder window: says the program is not registered, what registering gives, and that
/// every feature keeps working either way. Register and Restore go to the one wizard; Not now
/// just closes the window.
/// </summary>
public partial class ReminderWindow : Window
{
    private readonly LicenseService _svc;

    public ReminderWindow(LicenseService service)
    {
        _svc = service;
        LicenseTheme.Prepare(this);
        InitializeComponent();

        var name = _svc.Options.Program.Name;
        Title = $"Register {name}";
        Heading.Text = $"{name} is not registered yet";
        Intro.Text = "Every feature keeps working either way.";

        var info = _svc.Manager.Reminder.Info();
        // Day 1 or less reads as the first start. Otherwise the first start date and the day count
        // are shown.
        UsedText.Text = info.Day <= 1
            ? $"You started {name} for the first time today."
            : $"You have used {name} since {info.FirstStart:yyyy-MM-dd} ({info.Day} days). If it is useful to you, please register it.";
        GivesText.Text = "Registering is free: your name and e-mail address, then a 6-digit code BrameMex e-mails to you. " +
                         "It removes this reminder and opens the whole Feedback menu in every BrameMex program on this PC.";
    }

    /// <summary>
    /// The wizard is opened before this window closes, so the user goes straight from the reminder
    /// to the wizard.
    /// </summary>
    private void Register_Click(object sender, RoutedEventArgs e) { _svc.OpenRegister(false); Close(); }

    private void Restore_Click(object sender, RoutedEventArgs e) { _svc.OpenRegister(true); Close(); }

    private void NotNow_Click(object sender, RoutedEventArgs e) => Close();
}
