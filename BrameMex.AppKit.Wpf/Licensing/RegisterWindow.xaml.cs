/*
 * Runs the two-mode license wizard, where registration asks for a name, an e-mail address and
 * consent, and restore asks only for an e-mail address, then a 6-digit code. The window moves from
 * "details" to "code" to "done" through ShowStep. SendCodeAsync and SubmitCodeAsync make the two
 * manager requests. Each request is wrapped in SetBusy, which locks the panes and button rows
 * until a finally block releases them. The click handlers only await those public methods, so
 * SetDetails, SetCode and Describe can drive and inspect the same path without clicks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BrameMex.AppKit.Licensing;

namespace BrameMex.AppKit.Wpf.Licensing;

/// <summary>
/// The wizard that registers (a name + e-mail, then a code from this site) or restores the
/// license (an e-mail, then a code). Speaks from the one <see cref="LicenseService"/> state.
/// </summary>
public partial class RegisterWindow : Window
{
    private readonly LicenseService _svc;
    /// <summary>
    /// Chooses restore (e-mail only) or registration; it decides the texts, visible rows, the
    /// focused box, which manager call SendCodeAsync makes and the done heading.
    /// </summary>
    private bool _restore;
    /// <summary>
    /// One of "details", "code" or "done"; after construction only ShowStep changes it.
    /// </summary>
    private string _step = "details";
    /// <summary>
    /// True while a manager request runs; each request path returns early when it is set, so a
    /// second click cannot start an overlapping request.
    /// </summary>
    private bool _busy;

    public RegisterWindow(LicenseService service, bool restore = false)
    {
        _svc = service;
        LicenseTheme.Prepare(this);
        InitializeComponent();
        ConsentText.Text = $"BrameMex LLC may keep my name and e-mail address with my license, " +
                           $"with a record of the BrameMex programs and installs that use it, to send me the license again when I ask and to show my name in the programs. " +
                           $"My e-mail address is used for my license and my feedback, not for advertising.";
        ComputerNameBox.Content = $"Show this PC's name ({Environment.MachineName}) in my list of installs";
        // The tick starts from the manager's stored choice, and SendCodeAsync writes it back
        // before each request.
        ComputerNameBox.IsChecked = _svc.Manager.SendComputerName;
        SetMode(restore);
        UpdateHints();

        // Focus waits for Loaded because controls cannot take focus before the window is shown; in
        // restore mode the name row is collapsed, so the e-mail box gets it.
        Loaded += (_, _) => (_restore ? EmailBox : NameBox).Focus();
    }

    /// <summary>The current step: "details", then "code", then "done".</summary>
    public string Step => _step;

    /// <summary>True when this window restores a license instead of registering one.</summary>
    public bool IsRestore => _restore;

    /// <summary>True once the license was stored and this window is showing its result.</summary>
    public bool IsDone => _step == "done";

    /// <summary>
    /// Rewrites only texts, visibility and the send button, never the step or the boxes, so a typed
    /// name and e-mail survive a mode switch.
    /// </summary>
    void SetMode(bool restore)
    {
        _restore = restore;
        var name = _svc.Options.Program.Name;
        Title = restore ? "Restore my license" : $"Register {name}";
        Heading.Text = restore ? "Restore your license" : $"Register {name}";
        // TryFindResource gives null for a missing key and the as-cast gives null for a
        // non-Geometry resource, either way leaving the icon empty.
        HeadIcon.Data = TryFindResource(restore ? "IconLicenseRestore" : "IconLicenseRegister") as Geometry;
        Intro.Text = restore
            ? "Type the e-mail address the license was registered with. BrameMex e-mails a code to it, and the license comes back to this PC, for every BrameMex program."
            : "Registering is free: your name and e-mail address, then a 6-digit code BrameMex e-mails to you. The license is for every BrameMex program on this PC, and it removes the reminder.";

        NameRow.Visibility = restore ? Visibility.Collapsed : Visibility.Visible;
        ConsentCard.Visibility = restore ? Visibility.Collapsed : Visibility.Visible;
        SwitchModeText.Text = restore
            ? "Not registered yet? Register instead"
            : "Registered before? Restore your license from your e-mail address instead";
        SubmitCodeText.Text = restore ? "Restore" : "Register";
        UpdateSendButton();
    }

    void UpdateHints()
    {
        // Change handlers can fire while InitializeComponent is still creating named elements, so
        // this and the other handlers check for null first.
        if (NameHint == null || EmailHint == null) return;
        NameHint.Visibility = NameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmailHint.Visibility = EmailBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void UpdateSendButton()
    {
        // Enabled only when idle and either restoring or the consent box is ticked; for example,
        // registering with the box unticked keeps it disabled.
        if (SendCodeButton != null) SendCodeButton.IsEnabled = !_busy && (_restore || AgreeBox.IsChecked == true);
    }

    void Text_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateHints();

    void Agree_Changed(object sender, RoutedEventArgs e)
    {
        ShowProblem(null);
        UpdateSendButton();
    }

    void Code_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ShowProblem(null);
        // Counts digits anywhere in the text, so "482 913" enables submit (6 digits) while "48291"
        // or a 7-digit entry does not.
        if (SubmitCodeButton != null) SubmitCodeButton.IsEnabled = CodeBox.Text.Count(char.IsDigit) == 6 && !_busy;
    }

    void ShowProblem(string text)
    {
        if (Problem == null) return;
        Problem.Text = text ?? "";
        Problem.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    void SetBusy(string text)
    {
        // A null text means idle; any other string, even an empty one, means busy.
        _busy = text != null;
        BusyText.Text = text ?? "";
        BusyRow.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        // Locking the panes and button rows blocks every input during a request, and the send
        // button is recomputed because it also depends on _busy.
        DetailsPane.IsEnabled = CodePane.IsEnabled = !_busy;
        DetailsButtons.IsEnabled = CodeButtons.IsEnabled = !_busy;
        UpdateSendButton();
    }

    void ShowStep(string step)
    {
        _step = step;
        DetailsPane.Visibility = step == "details" ? Visibility.Visible : Visibility.Collapsed;
        CodePane.Visibility = step == "code" ? Visibility.Visible : Visibility.Collapsed;
        DonePane.Visibility = step == "done" ? Visibility.Visible : Visibility.Collapsed;
        DetailsButtons.Visibility = step == "details" ? Visibility.Visible : Visibility.Collapsed;
        CodeButtons.Visibility = step == "code" ? Visibility.Visible : Visibility.Collapsed;
        DoneButtons.Visibility = step == "done" ? Visibility.Visible : Visibility.Collapsed;

        if (step == "code")
        {
            // Prefers the address the manager is waiting on, falling back to the trimmed box text.
            CodeIntro.Text = $"BrameMex sent a 6-digit code to {_svc.Manager.PendingEmail ?? EmailBox.Text.Trim()}. " +
                             "Type it here; it works for 10 minutes. If no e-mail arrives within a few minutes, look in the junk mail folder, or send the code again.";
            CodeBox.Text = "";
            SubmitCodeButton.IsEnabled = false;
            // Deferred through the dispatcher because the code pane was collapsed until just now
            // and can only take focus after the layout updates.
            Dispatcher.BeginInvoke(() => CodeBox.Focus());
        }
    }

    void ShowDone()
    {
        // Read after FinishWithCode, so it reflects the license just stored; without a license
        // name the heading says "you".
        var state = _svc.State;
        var who = state.License?.Name ?? "you";
        DoneHeading.Text = (_restore ? "Your license is back: registered to " : "Registered to ") + who;
        // A stored license can still fail this program's check, in which case the text gives the
        // state's problem or a general reason.
        DoneText.Text = state.IsRegistered
            ? "Thank you. The reminder is gone and the whole Feedback menu is open, in every BrameMex program of your Windows user on this PC. " +
              "On another PC, restore the license with the same e-mail address, or take a copy (Help, License, Save a copy)."
            : "The license is stored, but this program does not use it: " + (state.Problem ?? "it did not pass the check.");
        ShowStep("done");
    }

    /// <summary>Fills the name and e-mail boxes and the consent tick.</summary>
    public void SetDetails(string name, string email, bool agree)
    {
        NameBox.Text = name;
        EmailBox.Text = email;
        AgreeBox.IsChecked = agree;
    }

    /// <summary>Fetches the code. Returns true when the e-mail is on its way.</summary>
    public async Task<bool> SendCodeAsync()
    {
        if (_busy) return false;
        ShowProblem(null);
        // Consent is required only when registering; restore skips the check.
        if (!_restore && AgreeBox.IsChecked != true)
        {
            ShowProblem("Tick I agree to register: the site keeps your name and address with the license.");
            return false;
        }
        // Written to the manager before the request starts.
        _svc.Manager.SendComputerName = ComputerNameBox.IsChecked == true;
        SetBusy($"Asking {_svc.Manager.Client.Server.Host} to send the code...");
        try
        {
            if (_restore) await _svc.Manager.StartRestore(EmailBox.Text);
            else await _svc.Manager.StartRegistration(NameBox.Text, EmailBox.Text);
            // Moves on only after the request succeeds; a LicenseException keeps the details step
            // and shows its message, and other exceptions propagate once the finally block has
            // run.
            ShowStep("code");
            return true;
        }
        catch (LicenseException e)
        {
            ShowProblem(e.Message);
            return false;
        }
        finally
        {
            // Runs on success, on a LicenseException and on any other exception, so the panes are
            // never left locked.
            SetBusy(null);
        }
    }

    /// <summary>Fills the code box.</summary>
    public void SetCode(string code) => CodeBox.Text = code;

    /// <summary>Checks the typed code and stores the license. Returns true when it did.</summary>
    public async Task<bool> SubmitCodeAsync()
    {
        if (_busy) return false;
        ShowProblem(null);
        SetBusy("Checking the code...");
        try
        {
            // The raw box text, spaces included, goes to the manager.
            await _svc.Manager.FinishWithCode(CodeBox.Text);
            ShowDone();
            return true;
        }
        catch (LicenseException e)
        {
            ShowProblem(e.Message);
            return false;
        }
        finally
        {
            SetBusy(null);
        }
    }

    /// <summary>Where the window is and what it shows. Reads nothing, writes nothing.</summary>
    public object Describe() => new
    {
        step = _step,
        restore = _restore,
        busy = _busy,
        problem = Problem.Visibility == Visibility.Visible ? Problem.Text : null,
    };

    /// <summary>
    /// Builds a window preset to a given step without any request; any step other than "code" or
    /// "done" leaves it on details.
    /// </summary>
    internal static RegisterWindow Sample(LicenseService svc, string step)
    {
        var win = new RegisterWindow(svc);
        win.SetDetails("Pat Example", "pat@example.com", true);
        if (step == "code")
        {
            // ShowStep writes its own intro and clears the code box, so the fixed intro and code
            // must be set after it.
            win.ShowStep("code");
            win.CodeIntro.Text = "BrameMex sent a 6-digit code to pat@example.com. " +
                                 "Type it here; it works for 10 minutes. If no e-mail arrives within a few minutes, look in the junk mail folder, or send the code again.";
            win.CodeBox.Text = "482 913";
        }
        else if (step == "done")
        {
            // The done texts are set directly rather than through ShowDone, so no license state is
            // read.
            win.DoneHeading.Text = "Registered to Pat Example";
            win.DoneText.Text = "Thank you. The reminder is gone and the whole Feedback menu is open, in every BrameMex program of your Windows user on this PC. " +
                                "On another PC, restore the license with the same e-mail address, or take a copy (Help, License, Save a copy).";
            win.ShowStep("done");
        }
        return win;
    }

    // --- clicks --------------------------------------------------------------

    async void SendCode_Click(object sender, RoutedEventArgs e) => await SendCodeAsync();
    /// <summary>
    /// Both clicks discard the bool result; the messages and step changes come from the methods
    /// themselves.
    /// </summary>
    async void SubmitCode_Click(object sender, RoutedEventArgs e) => await SubmitCodeAsync();

    /// <summary>
    /// Stays on the code step; on success the intro warns that the earlier code no longer works.
    /// </summary>
    async void Resend_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        ShowProblem(null);
        SetBusy("Sending the code again...");
        try
        {
            await _svc.Manager.Resend();
            CodeIntro.Text = $"A new code went to {_svc.Manager.PendingEmail}. The one sent before no longer works.";
        }
        catch (LicenseException ex)
        {
            ShowProblem(ex.Message);
        }
        finally
        {
            SetBusy(null);
        }
    }

    void Back_Click(object sender, RoutedEventArgs e)
    {
        // Cancels the manager's pending request before returning to details; the typed name and
        // e-mail stay in their boxes.
        _svc.Manager.CancelPending();
        ShowProblem(null);
        ShowStep("details");
    }

    void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        ShowProblem(null);
        SetMode(!_restore);
    }

    void ShowLicense_Click(object sender, RoutedEventArgs e)
    {
        // Hands over to the service's license view, then closes this wizard.
        _svc.OpenLicense();
        Close();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
