// A snapshot of the feedback state: where reports go, whether any wait on this PC,
// and what the last send said.
namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>
/// Outbox and OutboxOtherServers count reports waiting on this PC; LastAt is null before any send.
/// </summary>
public sealed record FeedbackStatusInfo(
    string Server,
    bool TestServer,
    bool Registered,
    int Outbox,
    int OutboxOtherServers,
    bool Sending,
    string LastResult,
    string LastTicket,
    DateTimeOffset? LastAt
);
