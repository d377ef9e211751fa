using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Licensing;
using System;
using System.Windows;

namespace BrameMex.AppKit.Wpf.Licensing;

/// <summary>Shown when a feedback kind that needs a registered copy is opened
/// without one: what it is, what registering opens, and the register and
/// report buttons.</summary>
public partial class LockedFeatureWindow : Window
{
	private readonly LicenseService _svc;
	private readonly EventHandler _changed;
	private string _what = "feature";

	/// <summary>
	/// The window closes itself when the license changes to one that allows FeedbackFull. It
	/// unsubscribes on Closed, so the service does not keep a reference to a closed window.
	/// </summary>
	public LockedFeatureWindow(LicenseService service, string what)
	{
		_svc = service;
		LicenseTheme.Prepare(this);
		InitializeComponent();
		What = what;
		// Without a feedback service there is nowhere to send a report, so the button is hidden.
		ReportButton.Visibility = _svc.Feedback == null ? Visibility.Collapsed : Visibility.Visible;

		_changed = (_, _) =>
		{
			// Registered while the window was open: close it.
			if (_svc.State.Allows(LicenseFeature.FeedbackFull)) Close();
		};
		_svc.Changed += _changed;
		Closed += (_, _) => _svc.Changed -= _changed;
	}

	/// <summary>The feedback kind asked for, or "mine" for the list of own reports.</summary>
	public string What
	{
		get => _what;
		// Setting this rewrites every text in the window. The value "mine" means the list of own
		// reports. Any other value is parsed as a feedback kind, and a value that cannot be parsed
		// is shown as "feature".
		set
		{
			_what = value;
			string name = value == "mine" ? "My feedback" :
				FeedbackKinds.Label(FeedbackKinds.Parse(value) ?? "feature");
			Title = name;
			Heading.Text = name + " is for registered copies";
			Intro.Text = "Report a problem stays open to everyone.";
			WhyText.Text = value == "mine"
				? "My feedback lists your reports with BrameMex's replies once this copy is registered."
				: name + " opens once this copy is registered, together with the rest of the Feedback menu.";
			OpenText.Text = "Registering is free: your name and e-mail address, then a " +
				"6-digit code BrameMex e-mails to you. It opens Suggest a feature, " +
				"Ask a question, Say thanks and My feedback with BrameMex's replies, " +
				"in every BrameMex program on this PC.";
		}
	}

	/// <summary>
	/// Closes right after opening registration; a later license change can no longer reach this
	/// window, because the Closed handler has already unsubscribed it.
	/// </summary>
	private void Register_Click(object sender, RoutedEventArgs e)
	{
		_svc.OpenRegister();
		Close();
	}

	private void Report_Click(object sender, RoutedEventArgs e)
	{
		_svc.Feedback?.Open("bug");
		Close();
	}

	private void NotNow_Click(object sender, RoutedEventArgs e) => Close();
}
