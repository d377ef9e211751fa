/*
 * Builds the privacy window's contents in code. An intro line names the host only for a test
 * server, and each section of text about what a report carries becomes a bordered card. The
 * section list comes from Texts and may gain the license section at index 3. When the program has
 * a job-facts sender, the list gets a different lead line, and a job-facts card with a switch goes
 * ahead of the fourth section. Texts, JobFactsText and LicenseSection are public and static, so
 * the wording can be read without a window.
 */
using System.Windows;
using System.Windows.Controls;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>What is sent, and what is not.</summary>
public partial class FeedbackPrivacyWindow : Window
{
    /// <summary>
    /// Text is set once here from the service's client and options. Afterwards only the job-facts
    /// status line changes, through its checkbox.
    /// </summary>
    public FeedbackPrivacyWindow(FeedbackService service)
    {
        // Called before InitializeComponent, so whatever it applies to the window is in place
        // before the markup's content is built.
        FeedbackTheme.Prepare(this);
        InitializeComponent();

        // Limits cached from the server win. Without them, the contract values supply the
        // attachment count and total size quoted in the section on what you choose to add.
        var limits = service.Client.CachedLimits ?? FeedbackLimits.Contract;
        var host = service.Client.Server.Host;
        // Only a test server has its host shown; a normal copy gets a fixed sentence.
        Intro.Text = FeedbackPaths.IsTestServer
            ? "This copy is set to send to " + host + ", a test server (BRAMEMEX_FEEDBACK_URL)."
            : "Feedback goes to BrameMex at www.bramemex.org, and only when you send it.";

        // One section for each thing that can travel with a report.
        var sections = Texts(service.Options.LogLines, limits).ToList();
        // ToList above makes a mutable copy, so this Insert and the lead-line replacement below
        // can change it. The license section is added only when reports carry the license and the
        // client has a license provider.
        if (FeedbackLicense.SendWithReports && service.Client.LicenseProvider is not null)
        {
            // Texts returns eight sections, so Math.Min yields 3 and the license lands fourth,
            // after what you choose to add and before how it travels. Min only keeps Insert in
            // range for a shorter list.
            sections.Insert(Math.Min(3, sections.Count), LicenseSection);
        }

        var jobFacts = service.Options.JobFacts;
        // With job facts, the lead section keeps only its last line, the one on showing the report
        // before it goes. WhenSentWithJobFacts replaces the line about what is sent in the
        // background.
        if (jobFacts is not null)
        {
            // The lead line also names the job facts.
            sections[0] = (sections[0].Title,
                [WhenSentWithJobFacts, sections[0].Lines[^1]]);
        }

        var index = 0;
        foreach (var (title, lines) in sections)
        {
            // The && short-circuits, so index++ runs only when there are job facts and reads 3 on
            // the fourth pass, which puts the card just before the fourth section. With the
            // license inserted that section is the license card; without it, it is how it travels.
            if (jobFacts is not null && index++ == 3)
            {
                // The job-facts section goes before the fourth section.
                Sections.Children.Add(JobFactsCard(jobFacts));
            }

            var card = new Border { Padding = new Thickness(16, 12, 16, 14) };
            // A resource reference rather than a fixed style, so the card follows whatever the
            // Card key resolves to, including later replacements.
            card.SetResourceReference(StyleProperty, "Card");
            var body = new StackPanel();

            body.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });

            // Each line is its own wrapping TextBlock with 6 units above it, so the paragraphs of
            // a section stay apart.
            foreach (var line in lines)
            {
                var text = new TextBlock
                {
                    Text = line,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                };
                // Body text takes the Ink2 brush by reference, apart from the title's default
                // colour.
                text.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
                body.Children.Add(text);
            }

            card.Child = body;
            Sections.Children.Add(card);
        }
    }

    /// <summary>The lead line of the reports section when job facts can be shared.</summary>
    public const string WhenSentWithJobFacts =
        "Only when you press Send in the feedback window, or when a report you saved goes out from the " +
        "outbox. The one exception is facts about each job, below, and only after you turn them on. " +
        "There are no usage counts, no crash reports, and nothing about what is in your files.";

    /// <summary>
    /// The job-facts wording: the title, then the sender's own description as the first line, then
    /// fixed lines on what is never sent, how facts travel and where they wait.
    /// </summary>
    public static (string Title, string[] Lines) JobFactsText(string what) => (
        "Facts about each job, only if you turn them on",
        [
            what,
            "Never sent: the names of discs or tapes, names you typed, file and folder paths, your " +
            "Windows user name, or serial numbers. No picture, sound or file content.",
            "They go over HTTPS to www.bramemex.org a few seconds after each job, signed with this PC's " +
            "key as reports are. BrameMex keeps each record at most 7 days: a program on BrameMex's " +
            "own server sums them up each night, and only the totals stay.",
            "Until they are sent they wait in %LOCALAPPDATA%\\BrameMex\\Feedback\\job facts. Turning this " +
            "off deletes the ones waiting there.",
        ]);

    /// <summary>The job-facts section, with its switch.</summary>
    private static Border JobFactsCard(JobFactsSender jobFacts)
    {
        // Built like the section cards, but the switch and its status line sit between the title
        // and the text lines.
        var (title, lines) = JobFactsText(jobFacts.What);
        var card = new Border { Padding = new Thickness(16, 12, 16, 14) };
        card.SetResourceReference(StyleProperty, "Card");
        var body = new StackPanel();

        body.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        // Starts from the sender's current Sharing value.
        var box = new System.Windows.Controls.CheckBox
        {
            Content = "Share facts about each job with BrameMex",
            IsChecked = jobFacts.Sharing,
            Margin = new Thickness(0, 8, 0, 0),
            Name = "JobFactsBox",
        };
        // Indented 24 units so it sits under the checkbox label rather than under its box, in a
        // smaller font with the Ink3 brush.
        var status = new TextBlock
        {
            Text = jobFacts.StatusText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24, 2, 0, 0),
            FontSize = 12,
        };
        status.SetResourceReference(TextBlock.ForegroundProperty, "Ink3");
        // Click fires when the user toggles the box, not for the IsChecked value set above, so
        // opening the window never changes the setting.
        box.Click += (_, _) =>
        {
            // Comparing with true maps both unchecked and null to false.
            jobFacts.Sharing = box.IsChecked == true;
            // Read again after the setter, so the line shows what the sender reports once sharing
            // has changed.
            status.Text = jobFacts.StatusText;
        };
        body.Children.Add(box);
        body.Children.Add(status);

        foreach (var line in lines)
        {
            var text = new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
            body.Children.Add(text);
        }

        card.Child = body;
        return card;
    }

    /// <summary>
    /// The sections, each a title and what is in it.
    /// </summary>
    public static IReadOnlyList<(string Title, string[] Lines)> Texts(int logLines, FeedbackLimits limits) =>
    [
        ("When something is sent",
        [
            "Only when you press Send in the feedback window, or when a report you saved goes out from " +
            "the outbox. In the background the programs send only the install count, and only if you said " +
            "yes to it (below): no crash reports, nothing about your files.",
            "Show exactly what will be sent, in the feedback window, shows the whole report before it goes.",
        ]),
        ("What every report holds",
        [
            "The kind, the title and the description you wrote; the program's name, version and build; " +
            "the time on this PC when you wrote it; and how many times it has been tried. BrameMex needs " +
            "these to know which program and which version a report is about.",
        ]),
        ("What you choose to add",
        [
            "Your email address, if you would like an answer by email, and whether BrameMex may " +
            "email you about the report.",

            "System details, ticked unless you untick them: the Windows and .NET versions, the " +
            "processor, the amount of memory, the graphics card with its driver version, and the " +
            "screen size and scale. Problems often depend on these. They are read from this PC only " +
            "when the box is ticked.",

            "The program's log, not ticked unless you tick it: the last " + logLines +
            " lines, which show what the program did just before a problem. Your user folder is written " +
            "as %\u2060USERPROFILE\u2060%, so your Windows user name is not in it.",

            "Pictures and files: up to " + limits.MaxAttachments + " files, " +
            FeedbackClient.Size(limits.MaxAttachmentBytes) + " together, PNG or JPEG pictures or plain " +
            "text. Pictures of the program's windows are taken only when you press the button for them.",
        ]),
        ("How it travels",
        [
            "Over HTTPS to www.bramemex.org. The first report from this PC gets a key from the site, " +
            "which every BrameMex program on this PC then uses. Each report is signed with it, so it " +
            "cannot be changed on the way or sent a second time by someone else.",

            "The key is kept in %APPDATA%\\BrameMex\\Feedback\\client.json, protected by Windows so " +
            "that only your Windows account can read it. It tells BrameMex which reports came from " +
            "the same PC; it holds no name and there is no account or sign-in.",
        ]),
        ("Counting this install, only if you say yes",
        [
            "The first start asks whether BrameMex may count this install, with Yes and No and no " +
            "answer chosen for you. Your answer covers every BrameMex program on this computer, and " +
            "Feedback > Count this install changes it.",

            "With a yes, each BrameMex program tells www.bramemex.org once a day that it is in use: " +
            "a random number made for this computer, kept in %APPDATA%\\BrameMex\\install.json, the " +
            "program's name and version, and the operating system with its version. The site keeps the " +
            "internet address the count came from and the country it belongs to. Changing the answer to " +
            "no removes the program's count from the site.",
        ]),
        ("Who sees it",
        [
            "BrameMex, on the site's staff pages. Every report is checked automatically for attack " +
            "code and hidden text first, and staff may use automated tools, which can include AI, to " +
            "help read the reports they have approved. Each report has a status page whose address " +
            "only you get. It shows the title, the status and BrameMex's replies, never your email " +
            "address, the system details, the log or the pictures.",
        ]),
        ("Reports that could not be sent",
        [
            "When the site does not answer, the report waits on this PC in " +
            "%LOCALAPPDATA%\\BrameMex\\Feedback\\outbox and goes the next time a BrameMex program " +
            "starts, or when you press Send them now in My feedback. It is deleted from this PC once " +
            "the site has given it a ticket number.",
        ]),
        ("Removing it",
        [
            "To make this PC forget its key and its list of sent reports, delete the folders " +
            "%APPDATA%\\BrameMex\\Feedback and %LOCALAPPDATA%\\BrameMex\\Feedback. To have a report " +
            "removed from the site, send a new report with its ticket number and ask.",
        ]),
    ];

    /// <summary>
    /// The section on the license, shown when the license is sent with reports.
    /// </summary>
    public static (string Title, string[] Lines) LicenseSection { get; } = (
        "Your license, when this copy is registered",
        [
            "My license, ticked unless you untick it: the license file, with the name and e-mail " +
            "address it was registered with and its level. BrameMex sees that the report comes from a " +
            "registered copy. The file is kept with the report.",
        ]);

    /// <summary>
    /// Only closes the window; the job-facts switch has already written its setting at each click.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
