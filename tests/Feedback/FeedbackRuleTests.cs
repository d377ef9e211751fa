using System.Net;
using System.Text;
using BrameMex.AppKit.Feedback;
using Xunit;

namespace BrameMex.Tests.Feedback;

/// <summary>The rules the jobs rest on: signing, passing faults against refusals, the outbox's
/// claims and retries, and the limits.</summary>
public sealed class FeedbackRuleTests : IDisposable
{
    /// <summary>
    /// A fresh server and data folders for each test.
    /// </summary>
    private readonly FeedbackTestEnv _env = new();

    public void Dispose() => _env.Dispose();

    [Fact]
    public async Task AServerThatNoLongerKnowsTheClient_GetsANewRegistration_AndTheReport()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        await client.Submit(FeedbackTestEnv.Report());
        // The client id the store kept after the first registration.
        var first = client.Store.Load(client.ServerKey)!.ClientId;
        _env.StopServer();
        // Deleting the server's folder while it is stopped makes it forget the client. The next
        // submit must register again with a new id, and the ticket must carry that new id.
        Directory.Delete(_env.ServerFolder, recursive: true);
        _env.StartServer();

        var result = await client.Submit(FeedbackTestEnv.Report("Second"));

        var now = client.Store.Load(client.ServerKey)!.ClientId;
        Assert.NotEqual(first, now);
        Assert.Equal(now, (string?)_env.Ticket(result.Ticket)["client"]);
    }

    [Fact]
    public async Task AStaleTimestamp_SetsTheClockOffsetFromTheServersTime_AndTheRequestIsSignedAgain()
    {
        // The server time sent back in the refusal is 100 seconds ahead of the local clock.
        var ahead = DateTimeOffset.UtcNow.AddSeconds(100).ToUnixTimeSeconds();
        var refused = false;
        // Only the first signed request is refused, with 401 "stale_timestamp" and the server
        // time. Unsigned requests and every request after that refusal pass through to the server.
        var client = new FeedbackClient(FeedbackTestEnv.Program, handler: new Interceptor(request =>
        {
            if (refused || !request.Headers.Contains("X-BrameMex-Signature")) return Task.FromResult<HttpResponseMessage?>(null);
            refused = true;
            return Task.FromResult<HttpResponseMessage?>(new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                Content = new StringContent($"{{\"error\":\"stale_timestamp\",\"message\":\"off\",\"serverTime\":{ahead}}}"),
            });
        }));

        var result = await client.Submit(FeedbackTestEnv.Report());

        // The offset should be about 100 seconds, reduced by the time the test takes. The retried,
        // newly signed submit still gets a ticket.
        Assert.InRange(client.ClockOffset.TotalSeconds, 95, 101);
        Assert.NotEmpty(result.Ticket);
    }

    [Fact]
    public async Task ARequestChangedOnTheWay_IsRefused_AndTheReportWaitsInTheOutbox()
    {
        // Replaces "grey" with "gray" in the submit body after the client has signed it, so the
        // signature no longer matches the content.
        var client = new FeedbackClient(FeedbackTestEnv.Program, handler: new Interceptor(async request =>
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/submit"))
            {
                var body = await request.Content!.ReadAsStringAsync();
                request.Content = new StringContent(body.Replace("grey", "gray"), Encoding.UTF8, "application/json");
            }
            return null;
        }));
        var outbox = new FeedbackOutbox();

        // The sent log is optional here.
        var result = await FeedbackDelivery.SendOrSave(client, FeedbackTestEnv.Report(), outbox, null);

        // The changed request is refused as "bad_signature", and the report is saved to wait in
        // the outbox.
        Assert.Equal(("bad_signature", true), (result.Error!.Code, result.IsSaved));
        Assert.Empty(_env.Server["tickets"]!.AsObject());
        Assert.Single(outbox.List());
    }

    [Fact]
    public async Task AnOutboxRound_HoldsARefusedReport_SendsTheRest_AndTriesTheHeldOneOnlyWhenAsked()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        var outbox = new FeedbackOutbox();
        // A title of spaces is refused by the rules; both reports go straight into the outbox
        // without a send.
        var refused = FeedbackTestEnv.Report("   ");
        var held = outbox.Save(refused, client.ServerKey);
        outbox.Save(FeedbackTestEnv.Report(), client.ServerKey);

        // The refusal holds its report with the error text but does not stop the round; the other
        // report is sent.
        var round = await outbox.SendAll(client);

        Assert.Equal((1, 1, null), (round.Sent.Count, round.Held, round.StoppedBecause));
        var item = Assert.Single(outbox.List());
        Assert.Equal((held, true, 1, "Give the report a title."), (item.Id, item.Held, item.Attempts, item.LastError));
        // A plain round skips the held report, so its attempts stay at 1. Only includeHeld tries
        // it again, raising attempts to 2, and it is held again.
        Assert.Equal((1, 1), ((await outbox.SendAll(client)).Held, Assert.Single(outbox.List()).Attempts));
        Assert.Equal((1, 2), ((await outbox.SendAll(client, includeHeld: true)).Held, Assert.Single(outbox.List()).Attempts));
    }

    [Fact]
    public async Task AnOutboxRound_StopsAtAPassingFault_AndKeepsEveryReportWaiting()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        var outbox = new FeedbackOutbox();
        outbox.Save(FeedbackTestEnv.Report("One"), client.ServerKey);
        outbox.Save(FeedbackTestEnv.Report("Two"), client.ServerKey);
        // With the server down, the first report fails with a passing fault and the round stops.
        // The first report counts 1 attempt, the second none, and neither is held.
        _env.StopServer();

        var round = await outbox.SendAll(client);

        Assert.NotNull(round.StoppedBecause);
        Assert.Equal((0, 0, 2), (round.Sent.Count, round.Held, round.Left));
        Assert.Equal([(1, false), (0, false)], outbox.List().Select(i => (i.Attempts, i.Held)));
    }

    [Fact]
    public async Task AReportAnotherInstanceIsSending_IsLeftToIt()
    {
        var client = new FeedbackClient(FeedbackTestEnv.Program);
        var outbox = new FeedbackOutbox();
        var id = outbox.Save(FeedbackTestEnv.Report(), client.ServerKey);
        // Opening the item's file with FileShare.None stands for another instance sending it. The
        // round counts it as busy, List shows it as sending, and Discard refuses it; once the
        // handle is closed, a round sends it.
        var claim = new FileStream(Path.Combine(outbox.Folder, id + ".json"), FileMode.Open, FileAccess.Read, FileShare.None);

        var round = await outbox.SendAll(client);

        Assert.Equal((0, 1), (round.Sent.Count, round.Busy));
        Assert.True(Assert.Single(outbox.List()).Sending);
        Assert.False(outbox.Discard(id));
        claim.Dispose();
        Assert.Single((await outbox.SendAll(client)).Sent);
    }

    [Fact]
    public async Task JobFacts_ThatCouldNotGo_WaitForTheNextTry()
    {
        var sender = new JobFactsSender(new FeedbackClient(FeedbackTestEnv.Program), "test-program", "Facts.");
        sender.Sharing = true;
        // One fact queued while the server is stopped, so the first SendNow sends nothing.
        File.WriteAllLines(sender.OutboxFile, ["{\"job\":1}"]);
        _env.StopServer();

        Assert.Equal(0, await sender.SendNow());
        _env.StartServer();

        // Even with the server back, an immediate SendNow still sends nothing; the fact stays
        // waiting, and the status names the next try time.
        Assert.Equal(0, await sender.SendNow());
        Assert.Equal(1, sender.Waiting);
        Assert.Contains("next try at", sender.StatusText);
    }

    /// <summary>
    /// Each row breaks one rule. CheckAndSerialize must refuse the report locally with the given
    /// code, marked as not passing.
    /// </summary>
    [Theory]
    [InlineData("kind", "bad_request")]
    [InlineData("title", "bad_request")]
    [InlineData("api", "client_too_old")]
    [InlineData("count", "too_large")]
    [InlineData("files", "too_large")]
    [InlineData("damaged", "bad_request")]
    [InlineData("declared", "bad_request")]
    public void AReportOutsideTheLimits_IsRefusedHere(string broken, string code)
    {
        var limits = FeedbackLimits.Contract;
        var report = FeedbackTestEnv.Report();
        var picture = FeedbackAttachment.FromBytes("a.png", FeedbackTestEnv.Png);
        switch (broken)
        {
            case "kind": report.Kind = "wish"; break;
            case "title": report.Title = " "; break;
            // Requiring a client API one above this client's gives "client_too_old".
            case "api": limits.MinClientApi = FeedbackClient.ClientApi + 1; break;
            // Adds the same picture four times to exceed the attachment count.
            case "count": report.Attachments.AddRange([picture, picture, picture, picture]); break;
            // The PNG bytes followed by MaxAttachmentBytes zero bytes: still typed as a picture,
            // but over the size limit by the PNG's length.
            case "files": report.Attachments.Add(FeedbackAttachment.FromBytes("big.png", [.. FeedbackTestEnv.Png, .. new byte[limits.MaxAttachmentBytes]])); break;
            case "damaged": picture.DataBase64 = "not base64!"; report.Attachments.Add(picture); break;
            // The declared type disagrees with what the bytes show.
            case "declared": picture.ContentType = "image/jpeg"; report.Attachments.Add(picture); break;
        }

        var refused = Assert.Throws<FeedbackException>(() => FeedbackClient.CheckAndSerialize(report, limits));

        Assert.Equal(code, refused.Code);
        Assert.False(refused.IsTransient);
    }

    [Theory]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, "image/png")]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0 }, "image/jpeg")]
    [InlineData(new byte[] { 0x68, 0xC3, 0xA9, 0x0D, 0x0A, 0x09 }, "text/plain")]
    [InlineData(new byte[] { 0x68, 0x00, 0x69 }, null)]
    [InlineData(new byte[] { 0x68, 0xC3 }, null)]
    public void AFile_IsTypedByItsBytes_AndItsSizeIsReadFromItsBase64(byte[] bytes, string? type)
    {
        // Sniff types the file from its bytes; rows expecting null are not recognised as any type.
        Assert.Equal(type, FeedbackAttachment.Sniff(bytes));
        // ByteCount is computed from the base64 text. Lengths of 8, 5 and 2 are not multiples of
        // 3, so the padding must be allowed for.
        Assert.Equal(bytes.Length, new FeedbackAttachment { DataBase64 = Convert.ToBase64String(bytes) }.ByteCount);
    }

    [Fact]
    public void TheLogTail_IsTheNewestLogsLastWholeLines_WithTheUsersFolderHidden()
    {
        // Every line holds the user's home folder, so scrubbing can be checked.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folder = Directory.CreateDirectory(Path.Combine(_env.Data, "logs")).FullName;
        File.WriteAllText(Path.Combine(folder, "app-1.log"), "old\n");
        // The older log's write time is set a day back, so app-2.log is the newest.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "app-1.log"), DateTime.UtcNow.AddDays(-1));
        File.WriteAllLines(Path.Combine(folder, "app-2.log"), Enumerable.Range(1, 300).Select(i => $"line {i} {home}/file"));

        var log = LogTail.Newest(folder, "app-*.log")!;
        // A read with a large character limit gives the last 200 of 300 lines, with the home
        // folder shown as %USERPROFILE%. A read capped at 100 characters must still start at a
        // whole line and end at the last line, left unscrubbed.
        var lines = LogTail.Read(log, 200, 40000, scrub: true).Split('\n');
        var short_ = LogTail.Read(log, 200, 100, scrub: false).Split('\n');

        Assert.EndsWith("app-2.log", log);
        Assert.Equal(200, lines.Length);
        Assert.Equal("line 300 %USERPROFILE%/file", lines[^1]);
        Assert.StartsWith("line ", short_[0]);
        Assert.EndsWith($"line 300 {home}/file", string.Join("\n", short_));
    }
}
