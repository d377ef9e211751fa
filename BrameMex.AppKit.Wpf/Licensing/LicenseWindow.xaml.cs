/*
 * Shows the license stored on this PC and runs the actions that change it. The constructor builds
 * the feature table once, renders the current state and subscribes to the service's Changed event,
 * so each later state change re-renders the window until it closes. Show rebuilds the details rows
 * from scratch and enables buttons from the state and the _busy flag. The async actions bracket
 * their awaited call with SetBusy, which disables the buttons during the call and re-enables them
 * in finally, even when the call throws. Describe returns a snapshot of the texts the window
 * currently shows.
 */
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Licensing;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrameMex.AppKit.Wpf.Licensing;

/// <summary>The license window: the license on this PC, the features each
/// level opens, the register, restore, load, save, update and remove actions,
/// and the computer name the registration send may carry.</summary>
public partial class LicenseWindow : Window
{
	private readonly LicenseService _svc;
	private readonly EventHandler _changed;
	/// <summary>
	/// Column heads in the order BuildFeatureTable adds them; HighlightTier finds a tier's head by
	/// its index in this list.
	/// </summary>
	private readonly List<TextBlock> _tierHeads = new();
	/// <summary>
	/// Set only by SetBusy; Show reads it to keep Save, Remove, Update, Restore and Load disabled
	/// while a call is running.
	/// </summary>
	private bool _busy;

	public LicenseWindow(LicenseService service)
	{
		_svc = service;
		LicenseTheme.Prepare(this);
		InitializeComponent();
		Title = "License: " + _svc.Options.Program.Name;
		ComputerNameBox.Content = "Show this PC's name (" + Environment.MachineName +
			") in my list of installs";
		BuildFeatureTable();
		Show(_svc.State);

		// Held in a field so that the same delegate instance can be removed again when the window
		// closes.
		_changed = (_, _) => Show(_svc.State);
		_svc.Changed += _changed;
		Closed += (_, _) => _svc.Changed -= _changed;
	}

	/// <summary>The license, as the window reads it: the tier and the line
	/// under it, the problem line when there is one, the result line, and
	/// whether the remove confirmation shows.</summary>
	public object Describe() => new
	{
		Tier = TierLine.Text,
		Level = TierSub.Text,
		Problem = ProblemText.Visibility == Visibility.Visible ? ProblemText.Text : null,
		Result = ResultText.Text,
		Askes = ConfirmPanel.Visibility == Visibility.Visible
	};

	private void Show(LicenseState s)
	{
		var lic = s.License;
		TierLine.Text = lic == null ? "Unregistered" : "Registered to " + lic.Name;
		// Any tier other than Supporter or Registered falls to the last arm, which shows the
		// free-registration text.
		TierSub.Text = s.Tier switch
		{
			LicenseTier.Supporter => s.Label + (lic?.SupporterUntil is { } u
				? ". The supporter features last until " + u.ToString("yyyy-MM-dd") + "." : "."),
			LicenseTier.Registered when s.SupporterEnded =>
				"Registered. The supporter features ended on " +
				lic.SupporterUntil?.ToString("yyyy-MM-dd") + "; everything else stays.",
			LicenseTier.Registered =>
				s.Label == "Registered" ? "Registered: no reminder, and the whole Feedback menu." : s.Label,
			_ =>
				"Every program feature works. Registering is free: your name and " +
				"e-mail address, then a 6-digit code BrameMex e-mails to you."
		};

		// Both the children and the row definitions are cleared, so the Row calls below number
		// their rows from 0 again.
		DetailsGrid.Children.Clear();
		DetailsGrid.RowDefinitions.Clear();
		if (lic != null)
		{
			Row("E-mail address", lic.Email);
			Row("Level", s.TierLabel + (s.Development ? " (development license, for testing)" : ""));
			if (lic.SupporterUntil is { } until)
				Row("Supporter features until", until.ToString("yyyy-MM-dd",
					CultureInfo.InvariantCulture));
			Row("License number", lic.LicenseId);
			Row("Issued", lic.IssuedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm",
				CultureInfo.InvariantCulture));
			Row("Programs", lic.Products.Contains("*") ? "Every BrameMex program"
				: string.Join(", ", lic.Products));
			// When the state has no issuer, the row still shows, with an empty value.
			Row("Signed by", s.Issuer is { } by ? "BrameMex key " + by.KeyId : "");
		}
		// Added even when there is no license, so the file location always shows.
		Row("Kept in", _svc.Manager.Store.FilePath);
		ProblemText.Text = s.Problem is { } p ? "The license on this PC is not used: " + p : "";
		ProblemText.Visibility = s.Problem == null ? Visibility.Collapsed : Visibility.Visible;

		// True also when only a file on disk exists that the state does not use, so Remove can
		// still delete it.
		bool haveAnything = s.File != null || _svc.Manager.Store.Exists;
		RegisterButton.Visibility = s.IsRegistered ? Visibility.Collapsed : Visibility.Visible;
		SaveButton.IsEnabled = s.File != null && !_busy;
		RemoveButton.IsEnabled = haveAnything && !_busy;
		UpdateButton.IsEnabled = s.File != null && !_busy;
		// Restore and Load depend only on the busy flag, not on the license.
		RestoreButton.IsEnabled = LoadButton.IsEnabled = !_busy;
		ComputerNameBox.IsChecked = _svc.Manager.SendComputerName;
		// Hides a pending remove confirmation once nothing is left to remove, as after a
		// successful remove.
		if (!haveAnything) ConfirmPanel.Visibility = Visibility.Collapsed;
		HighlightTier(s.Tier);
	}

	/// <summary>
	/// Appends one row at index RowDefinitions.Count, with the key in column 0 and the value in
	/// column 1; on an empty grid the third call puts its texts in row 2.
	/// </summary>
	private void Row(string key, string value)
	{
		int r = DetailsGrid.RowDefinitions.Count;
		DetailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		var k = new TextBlock { Text = key, Style = (Style)Resources["Key"] };
		var v = new TextBlock { Text = value, Style = (Style)Resources["Value"] };
		Grid.SetRow(k, r);
		Grid.SetRow(v, r);
		Grid.SetColumn(v, 1);
		DetailsGrid.Children.Add(k);
		DetailsGrid.Children.Add(v);
	}

	private void BuildFeatureTable()
	{
		// HighlightTier highlights the head whose index equals (int)tier, so a tier's head is
		// marked only when this order matches the tier's numeric value.
		var tiers = new[] { LicenseTier.Unregistered, LicenseTier.Registered, LicenseTier.Supporter };
		// Row 0 holds the tier heads; column 0 stays free there and holds the feature names in the
		// rows below.
		FeatureGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		for (int i = 0; i < tiers.Length; i++)
		{
			var head = new TextBlock
			{
				Text = FeatureTable.Label(tiers[i]),
				FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(12, 0, 0, 6),
				HorizontalAlignment = HorizontalAlignment.Center
			};
			head.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
			Grid.SetColumn(head, i + 1);
			FeatureGrid.Children.Add(head);
			_tierHeads.Add(head);
		}
		foreach (var row in FeatureTable.Rows)
		{
			int r = FeatureGrid.RowDefinitions.Count;
			FeatureGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var name = new TextBlock
			{
				Text = row.Text,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 4, 0, 4)
			};
			Grid.SetRow(name, r);
			FeatureGrid.Children.Add(name);
			for (int i = 0; i < tiers.Length; i++)
			{
				bool yes = FeatureTable.Allows(tiers[i], row.Feature);
				// A check mark when the tier allows the feature, a short dash when it does not.
				var mark = new Path
				{
					Data = Geometry.Parse(yes ? "M3,9 L7,13 L15,4" : "M5,9 H13"),
					StrokeThickness = 2,
					Width = 18,
					Height = 17,
					Margin = new Thickness(12, 4, 0, 4),
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				};
				// A resource reference rather than a fixed brush, so the stroke follows later
				// changes to the Ok and Ink3 resources.
				mark.SetResourceReference(Shape.StrokeProperty, yes ? "Ok" : "Ink3");
				Grid.SetRow(mark, r);
				Grid.SetColumn(mark, i + 1);
				FeatureGrid.Children.Add(mark);
			}
		}
		FeatureNote.Text = "Priority and early builds are decided on www.feedback-portal.example " +
			"from the license. Nothing you made with a BrameMex program is ever locked away.";
	}

	/// <summary>
	/// For a tier whose numeric value is 2, the third head gets Accent and the others Ink2; a value
	/// outside 0 to 2 leaves every head Ink2.
	/// </summary>
	private void HighlightTier(LicenseTier tier)
	{
		for (int i = 0; i < _tierHeads.Count; i++)
			_tierHeads[i].SetResourceReference(TextBlock.ForegroundProperty,
				i == (int)tier ? "Accent" : "Ink2");
	}

	/// <summary>
	/// A non-null text turns busy on and shows it; null turns busy off; both re-render so button
	/// states follow.
	/// </summary>
	private void SetBusy(string? text)
	{
		_busy = text != null;
		BusyText.Text = text ?? "";
		BusyRow.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
		Show(_svc.State);
	}

	private void Register_Click(object sender, RoutedEventArgs e) => _svc.OpenRegister();

	private void Restore_Click(object sender, RoutedEventArgs e) => _svc.OpenRegister(true);

	/// <summary>Loads a delivered license file.</summary>
	public async Task<bool> LoadAsync(string path)
	{
		// Disables the actions before the await; the finally block turns busy off on success, on
		// LicenseException and on any other exception.
		SetBusy("Checking the license...");
		try
		{
			var state = await _svc.Manager.LoadFile(path, true);
			// A file can be stored and still not register this program; that case gets its own
			// result line.
			ResultText.Text = state.IsRegistered
				? "The license is stored: registered to " + state.License!.Name + "."
				: "The license is stored, but this program does not use it.";
			return true;
		}
		catch (LicenseException ex)
		{
			ResultText.Text = ex.Message;
			return false;
		}
		finally
		{
			SetBusy(null);
		}
	}

	private async void Load_Click(object sender, RoutedEventArgs e)
	{
		var dlg = new OpenFileDialog
		{
			Title = "Load a BrameMex license file",
			Filter = "BrameMex license (*.json)|*.json|All files (*.*)|*.*"
		};
		// ShowDialog returns a nullable bool; only true, not cancel or null, loads the chosen
		// file.
		if (dlg.ShowDialog(this) == true) await LoadAsync(dlg.FileName);
	}

	private void Save_Click(object sender, RoutedEventArgs e)
	{
		// The license holder's name becomes part of the suggested file name, so every character
		// that is invalid in a file name is replaced with a space. For example, "A/B" becomes
		// "BrameMex license A B.json".
		string name = _svc.State.License is { } lic
			? "BrameMex license " + lic.Name + ".json"
			: "BrameMex license.json";
		var dlg = new SaveFileDialog
		{
			Title = "Save a copy of the license",
			Filter = "BrameMex license (*.json)|*.json",
			FileName = string.Concat(name.Select(c =>
				System.IO.Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c))
		};
		// A cancelled dialog leaves the result line unchanged.
		if (dlg.ShowDialog(this) != true) return;
		try
		{
			// Only the three caught exception types become a result line; any other exception
			// propagates out of the handler.
			_svc.Manager.SaveCopy(dlg.FileName);
			ResultText.Text = "Saved. Load it on another PC with Help, License, Load a license file.";
		}
		catch (Exception ex) when (ex is LicenseException or System.IO.IOException
			or UnauthorizedAccessException)
		{
			ResultText.Text = "The copy could not be saved: " + ex.Message;
		}
	}

	private void Remove_Click(object sender, RoutedEventArgs e)
	{
		// Only shows the confirmation; the license is removed in ConfirmRemove_Click.
		ConfirmPanel.Visibility = Visibility.Visible;
		ResultText.Text = "";
	}

	private void KeepIt_Click(object sender, RoutedEventArgs e)
	{
		ConfirmPanel.Visibility = Visibility.Collapsed;
	}

	private void ConfirmRemove_Click(object sender, RoutedEventArgs e)
	{
		ConfirmPanel.Visibility = Visibility.Collapsed;
		try
		{
			// A LicenseException is not caught here, unlike in the save handler.
			_svc.Manager.Remove();
			ResultText.Text = "The license was removed from this PC. " +
				"Restore from e-mail brings it back.";
		}
		catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
		{
			ResultText.Text = "The license could not be removed: " + ex.Message;
		}
		// Re-rendering after a remove finds nothing stored, so Register shows again and Remove and
		// Save are disabled.
		Show(_svc.State);
	}

	/// <summary>Shows the confirmation for removing the license.</summary>
	public void AskRemove() => ConfirmPanel.Visibility = Visibility.Visible;

	/// <summary>Asks the server for a license newer than the stored one.</summary>
	public async Task<bool> CheckForUpdateAsync()
	{
		// The busy line names the host the update request goes to.
		SetBusy("Asking " + _svc.Manager.Client.Server.Host + "...");
		try
		{
			bool changed = await _svc.Manager.CheckForUpdate();
			// The label is read after the update, so it describes the newly stored license.
			ResultText.Text = changed ? "A newer license was stored: " + _svc.State.Label + "."
				: "Your license is up to date.";
			return changed;
		}
		catch (LicenseException ex)
		{
			ResultText.Text = ex.Message;
			return false;
		}
		finally
		{
			SetBusy(null);
		}
	}

	private async void Update_Click(object sender, RoutedEventArgs e)
	{
		await CheckForUpdateAsync();
	}

	private void ComputerName_Click(object sender, RoutedEventArgs e)
	{
		// IsChecked is a nullable bool; only true turns sending the computer name on.
		_svc.Manager.SendComputerName = ComputerNameBox.IsChecked == true;
	}

	private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
