namespace BrameMex.AppKit.Feedback;

/// <summary>What became of a report: sent with its ticket, saved to the outbox (with the error
/// that kept it from going now), or neither, with the error that refused it.</summary>
public sealed record DeliveryResult(SubmitResult? Sent, string? SavedPath, FeedbackException? Error)
{
    public bool IsSent => Sent is not null;
    public bool IsSaved => SavedPath is not null;
}

public static class FeedbackDelivery
{
    /// <summary>Sends the report and notes its ticket in the sent log. When the service cannot be
    /// reached or answers with a passing fault, the report goes to the outbox to be sent later; a
    /// report the service or the limits refuse is neither sent nor saved.</summary>
    public static async Task<DeliveryResult> SendOrSave(FeedbackClient client, FeedbackReport report,
        FeedbackOutbox outbox, FeedbackSentLog? sentLog, CancellationToken ct = default)
    {
        try
        {
            var sent = await client.Submit(report, ct);
            sentLog?.Add(client.ServerKey, report, sent);
            return new DeliveryResult(sent, null, null);
        }
        catch (FeedbackException e) when (e.IsTransient)
        {
            return new DeliveryResult(null, outbox.Save(report, client.ServerKey, 1, e.Message), e);
        }
        catch (FeedbackException e)
        {
            return new DeliveryResult(null, null, e);
        }
    }
}
