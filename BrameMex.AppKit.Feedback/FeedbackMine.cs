/*
 * Holds a list of tickets with an optional server time, and a ticket's status after an answer.
 */
namespace BrameMex.AppKit.Feedback;

public sealed record FeedbackMine(IReadOnlyList<FeedbackTicket> Items, long? ServerTime);

public sealed record AnswerResult(string Ticket, string Status, string StatusLabel);
