namespace BrameMex.AppKit.Feedback;

/// <summary>
/// What is waiting to be sent, without the body.
/// </summary>
public sealed record OutboxItem(string Id, string Server, string Kind, string Title, string Program,
                                DateTimeOffset SavedAt, int Attempts, string LastError, bool Held, bool Sending);

/// <summary>What one pass through the outbox did.</summary>
public sealed class OutboxRound
{
    /// <summary>
    /// Each entry pairs the outbox Id with the report's title and the submit result.
    /// </summary>
    public List<(string Id, string Title, SubmitResult Result)> Sent { get; } = new();
    public int Busy { get; set; }
    public int Held { get; set; }
    public int OtherServer { get; set; }

    /// <summary>
    /// Null when the pass ran to the end; Left counts items still waiting afterwards.
    /// </summary>
    public string? StoppedBecause { get; set; }
    public int Left { get; set; }
}
