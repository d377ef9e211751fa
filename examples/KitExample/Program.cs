// The kit used from another program: licensing, first start and feedback, called as the kit's own windows
// (BrameMex.AppKit.Wpf: LicenseService, FirstStartWindow, FeedbackService) call them. Run it against the stand-ins in stubs/.
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Licensing;
using BrameMex.AppKit.Setup;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: KitExample NAME EMAIL TITLE");
    return 2;
}
var (name, email, title) = (args[0], args[1], args[2]);

// 1. Licensing: the state, the reminder, and a registration the licence server answers.
using (var licensing = new LicenseManager(new LicenseProgram("Kit Example", "kitexample", "1.0"), new LicenseManagerOptions { Log = Console.WriteLine }))
{
    var start = licensing.Reminder.RecordStart();
    var reminder = licensing.Reminder.Decide(licensing.State, busy: false);
    Console.WriteLine($"licence: {LicenseManager.Describe(licensing.State)}; start {start.Starts}, day {start.Day}");
    Console.WriteLine($"reminder: {(reminder.Show ? "due" : "not due")} ({reminder.Reason}); bar: {licensing.Reminder.ShowsBar(licensing.State)}");
    try
    {
        await licensing.StartRegistration(name, email);
        Console.WriteLine("registration: a code was sent to " + licensing.PendingEmail);
    }
    catch (LicenseException ex)
    {
        Console.WriteLine($"registration refused: {ex.Code}: {ex.Message}");
    }
}

// 2. First start: one check, the .NET this example runs on.
var (channels, source) = DotNetReleases.Best();
var job = new SetupFixAllJob(["dotnet"],
    () => Task.FromResult(new List<SetupItem> { DotNetReleases.Check(Environment.Version, DateTime.Today, channels, source, "Move the example to a current .NET.") }),
    (_, _) => Task.FromResult<string>(null!), Console.WriteLine);
var run = new FirstStartRun("Kit Example", job);
await run.Run();
foreach (var item in job.Items) Console.WriteLine($"check: {item.Title} ({item.StatusLabel})");
foreach (var row in run.Rows) Console.WriteLine($"row: {row.Label}: {row.StateText} {row.Detail}");
Console.WriteLine("first start: " + run.Summary);

// 3. Feedback: one report, sent now or kept in the outbox for later.
var program = new FeedbackProgram("Kit Example", "kitexample", "1.0");
var client = new FeedbackClient(program, log: Console.WriteLine);
var sent = await FeedbackDelivery.SendOrSave(client, FeedbackReport.For(program, "bug", title, "Sent by the kit example."), new FeedbackOutbox(), new FeedbackSentLog());
Console.WriteLine(sent.IsSent ? "feedback: ticket " + sent.Sent!.Ticket : $"feedback: {(sent.IsSaved ? "saved to send later" : "not sent")}: {sent.Error!.Message}");
return 0;
