using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Wpf.Licensing;

namespace BrameMex.AppKit.Wpf.Feedback;

public interface IFeedbackGate
{
    bool Allows(string what);
    Window ShowLocked(string what);
}

/// <summary>
/// Lists the reports this PC has sent, each linked to its status page. It
/// also shows the outbox of reports not sent yet. Where a question waits on
/// a report, it shows the box and the files to answer it.
/// </summary>
public partial class MyFeedbackWindow : Window
{
    const string NothingSent = "No reports have been sent from this PC yet. Use the Feedback menu to send one.";

    readonly FeedbackService _svc;
    readonly EventHandler _changed;
    bool _refreshing;
    bool _shownTickets;
    List<TicketRow> _tickets = new();

    public MyFeedbackWindow(FeedbackService service)
    {
        _svc = service;
        FeedbackTheme.Prepare(this);
        InitializeComponent();
        // The handler is kept in a field so the same delegate can be unsubscribed on close;
        // otherwise the service would keep this window alive. BeginInvoke moves the reload onto
        // the window's dispatcher, since Changed may be raised from another thread.
        _changed = (_, _) => Dispatcher.BeginInvoke(LoadOutbox);
        _svc.Changed += _changed;
        Closed += (_, _) =>
        {
            _svc.Changed -= _changed;
            // The changed marks are cleared only when tickets were shown
            // and the window was on a screen.
            if (_shownTickets && LicenseTheme.OnAScreen(this))
                _svc.Tickets.ClearChanged();
            // The menus are refreshed after closing, so that the changed marks, cleared or not,
            // are shown there too.
            _svc.RefreshMenus();
        };
        Loaded += async (_, _) => await Refresh();
    }

    /// <summary>
    /// The limits the client last cached, else the contract's.
    /// </summary>
    FeedbackLimits Limits => _svc.Client.CachedLimits ?? FeedbackLimits.Contract;

    /// <summary>
    /// Re-reads the outbox and the site and redraws. Runs when the window
    /// opens and from its Refresh button. A call made while a refresh is
    /// running returns at once.
    /// </summary>
    public async Task Refresh(bool full = false)
    {
        // Everything here runs on the UI thread, so a plain flag is enough. A second call that
        // comes while the first is awaiting the site returns at once instead of queueing.
        if (_refreshing) return;
        _refreshing = true;
        RefreshButton.IsEnabled = false;
        try
        {
            LoadOutbox();
            var sent = _svc.SentLog.For(_svc.Client.ServerKey);
            if (!_svc.Client.IsRegistered)
            {
                ShowTickets(new List<TicketRow>(), NothingSent);
                StatusText.Text = "";
                return;
            }
            // The list from the last check is shown first. It is kept if
            // the site cannot be reached.
            var cached = _svc.Tickets.Cached;
            // The cached list is drawn only when nothing is on screen yet, so a Refresh press does
            // not redraw the rows that are already shown with older data.
            if (cached.Count > 0 && _tickets.Count == 0)
                ShowTickets(Rows(cached, sent), NothingSent);
            StatusText.Text = $"Asking {_svc.Client.Server.Host}...";
            try
            {
                var check = await _svc.CheckTickets(full);
                ShowTickets(Rows(check.Items, sent), NothingSent);
                StatusText.Text = $"Updated at {DateTime.Now:HH:mm}";
            }
            catch (FeedbackException e)
            {
                if (cached.Count > 0)
                {
                    ShowTickets(Rows(cached, sent), NothingSent);
                    StatusText.Text = e.Message + " The status shown is from the last check.";
                }
                else
                {
                    // The site has never answered for this PC. What this
                    // PC sent is shown, with its status page.
                    var list = sent.Select(s => new TicketRow
                    {
                        Ticket = s.Ticket, Title = s.Title, StatusLabel = "Not checked",
                        Tone = "closed", StatusUrl = s.StatusUrl,
                        Meta = $"{FeedbackKinds.Short(s.Kind)}, {s.Program}, sent {When(s.SentAt)}",
                    }).ToList();
                    ShowTickets(list, "The status of your reports could not be read just now.");
                    StatusText.Text = e.Message;
                }
            }
        }
        finally
        {
            _refreshing = false;
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A summary of what the window shows, for checks from outside.
    /// </summary>
    public object Describe() => new
    {
        Rows = OutboxList.Items.Count,
        Tickets = _tickets.Select(t => new
        {
            t.Ticket, t.StatusLabel, t.IsChanged, t.VersionLine,
            Question = t.QuestionText, t.AnswerMessage,
        }),
        Message = StatusText.Text,
    };

    /// <summary>
    /// A ticket's row as it is shown, or null.
    /// </summary>
    public TicketRow? Row(string ticket) => _tickets.FirstOrDefault(t => t.Ticket == ticket);

    List<TicketRow> Rows(IReadOnlyList<FeedbackTicket> items, IReadOnlyList<SentTicket> sent)
    {
        var changed = _svc.Tickets.Changed.ToHashSet();
        return items.Select(t => Row(t,
            sent.FirstOrDefault(s => s.Ticket == t.Ticket)?.StatusUrl,
            changed.Contains(t.Ticket))).ToList();
    }

    /// <summary>
    /// QuestionId is 0 when there is no question. That value is compared when an answer is carried
    /// over to a fresh list.
    /// </summary>
    TicketRow Row(FeedbackTicket t, string? localUrl, bool changed) => new()
    {
        Ticket = t.Ticket, Title = t.Title,
        StatusLabel = t.StatusLabel,
        Tone = FeedbackStatuses.Tone(t.Status),
        // The site's link first, else the one recorded at sending.
        StatusUrl = t.StatusUrl ?? localUrl,
        IsChanged = changed,
        VersionLine = FeedbackVersions.FixedLine(t, _svc.Options.Program),
        QuestionText = t.Question?.Text,
        QuestionId = t.Question?.Id ?? 0,
        QuestionHeader = t.Question != null ? $"BrameMex asks, {When(t.Question.AskedAt)}" : "",
        Meta = $"{FeedbackKinds.Short(t.Kind)}, {t.Program}, sent {When(t.SubmittedAt)}"
            + (!string.IsNullOrEmpty(t.Version) ? $" from version {t.Version}" : "")
            + (t.UpdatedAt.Length > 0 && t.UpdatedAt != t.SubmittedAt ? $", updated {When(t.UpdatedAt)}" : ""),
    };

    void ShowTickets(List<TicketRow> rows, string emptyText)
    {
        // An answer being written for the same question is carried over
        // to the fresh list, with its files and its message.
        foreach (var row in rows)
        {
            var old = _tickets.FirstOrDefault(o => o.Ticket == row.Ticket);
            // An answer in progress is carried over only when the question id is the same. A new
            // question on the same ticket starts with an empty box and no files.
            if (old != null && row.HasQuestion && old.QuestionId == row.QuestionId)
            {
                row.AnswerText = old.AnswerText;
                foreach (var f in old.Files)
                    row.Files.Add(new AnswerFileRow(row, f.Attachment));
                row.AnswerMessage = old.AnswerMessage;
            }
        }
        _tickets = rows;
        // Remembers whether any tickets were shown, for clearing the
        // changed marks on close.
        _shownTickets |= rows.Count > 0;
        TicketList.ItemsSource = rows;
        EmptyText.Text = emptyText;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Scroller.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void LoadOutbox()
    {
        var items = _svc.Outbox.List(_svc.Client.ServerKey);
        OutboxList.ItemsSource = items.Select(i => new OutboxRow
        {
            Id = i.Id, Title = i.Title, Held = i.Held,
            Meta = FeedbackKinds.Short(i.Kind) + ", " + i.Program + ", saved " + When(i.SavedAt.ToString("o"))
                   + (i.Sending ? "; being sent now" : "")
                   + (i.Attempts > 0 ? $"; tried {i.Attempts} {(i.Attempts == 1 ? "time" : "times")}" : "")
                   + (i.Held ? "; held, the site refused it: " + i.LastError
                      : i.LastError != null ? "; last answer: " + i.LastError : ""),
        }).ToList();
        // An empty list is hidden so that its padding leaves no gap.
        OutboxList.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OutboxText.Text = items.Count switch
        {
            0 => "Nothing is waiting. A report that cannot be sent at once waits here and goes the next time a BrameMex program starts.",
            1 => "1 report is on this PC, not sent yet.",
            _ => $"{items.Count} reports are on this PC, not sent yet.",
        };
        // Sending is not offered while the service is already sending, or when nothing is waiting.
        SendNowButton.IsEnabled = items.Count > 0 && !_svc.Sending;
    }

    /// <summary>
    /// A time with no offset is read as UTC and shown in local time. Text that does not parse is
    /// shown as it stands.
    /// </summary>
    static string When(string iso) => DateTimeOffset.TryParse(iso,
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
        ? d.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
        : iso;

    /// <summary>
    /// Sends the answer written for the question on a ticket and shows the
    /// outcome on its row. If the site says that no question waits any more
    /// or that the ticket is unknown, the question is dropped. On any other
    /// failure the answer stays in the box.
    /// </summary>
    public async Task SendAnswer(TicketRow row)
    {
        // Busy stops a second send of the same answer while the first is still awaiting the site.
        if (row.Busy || !row.HasQuestion) return;
        if (row.AnswerText.Trim().Length == 0)
        {
            row.AnswerMessage = "Write your answer in the box first.";
            return;
        }
        row.Busy = true;
        row.AnswerMessage = $"Sending your answer to {_svc.Client.Server.Host}...";
        try
        {
            var r = await _svc.Tickets.Answer(row.Ticket, row.AnswerText,
                row.Files.Select(f => f.Attachment).ToList());
            // Answered: the question goes off the row, the box and the
            // files are cleared, and the status that came back is shown.
            row.QuestionText = null;
            row.AnswerText = "";
            row.Files.Clear();
            // An empty status in the reply leaves the row's label and tone as they were.
            if (r.Status.Length > 0)
            {
                row.StatusLabel = r.StatusLabel.Length > 0 ? r.StatusLabel : FeedbackStatuses.Label(r.Status);
                row.Tone = FeedbackStatuses.Tone(r.Status);
            }
            row.AnswerMessage = "Your answer was sent. Thank you.";
        }
        catch (FeedbackException e) when (e.Code == "no_question")
        {
            row.QuestionText = null;
            row.AnswerMessage = "No question waits on this report any more, so your answer was not sent.";
        }
        catch (FeedbackException e) when (e.Code == "not_found")
        {
            row.QuestionText = null;
            row.AnswerMessage = "The site does not know this report as one sent from this PC, so your answer was not sent.";
        }
        catch (FeedbackException e)
        {
            // Any other failure leaves the text, files and question in place so the user can
            // resend.
            row.AnswerMessage = e.Message + " Your answer is still in the box; try again later.";
        }
        finally
        {
            row.Busy = false;
        }
    }

    async void AnswerSend_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not TicketRow row) return;
        await SendAnswer(row);
    }

    void AnswerRemove_Click(object sender, RoutedEventArgs e)
    {
        // Files cannot be removed while the answer is being sent, because that list is being read
        // for the upload.
        if ((sender as FrameworkElement)?.Tag is not AnswerFileRow f || !f.Owner.NotBusy) return;
        f.Owner.Files.Remove(f);
    }

    /// <summary>
    /// Picks files to add to a ticket's answer.
    /// </summary>
    void AnswerAdd_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not TicketRow row || row.Busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add a picture or a text file to your answer",
            Filter = "Pictures and text (*.png;*.jpg;*.jpeg;*.txt;*.log)|*.png;*.jpg;*.jpeg;*.txt;*.log|All files (*.*)|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var path in dialog.FileNames) AddAnswerFile(row, path);
    }

    public void AddAnswerFile(TicketRow row, string path)
    {
        var limits = Limits;
        var name = System.IO.Path.GetFileName(path);
        // The count is checked before the file is read, so a full list rejects a file without any
        // disk access.
        if (row.Files.Count >= limits.MaxAttachments)
        {
            row.AnswerMessage = $"At most {limits.MaxAttachments} files can go with an answer.";
            return;
        }
        try
        {
            var info = new System.IO.FileInfo(path);
            // This fixed cap applies before ReadAllBytes and whatever the limits allow. It keeps a
            // very large file from being loaded into memory only to be refused.
            if (info.Length > 50_000_000L)
            {
                row.AnswerMessage = $"\"{name}\" is {FeedbackClient.Size(info.Length)}, too large to send.";
                return;
            }
            var bytes = System.IO.File.ReadAllBytes(path);
            var a = FeedbackAttachment.FromBytes(name, bytes);
            // This is the room left in the byte budget. For example, with a budget of 10,000,000
            // and 7,000,000 already attached, 3,000,000 bytes are left.
            var left = limits.MaxAttachmentBytes - row.Files.Sum(f => f.Attachment.ByteCount);
            if (a.ByteCount > left)
            {
                var fit = a.ContentType != "text/plain"
                    ? FeedbackPictures.Fit(name, bytes, left) : null;
                if (fit == null)
                {
                    row.AnswerMessage = $"\"{name}\" does not fit in what is left of the {FeedbackClient.Size(limits.MaxAttachmentBytes)} for files.";
                    return;
                }
                // The shrunk copy replaces the file under the name Fit returned.
                a = FeedbackAttachment.FromBytes(fit.Value.Name, fit.Value.Bytes);
            }
            row.Files.Add(new AnswerFileRow(row, a));
            row.AnswerMessage = null;
        }
        catch (FeedbackException e) { row.AnswerMessage = e.Message; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            row.AnswerMessage = $"\"{name}\" could not be read: {e.Message}";
        }
    }

    async void SendNow_Click(object sender, RoutedEventArgs e)
    {
        // The button is enabled again by LoadOutbox, which also keeps it off while the service is
        // sending.
        SendNowButton.IsEnabled = false;
        StatusText.Text = $"Sending to {_svc.Client.Server.Host}...";
        try
        {
            // Passing true asks the service to send now. Reports that were sent are returned in
            // Sent, and the reason a round ended early is in StoppedBecause.
            var round = await _svc.SendOutbox(true);
            var text = round.Sent.Count switch
            {
                0 => "Nothing was sent.",
                1 => $"Sent 1 report ({round.Sent[0].Result.Ticket}).",
                _ => $"Sent {round.Sent.Count} reports.",
            };
            if (round.StoppedBecause != null) text += " " + round.StoppedBecause;
            // Refresh writes its own status line, so the send summary is set after it returns, to
            // stay visible.
            await Refresh();
            StatusText.Text = text;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            // The outbox is reloaded after a failure so that the rows and the Send now button show
            // what is left.
            LoadOutbox();
        }
    }

    void Discard_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not OutboxRow row) return;
        if (MessageBox.Show(this, $"Remove \"{row.Title}\" from this PC without sending it?",
                "My feedback", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Discard returns false when another program holds the report for sending. The list is
        // reloaded in either case.
        if (!_svc.Outbox.Discard(row.Id))
            StatusText.Text = "Another BrameMex program is sending it right now.";
        LoadOutbox();
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await Refresh(full: true);

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    void Link_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Hyperlink)?.Tag is not string url || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // Only web links are handed to the shell. Other schemes are ignored.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return;
        // UseShellExecute is needed on .NET to open a URL in the default browser.
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { StatusText.Text = $"The page could not be opened: {ex.Message}"; }
    }
}
