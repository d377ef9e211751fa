/*
 * Runs a feedback window with three panes, form, preview and result, over a FeedbackService that
 * supplies options, limits, earlier reports and delivery. The constructor fills the kind list,
 * license option, earlier-report list, limits text and log option. BuildReport is the shared step
 * behind ShowPreview, SendAsync and Save_Click: it checks the title and email, turns the form into
 * a FeedbackReport, and trims the log until the text fits the body limit. A send or save that
 * succeeds sets _result, which ShowResult displays and which lets the window close without asking.
 * While _busy is set, the buttons and form are disabled and closing is refused; the public
 * SetDraft, SetIncludes, AddPictures and Describe let tests drive the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Wpf.Licensing;
using static BrameMex.AppKit.Feedback.FeedbackJson;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>
/// The feedback form: what will be sent, shown in full, then sent over HTTPS to BrameMex's
/// feedback service, or kept on this PC if there is no connection to do that now.
/// </summary>
public partial class FeedbackWindow : Window
{
    private readonly FeedbackService _svc;
    /// <summary>
    /// Attachments shown in AttachList; before each add, the sum of their ByteCount is checked
    /// against MaxAttachmentBytes.
    /// </summary>
    private readonly ObservableCollection<AttachmentRow> _files = new();
    /// <summary>
    /// Collected the first time a report is built with system information ticked, then reused by
    /// every later build.
    /// </summary>
    private FeedbackSystem? _system;
    /// <summary>
    /// Set only when a send or save succeeds; IsDone, Describe and OnClosing read it.
    /// </summary>
    private DeliveryResult? _result;
    /// <summary>
    /// _busy follows SetBusy and blocks re-entry and closing; _quiet makes OnClosing skip its
    /// confirmation.
    /// </summary>
    private bool _busy, _quiet;
    /// <summary>
    /// True only inside the Kind setter, so Kind_Changed does not run ApplyKind a second time; the
    /// setter calls ApplyKind itself.
    /// </summary>
    private bool _settingKind;
    /// <summary>
    /// Null when the client offers no license; the license box then stays hidden and nothing is
    /// attached.
    /// </summary>
    private readonly FeedbackLicense? _license;

    /// <summary>The form over <paramref name="service"/>, starting with
    /// <paramref name="kind"/> chosen.</summary>
    public FeedbackWindow(FeedbackService service, string kind)
    {
        _svc = service;
        FeedbackTheme.Prepare(this); // the host's brushes and styles before InitializeComponent
        InitializeComponent();
        // Kinds the service does not allow are still listed, but disabled and labelled as for
        // registered copies.
        foreach (var listedKind in FeedbackKinds.All)
        {
            var allowed = _svc.Allows(listedKind);
            KindBox.Items.Add(new ComboBoxItem
            {
                Content = FeedbackKinds.Label(listedKind) + (allowed ? "" : " (registered copies)"),
                Tag = listedKind,
                IsEnabled = allowed
            });
        }
        // Binding the collection means adding to or removing from _files updates the list with no
        // further code.
        AttachList.ItemsSource = _files;
        // Runs after the items exist; the setter selects the matching item and then fills in the
        // texts for that kind.
        Kind = kind;

        // a registered copy's license can be included
        _license = _svc.Client.LicenseToOffer();
        if (_license is not null)
        {
            // The license starts ticked, so it is included unless the user unticks it.
            LicenseBox.Content = "My license, " + _license.Describe();
            LicenseBox.IsChecked = true;
            LicenseBox.Visibility = LicenseNote.Visibility = Visibility.Visible;
        }

        ContactNote.Text = _svc.ContactNote;
        // An empty note from the service hides the line.
        ContactNote.Visibility =
            ContactNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var earlier = _svc.EarlierReports();
        if (earlier.Count > 0)
        {
            // The first entry has an empty tag, which BuildReport reads as a new report with no
            // About; at most 100 earlier reports are listed.
            AboutBox.Items.Add(new ComboBoxItem { Content = "No, this is a new report", Tag = "" });
            foreach (var (id, title) in earlier.Take(100))
                AboutBox.Items.Add(new ComboBoxItem { Content = id + ": " + title, Tag = id });
            AboutBox.SelectedIndex = 0;
            AboutPanel.Visibility = Visibility.Visible;
        }

        var limits = Limits;
        LimitsText.Text =
            $"Up to {limits.MaxAttachments} files, {FeedbackClient.Size(limits.MaxAttachmentBytes)} together: PNG or JPEG pictures, or plain text.";
        // With no log file the box is disabled, and SetIncludes cannot tick it either.
        if (_svc.LogFile() is null)
        {
            LogBox.IsEnabled = false;
            LogNote.Text = "This program has no log file to send yet.";
        }
        else
            LogNote.Text =
                $"The last {_svc.Options.LogLines} lines: what the program did just before the problem. Your user folder in it is written as %\u2060USERPROFILE\u2060%.";

        UpdateHints();
        // Focus goes to the title once the window has loaded.
        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>The kind chosen: bug, feature, question, praise or other.</summary>
    public string Kind
    {
        // Falls back to "bug" when nothing is selected or the tag is not a string.
        get => (KindBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "bug";
        set
        {
            // A value that matches no tag selects the first item, e.g. Kind = "xyz" picks
            // whichever kind is listed first.
            var item = KindBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == value)
                       ?? KindBox.Items.OfType<ComboBoxItem>().First();
            _settingKind = true;
            KindBox.SelectedItem = item;
            _settingKind = false;
            ApplyKind();
        }
    }

    /// <summary>Whether a report was sent or saved to send later, i.e. the window finished.</summary>
    public bool IsDone => _result is { IsSent: true } or { IsSaved: true };

    /// <summary>What was sent or saved.</summary>
    public DeliveryResult? Result => _result;

    /// <summary>
    /// Uses the limits cached from the server when there are any, else the contract defaults; it is
    /// re-read on each use.
    /// </summary>
    private FeedbackLimits Limits => _svc.Client.CachedLimits ?? FeedbackLimits.Contract;

    // ---- what it looks like ----

    /// <summary>The one place per kind: what the form says and asks about.</summary>
    private void ApplyKind()
    {
        // Reads Kind, so the same texts follow a change by the user or by the setter.
        var kind = Kind;
        var app = _svc.Options.Program.Name;
        Title = FeedbackKinds.Label(kind);
        Heading.Text = FeedbackKinds.Label(kind);
        // TryFindResource returns null for a missing key, and the as cast then leaves the icon
        // empty.
        HeadIcon.Data = TryFindResource(kind switch
        {
            "bug" => "IconFeedbackProblem",
            "feature" => "IconFeedbackFeature",
            "question" => "IconFeedbackQuestion",
            "praise" => "IconFeedbackThanks",
            _ => "IconFeedbackMine"
        }) as System.Windows.Media.Geometry;
        Intro.Text = kind switch
        {
            "bug" =>
                $"Tell BrameMex what went wrong in {app}. Nothing is sent until you press Send, and you can see exactly what will be sent first.",
            "feature" =>
                $"Tell BrameMex what you would like {app} to do. Nothing is sent until you press Send.",
            "question" =>
                $"Ask BrameMex about {app}. Feedback, My feedback shows its status as BrameMex works on it.",
            "praise" =>
                $"Tell BrameMex what you liked about {app}.",
            _ => $"Anything else you would like BrameMex to know about {app}."
        };
        TitleHint.Text = kind switch
        {
            "bug" => "For example: Thumbnails are black for DVD-RAM discs",
            "feature" => "For example: Remember the last folder I used",
            "question" => "For example: Which files can it open?",
            "praise" => "For example: The new menus are easy to find",
            _ => "A few words that say what it is about"
        };
        BodyHint.Text = kind switch
        {
            "bug" => "What happened, what you expected, and the steps that lead to it.",
            "feature" => "What it should do, and what it would help you with.",
            "question" => "Your question, and what you have tried.",
            "praise" => "What you liked.",
            _ => "Your message."
        };
    }

    private void Kind_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skipped during the Kind setter and while the window is still being built, when
        // SelectionChanged can fire before the other controls exist.
        if (!_settingKind && IsInitialized)
            ApplyKind();
    }

    private void Text_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateHints();

    private void Email_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // the follow up is what the address is for; without one it has nothing to go with
        var hasEmail = EmailBox.Text.Trim().Length > 0;
        ContactBox.IsEnabled = hasEmail;
        // Emptying the address also unticks contact, so the box never stays ticked with nothing to
        // contact.
        if (!hasEmail)
            ContactBox.IsChecked = false;
        UpdateHints();
    }

    private void UpdateHints()
    {
        if (TitleHint is null || BodyHint is null || EmailHint is null)
            return; // before the form is built
        TitleHint.Visibility = TitleBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        BodyHint.Visibility = BodyBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmailHint.Visibility = EmailBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Any change to what is included clears the previous problem message.
    /// </summary>
    private void Include_Changed(object sender, System.Windows.RoutedEventArgs e) => ShowProblem(null);

    // ---- what will be sent ----

    /// <summary>Builds the report from the form, or says what is wrong with it.</summary>
    private FeedbackReport? BuildReport()
    {
        // Clears the old message first, so only the current failure shows.
        ShowProblem(null);
        var title = TitleBox.Text.Trim();
        if (title.Length == 0)
        {
            ShowProblem("Give the report a title: a few words that say what it is about.");
            TitleBox.Focus();
            return null;
        }
        var email = EmailBox.Text.Trim();
        if (email.Length > 0 && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            ShowProblem("That email address does not look complete. Correct it, or leave the box empty.");
            EmailBox.Focus();
            return null;
        }

        var report = _svc.NewReport(Kind, title, BodyBox.Text.Trim());
        // About is set only when earlier reports were offered and one of them, not the new-report
        // entry, is chosen.
        if (AboutPanel.Visibility == Visibility.Visible &&
            (AboutBox.SelectedItem as ComboBoxItem)?.Tag is string about &&
            about.Length > 0)
            report.About = about;
        if (email.Length > 0)
        {
            report.Email = email;
            // Contact permission is recorded only together with an address.
            report.AllowContact = ContactBox.IsChecked ?? false;
        }
        if (SystemBox.IsChecked ?? false)
            report.SystemInfo = _system ??= SystemSummary.Collect();
        if (LogBox.IsChecked ?? false)
        {
            var path = _svc.LogFile();
            if (path is not null)
                try
                {
                    report.Log = LogTail.Read(path, _svc.Options.LogLines, 40000, true);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    ShowProblem("The log could not be read: " + error.Message);
                    return null;
                }
        }
        // Attachments are copied into a new list when the report is built, so later changes to the
        // form do not alter it.
        report.Attachments = _files.Select(f => f.Attachment).ToList();
        if (_license is not null && (LicenseBox.IsChecked ?? false))
            report.License = _license.File.DeepClone().AsObject();

        // while the report's text is over the limit, the log gives up its oldest lines
        var maxBytes = Limits.MaxBodyBytes;
        // Each pass drops the oldest max(1, n/10) lines while there are more than 10; 500 lines
        // become 450, then 405, and so on. Ten or fewer lines empty the log, which ends the loop
        // even if the text is still over the limit.
        while (report.Log is { Length: > 0 } && FeedbackClient.TextBytes(report) > maxBytes)
        {
            var lines = report.Log.Split('\n');
            report.Log = lines.Length > 10 ? string.Join("\n", lines.Skip(Math.Max(1, lines.Length / 10))) : "";
        }
        // A log trimmed to nothing becomes null, so the report carries no log at all rather than
        // an empty one.
        if (report.Log is { Length: 0 })
            report.Log = null;
        return report;
    }

    private void ShowProblem(string? text)
    {
        Problem.Text = text ?? "";
        // Null or empty text hides the problem line.
        Problem.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetBusy(string? text)
    {
        _busy = text is not null;
        BusyText.Text = text ?? "";
        BusyRow.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        // Both button rows and the form pane are disabled while busy, which blocks a second send
        // or preview.
        FormButtons.IsEnabled = PreviewButtons.IsEnabled = !_busy;
        FormPane.IsEnabled = !_busy;
    }

    /// <summary>The form, the preview or the result.</summary>
    private void ShowPane(string pane)
    {
        // Any string other than "form", "preview" or "result" hides every pane.
        FormPane.Visibility = pane == "form" ? Visibility.Visible : Visibility.Collapsed;
        PreviewPane.Visibility = pane == "preview" ? Visibility.Visible : Visibility.Collapsed;
        ResultPane.Visibility = pane == "result" ? Visibility.Visible : Visibility.Collapsed;
        FormButtons.Visibility = pane == "form" ? Visibility.Visible : Visibility.Collapsed;
        PreviewButtons.Visibility = pane == "preview" ? Visibility.Visible : Visibility.Collapsed;
        ResultButtons.Visibility = pane == "result" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reports "result" when the result pane is shown, else "preview" or "form"; used by Describe.
    /// </summary>
    private string Pane =>
        !ResultPane.IsVisible && ResultPane.Visibility != Visibility.Visible ? (PreviewPane.Visibility == Visibility.Visible ? "preview" : "form") : "result";

    // ---- for testing through the window ----

    /// <summary>Fills in the form as a person would.</summary>
    public void SetDraft(string title, string body, string? email = null, bool allowContact = false)
    {
        TitleBox.Text = title;
        BodyBox.Text = body;
        // Setting the email raises Email_Changed, which unticks contact when the address is empty,
        // so contact is set after the email.
        EmailBox.Text = email ?? "";
        ContactBox.IsChecked = allowContact && !string.IsNullOrEmpty(email);
    }

    /// <summary>Ticks what is listed for system information and the log.</summary>
    public void SetIncludes(bool system, bool log)
    {
        SystemBox.IsChecked = system;
        // Log is ticked only when a log file exists, as on the form.
        LogBox.IsChecked = log && LogBox.IsEnabled;
    }

    /// <summary>Adds <paramref name="pictures"/> as files, each fitted into what is left for
    /// files, and returns how many were added.</summary>
    public int AddPictures(IEnumerable<FeedbackPicture> pictures)
    {
        var added = 0;
        var limits = Limits;
        foreach (var picture in pictures)
        {
            // Stops at the count limit; pictures after that are not tried.
            if (_files.Count >= limits.MaxAttachments)
            {
                ShowProblem($"At most {limits.MaxAttachments} files can go with a report.");
                break;
            }
            // The room left is recomputed for each picture: with 5 MB allowed and 3 MB used, Fit
            // gets 2 MB.
            var left = limits.MaxAttachmentBytes - _files.Sum(f => f.Attachment.ByteCount);
            // When Fit returns null the picture is skipped with a message and the rest are still
            // tried.
            if (FeedbackPictures.Fit(picture.Name, picture.Png, left) is not var (name, png))
            {
                ShowProblem($"\"{picture.Name}\" does not fit in what is left of the {FeedbackClient.Size(limits.MaxAttachmentBytes)} for files.");
                continue;
            }
            _files.Add(new AttachmentRow(FeedbackAttachment.FromBytes(name, png)));
            added++;
        }
        return added;
    }

    /// <summary>Composes the report from the form and shows it as it will be sent, for review.</summary>
    public void ShowPreview()
    {
        // Goes through BuildReport, so a missing title or a bad address keeps the form shown with
        // its message.
        var report = BuildReport();
        if (report is null)
            return;
        // where the report goes, and whether over HTTPS
        var endpoint = new Uri(_svc.Client.Server, "submit");
        var https = endpoint.Scheme == Uri.UriSchemeHttps;
        PreviewIntro.Text =
            "This is the whole report as it will go to " + endpoint.Host + endpoint.AbsolutePath + " " +
            (https ? "over HTTPS. " : "over plain HTTP, to a test server on this PC. ") +
            "Each picture or file goes in full; here it shows as its size and kind. The request " +
            "also carries this PC's client id, the time and a signature made with this PC's key; " +
            "the key itself is never sent.";
        // The text shown comes from FeedbackJson.Preview of the same report that would be sent.
        PreviewText.Text = Preview(report);
        ShowPane("preview");
    }

    /// <summary>Sends the form, as <see cref="ShowPreview()"/> shows it, over the connection.</summary>
    public async Task<DeliveryResult?> SendAsync()
    {
        // Returns null while a send is in progress or when the form is invalid; nothing is
        // delivered then.
        if (_busy || BuildReport() is not { } report)
            return null;
        SetBusy("Sending to " + _svc.Client.Server.Host + "...");
        try
        {
            var result = await _svc.Deliver(report);
            // Only a report that was sent or saved counts as done; otherwise the form comes back
            // with the error.
            if (result.IsSent || result.IsSaved)
            {
                _result = result;
                ShowResult();
            }
            else
            {
                ShowPane("form");
                ShowProblem(result.Error?.Message ?? "The report was not sent.");
            }
            return result;
        }
        finally
        {
            // Clears busy even when Deliver throws, so the buttons come back.
            SetBusy(null);
        }
    }

    /// <summary>Closes without asking whether to throw away what was written.</summary>
    public void CloseQuietly()
    {
        // OnClosing checks _quiet, so Close then asks nothing.
        _quiet = true;
        Close();
    }

    /// <summary>The content of the window, for a test that has to see what the buttons leave it
    /// showing. A copy, not the window itself.</summary>
    public object Describe() => new
    {
        Kind,
        Title = TitleBox.Text,
        Attachments = _files.Select(f => new { f.Name, Kind = f.Attachment.ContentType, f.Attachment.ByteCount }),
        System = SystemBox.IsChecked ?? false,
        Log = LogBox.IsChecked ?? false,
        Pane,
        Busy = _busy,
        Problem = Problem.Visibility == Visibility.Visible ? Problem.Text : null,
        Sent = _result?.Sent?.Ticket, Saved = _result?.IsSaved ?? false
    };

    /// <summary>A standalone form to show and have screenshotted, with what would be there.</summary>
    internal static FeedbackWindow Sample(FeedbackService svc, bool preview)
    {
        // The sample is quiet, so closing it never asks about the draft.
        var window = new FeedbackWindow(svc, "bug") { _quiet = true };
        window.SetDraft(
            "The window stays grey after opening a file",
            "I opened a video from my camera with File > Open. The window stayed grey for a minute, then showed the picture.\n\nSteps: start the program, File > Open, pick the file, wait.",
            "you@example.com", allowContact: true);
        if (preview)
            window.Loaded += (_, _) => window.ShowPreview();
        return window;
    }

    private void ShowResult()
    {
        // Callers set _result before calling this method.
        var result = _result!;
        var wash = TryFindResource("Ok") as System.Windows.Media.Brush;
        var queued = TryFindResource("Warn") as System.Windows.Media.Brush;
        if (result.IsSent)
        {
            ResultMark.Background = wash;
            ResultMarkPath.Data = System.Windows.Media.Geometry.Parse("M3,9 L7,13 L15,4");
            ResultHeading.Text = "Sent. Thank you.";
            ResultTicket.Text = result.Sent!.Ticket;
            ResultTicket.Visibility = Visibility.Visible;
            ResultText.Text = "Follow it on its page, or in Feedback, My feedback, where BrameMex's replies appear.";
            // Only an absolute http or https status URL gets a link; anything else hides the row.
            var webLink = Uri.TryCreate(result.Sent.StatusUrl, UriKind.Absolute, out var link) &&
                          (link.Scheme == Uri.UriSchemeHttps || link.Scheme == Uri.UriSchemeHttp);
            ResultLinkText.Text = webLink ? $"Open the ticket's page on {link!.Host}" : "";
            ResultLinkRow.Visibility = webLink ? Visibility.Visible : Visibility.Collapsed;
            CopyTicketButton.Visibility = Visibility.Visible;
        }
        else
        {
            ResultMark.Background = queued;
            ResultMarkPath.Data = System.Windows.Media.Geometry.Parse("M9,3 L9,10 M9,13 L9,15");
            ResultHeading.Text = "Saved to send later";
            ResultTicket.Visibility = Visibility.Collapsed;
            // A saved report shows the error from the failed attempt, if any, before the note
            // about sending later.
            ResultText.Text = (result.Error is { } error ? error.Message.TrimEnd() + " " : "") +
                              "The report is kept on this PC and goes the next time a BrameMex program starts, or from Feedback, My feedback, Send them now.";
            ResultLinkRow.Visibility = Visibility.Collapsed;
            CopyTicketButton.Visibility = Visibility.Collapsed;
        }
        ShowPane("result");
    }

    // ---- button handlers ----

    private async void Send_Click(object sender, System.Windows.RoutedEventArgs e) => await SendAsync();

    private void Preview_Click(object sender, System.Windows.RoutedEventArgs e) => ShowPreview();

    private void Back_Click(object sender, System.Windows.RoutedEventArgs e) => ShowPane("form");

    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same validation as preview and send.
        if (BuildReport() is not { } report)
            return;
        try
        {
            // The report is checked against the limits before saving, so one that would not fit
            // shows its message and stays on the form.
            FeedbackClient.CheckAndSerialize(report, Limits);
        }
        catch (FeedbackException error)
        {
            ShowProblem(error.Message);
            return;
        }
        var path = _svc.SaveForLater(report);
        // With _result set, IsDone holds and the window can close without asking.
        _result = new DeliveryResult(null, path, null); // saved to send later
        ShowResult();
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    private void Privacy_Click(object sender, System.Windows.RoutedEventArgs e) => _svc.OpenPrivacy();

    private void Mine_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Closing after opening still goes through OnClosing, which may ask about unsent text.
        _svc.OpenMine();
        Close();
    }

    private void CopyPreview_Click(object sender, System.Windows.RoutedEventArgs e) => TrySetClipboard(PreviewText.Text);

    private void CopyTicket_Click(object sender, System.Windows.RoutedEventArgs e) => TrySetClipboard(_result?.Sent?.Ticket ?? "");

    private static void TrySetClipboard(string text)
    {
        try
        {
            // Only a COMException is swallowed; the copy is then simply lost.
            System.Windows.Clipboard.SetText(text);
        }
        catch (COMException)
        {
            // the clipboard is someone else's, busy just now; nothing worth a dialog for
        }
    }

    private void ResultLink_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var url = _result?.Sent?.StatusUrl;
        // The same scheme check as ShowResult, so only a web page is ever opened.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;
        if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            try
            {
                // UseShellExecute is needed for a URL to open in the default browser; a failure is
                // logged, not shown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                _svc.Log("feedback: could not open the ticket's page: " + error.Message);
            }
    }

    private void AddPictures_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowProblem(null);
        // pictures of this program's own windows, as they are now
        var pictures = _svc.TakePictures();
        // An empty result means nothing was added and the user is told why.
        if (pictures.Count == 0)
        {
            ShowProblem("No window of this program could be drawn.");
            return;
        }
        AddPictures(pictures);
    }

    private void AddFile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowProblem(null);
        // The filter only guides the choice; "All files" allows anything, and FromBytes decides
        // what is accepted.
        var dialog = new OpenFileDialog
        {
            Title = "Add a picture or a text file",
            Filter = "Pictures and text (*.png;*.jpg;*.jpeg;*.txt;*.log)|*.png;*.jpg;*.jpeg;*.txt;*.log|All files (*.*)|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
            return;
        var limits = Limits;
        foreach (var path in dialog.FileNames)
        {
            // Stops at the count limit; the remaining selected files are not tried.
            if (_files.Count >= limits.MaxAttachments)
            {
                ShowProblem($"At most {limits.MaxAttachments} files can go with a report.");
                break;
            }
            try
            {
                var info = new FileInfo(path);
                // Files over 50,000,000 bytes are refused before they are read.
                if (info.Length > 50_000_000)
                {
                    ShowProblem($"\"{info.Name}\" is {FeedbackClient.Size(info.Length)}, too large to send.");
                    continue;
                }
                byte[] bytes = File.ReadAllBytes(path);
                var file = FeedbackAttachment.FromBytes(info.Name, bytes);
                // The room left is recomputed for each file, so earlier files in the same
                // selection count.
                var left = limits.MaxAttachmentBytes - _files.Sum(f => f.Attachment.ByteCount);
                // a picture too large for what is left is shrunk to fit
                if (file.ByteCount > left)
                {
                    // Text that does not fit is refused; a picture is shrunk by Fit, e.g. a 3 MB
                    // PNG with 1 MB left is shrunk toward 1 MB, while a 3 MB .txt is refused.
                    if (file.ContentType == "text/plain" ||
                        FeedbackPictures.Fit(info.Name, bytes, left) is not var (name, png))
                    {
                        ShowProblem($"\"{info.Name}\" does not fit in what is left of the {FeedbackClient.Size(limits.MaxAttachmentBytes)} for files.");
                        continue;
                    }
                    file = FeedbackAttachment.FromBytes(name, png);
                }
                _files.Add(new AttachmentRow(file));
            }
            catch (FeedbackException error)
            {
                ShowProblem(error.Message);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                ShowProblem($"\"{Path.GetFileName(path)}\" could not be read: {error.Message}");
            }
        }
    }

    private void Remove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The remove button's Tag carries the row it belongs to.
        if ((sender as System.Windows.FrameworkElement)?.Tag is AttachmentRow row)
            _files.Remove(row);
        ShowProblem(null);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // A quiet or finished window closes without a check.
        if (_quiet || IsDone)
            return;
        if (_busy)
        {
            // Closing is refused while a report is being sent.
            e.Cancel = true; // not while the report is going over
            return;
        }
        // Asks only when a title or body was written and LicenseTheme.OnAScreen holds; the default
        // is No, and anything but Yes keeps the window open.
        if (TitleBox.Text.Trim().Length > 0 || BodyBox.Text.Trim().Length > 0)
            if (LicenseTheme.OnAScreen(this) &&
                System.Windows.MessageBox.Show(this, "Close without sending? What you wrote is not kept.",
                    Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                    System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                e.Cancel = true;
    }
}
