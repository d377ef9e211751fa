using System.Text.Json.Nodes;
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Setup;
using Xunit;

namespace BrameMex.Tests.Feedback;

/// <summary>The feedback library's jobs, through its own classes, against the feedback server stand-in.</summary>
public sealed class FeedbackJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each gets its own server, port and data
    /// folders, and Dispose puts the environment variables back.
    /// </summary>
    private readonly FeedbackTestEnv _env = new();

    public void Dispose() => _env.Dispose();

    [Fact]
    public async Task AReportWithAPicture_GetsATicket_AndIsInTheSentLog()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        var report = FeedbackTestEnv.Report();
        report.Attachments.Add(FeedbackAttachment.FromBytes("window.png", FeedbackTestEnv.Png));
        var sentLog = new FeedbackSentLog();

        // The server is up, so the report is submitted, not saved to the outbox.
        var result = await FeedbackDelivery.SendOrSave(client, report, new FeedbackOutbox(), sentLog);

        Assert.True(result.IsSent);
        var ticket = result.Sent!.Ticket;
        // The sent log files the ticket under the client's server key.
        Assert.Equal(ticket, Assert.Single(sentLog.For(client.ServerKey)).Ticket);
        var file = _env.Ticket(ticket)["report"]!["attachments"]![0]!;
        Assert.Equal("window.png", (string?)file["name"]);
        // The picture travels as base64, and the server must keep it byte for byte.
        Assert.Equal(FeedbackTestEnv.Png, Convert.FromBase64String((string)file["dataBase64"]!));
    }

    [Fact]
    public async Task WithTheServerStopped_TheReportIsSaved_AndTheNextRoundSendsIt()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        var outbox = new FeedbackOutbox();
        var sentLog = new FeedbackSentLog();
        // With the server stopped, the send fails with a "network" error and the report is saved.
        _env.StopServer();

        var result = await FeedbackDelivery.SendOrSave(client, FeedbackTestEnv.Report(), outbox, sentLog);

        Assert.True(result.IsSaved);
        Assert.Equal("network", result.Error!.Code);
        var waiting = Assert.Single(outbox.List(client.ServerKey));
        // The waiting item's id is the saved path returned. Its first attempt is counted, and it
        // is not held, so a later round will try it again.
        Assert.Equal((result.SavedPath, 1, false), (waiting.Id, waiting.Attempts, waiting.Held));

        _env.StartServer();
        // Once the server is back, a round sends the waiting report, empties the outbox and adds
        // the ticket to the sent log.
        var round = await outbox.SendAll(client, sentLog);

        var (_, title, sent) = Assert.Single(round.Sent);
        Assert.Equal("The window stays grey", title);
        Assert.Empty(outbox.List());
        Assert.Equal(sent.Ticket, Assert.Single(sentLog.For(client.ServerKey)).Ticket);
        // The server sees attempt 2: the failed send plus this one.
        Assert.Equal(2, (int)_env.Ticket(sent.Ticket)["report"]!["outboxAttempt"]!);
    }

    [Fact]
    public async Task AReportOverTheSizeLimit_IsRefusedBeforeSending()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        var report = FeedbackTestEnv.Report();
        // A body of MaxBodyBytes characters is expected to be refused as too large.
        report.Body = new string('x', FeedbackLimits.Contract.MaxBodyBytes);
        var outbox = new FeedbackOutbox();

        var result = await FeedbackDelivery.SendOrSave(client, report, outbox, new FeedbackSentLog());

        // A refusal is neither sent nor saved: the server gets no ticket and the outbox stays
        // empty, unlike the network failure above.
        Assert.False(result.IsSent || result.IsSaved);
        Assert.Equal("too_large", result.Error!.Code);
        Assert.Empty(_env.Server["tickets"]!.AsObject());
        Assert.Empty(outbox.List());
    }

    [Fact]
    public async Task TicketCheck_ShowsTheStatusAndQuestionTheServerSet_AndTheAnswerReachesIt()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        var ticket = (await client.Submit(FeedbackTestEnv.Report())).Ticket;
        var tickets = new FeedbackTickets(client);
        // A fresh ticket checks as "new".
        Assert.Equal("new", Assert.Single((await tickets.Check()).Items).Status);

        await _env.Staff(ticket, new JsonObject { ["status"] = "needs-info", ["question"] = "Which file was it?" });
        var check = await tickets.Check();

        // The second check reports changes since the last one and lists this ticket as newly
        // changed.
        Assert.True(check.UsedSince);
        Assert.Equal(ticket, Assert.Single(check.NewlyChanged));
        var item = Assert.Single(check.Items);
        Assert.Equal(("needs-info", "We have a question for you", "Which file was it?"), (item.Status, item.StatusLabel, item.Question?.Text));
        // The open question makes one ticket need attention.
        Assert.Equal(1, tickets.Attention);

        // After the answer, the server keeps it and drops the question; the cached ticket loses
        // its question and attention falls to 0.
        await tickets.Answer(ticket, "A video from my camera.");

        var kept = _env.Ticket(ticket);
        Assert.Equal("A video from my camera.", (string?)kept["answers"]![0]!["answer"]);
        Assert.Null(kept["question"]);
        Assert.Null(Assert.Single(tickets.Cached).Question);
        Assert.Equal(0, tickets.Attention);
    }

    [Fact]
    public async Task InstallCheckIn_RecordsTheInstall_AndForgetsIt()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        // With the answer set to yes, a run records this install under the program id and install
        // id, with its version and OS.
        InstallCount.Enable(false);
        InstallCount.SetAnswer(true);

        await InstallCheckIn.Run(client);

        Assert.Equal("checked in", InstallCheckIn.LastResult);
        var counted = _env.Server["checkins"]![$"test-program/{InstallCount.InstallId}"]!;
        Assert.Equal(("1.0", InstallCount.System().Os), ((string?)counted["version"], (string?)counted["os"]));

        // Changing the answer to no makes the next run remove the record from the server.
        InstallCount.SetAnswer(false);
        await InstallCheckIn.Run(client);

        Assert.Equal("count removed", InstallCheckIn.LastResult);
        Assert.Empty(_env.Server["checkins"]!.AsObject());
    }

    [Fact]
    public async Task JobFactsSender_SendsWhatIsQueued()
    {
        var sender = new JobFactsSender(new FeedbackClient(FeedbackTestEnv.Program), "test-program", "How long each job took.");
        sender.Sharing = true;
        // The facts are written as lines straight into the sender's outbox file, as if queued
        // earlier.
        string[] facts = ["{\"job\":1,\"seconds\":12}", "{\"job\":2,\"seconds\":30}"];
        File.WriteAllLines(sender.OutboxFile, facts);

        // SendNow returns the number sent. The queue ends empty, and the server keeps each
        // record's JSON text unchanged under the program id.
        Assert.Equal(2, await sender.SendNow());

        Assert.Equal(0, sender.Waiting);
        var jobs = _env.Server["jobs"]!.AsArray();
        Assert.Equal(facts, jobs.Select(j => j!["record"]!.ToJsonString()));
        Assert.All(jobs, j => Assert.Equal("test-program", (string?)j!["programId"]));
    }
}
