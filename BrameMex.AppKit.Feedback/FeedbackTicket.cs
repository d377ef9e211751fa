using System.Text.Json.Serialization;

namespace BrameMex.AppKit.Feedback;

/// <summary>One of this PC's reports as the service lists it.</summary>
public sealed class FeedbackTicket
{
    public string Ticket { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Program { get; set; } = "";
    public string? Version { get; set; }
    public string Status { get; set; } = "";
    /// <summary>The service's own wording for the status, when it gives one.</summary>
    [JsonPropertyName("statusLabel")]
    public string? ServerLabel { get; set; }
    public string? FixedIn { get; set; }
    public string SubmittedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public string? StatusUrl { get; set; }
    /// <summary>The question the service waits on the user to answer; null when there is none.</summary>
    public TicketQuestion? Question { get; set; }

    /// <summary>The badge's words: the service's own, or the default wording for the status.</summary>
    [JsonIgnore]
    public string StatusLabel => ServerLabel is { Length: > 0 } label ? label : FeedbackStatuses.Label(Status, FixedIn);
}

public sealed record TicketQuestion(int Id, string Text, string AskedAt);
