namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>A report waiting on this PC, as My feedback lists it.</summary>
public sealed class OutboxRow
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public bool Held { get; init; }
    public string Meta { get; init; } = "";
}
