namespace BrameMex.AppKit.Feedback;

/// <summary>This client's tickets at one server, as last read. <see cref="FullAt"/> records when a
/// request for all of them was last answered in full.</summary>
public sealed class TicketCacheEntry
{
    public string Server { get; set; } = "";
    public List<FeedbackTicket> Items { get; set; } = new();
    /// <summary>
    /// The service's time as last reported, kept alongside the items so a later read can ask only
    /// for changes since then.
    /// </summary>
    public long? ServerTime { get; set; }
    /// <summary>
    /// Null means no request for all tickets has been answered in full yet.
    /// </summary>
    public string? FullAt { get; set; }

    /// <summary>The tickets that changed the last time this was read.</summary>
    public List<string> Changed { get; set; } = new();
}

/// <summary>The tickets asked about, which of them changed, and whether the service was asked.</summary>
public sealed record TicketCheck(IReadOnlyList<FeedbackTicket> Items, IReadOnlyList<string> NewlyChanged, bool AskedService, bool UsedSince);
