namespace BrameMex.AppKit.Feedback;

/// <summary>The ten statuses most maintainers actually need. The list is open. Anything the badge does not
/// recognise is shown as written, so a server that is newer than this library never hides one.</summary>
public static class FeedbackStatuses
{
    /// <summary>
    /// The known statuses in order; Label and Tone fall back for anything outside this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
        { "new", "seen", "needs-info", "planned", "parked", "in-progress", "fixed", "wont-fix", "duplicate", "closed" };

    /// <summary>The headline in the book, and the default wording for the badge.</summary>
    public static string Label(string status, string? fixedIn = null) => status switch
    {
        "new" => "Received",
        "seen" => "Seen",
        "needs-info" => "We have a question for you",
        "planned" => "Planned",
        "parked" => "Parked: not now, kept on the list",
        "in-progress" => "Being worked on",
        "fixed" => fixedIn is { Length: > 0 } ? "Fixed in " + fixedIn : "Fixed",
        "wont-fix" => "Declined",
        "duplicate" => "Duplicate",
        "closed" => "Closed",
        _ => status
    };

    /// <summary>What the colour in the badge means. <c>active</c>: we are on it; <c>question</c>: we need
    /// you; <c>done</c>: fixed; <c>closed</c>: we will not do it; <c>waiting</c> for anything else.</summary>
    public static string Tone(string status) => status switch
    {
        "planned" or "in-progress" => "active",
        "needs-info" => "question",
        "fixed" => "done",
        "wont-fix" or "duplicate" or "closed" => "closed",
        _ => "waiting"
    };
}
