namespace BrameMex.AppKit.Feedback;

/// <summary>The feedback service answered no, or could not be reached. <see cref="Code"/> is the
/// service's fixed vocabulary; <see cref="Local"/> marks errors raised here, before any request.</summary>
public sealed class FeedbackException : Exception
{
    public FeedbackException(string code, string message, bool local = false, int? httpStatus = null,
        TimeSpan? retryAfter = null, DateTimeOffset? serverTime = null, Exception? inner = null)
        : base(message, inner)
    { Code = code; Local = local; HttpStatus = httpStatus; RetryAfter = retryAfter; ServerTime = serverTime; }
    public string Code { get; }
    public bool Local { get; }
    public int? HttpStatus { get; }
    public TimeSpan? RetryAfter { get; }
    public DateTimeOffset? ServerTime { get; }

    /// <summary>Transient: keep the report and try again later.</summary>
    public bool IsTransient => Code is "network" or "server_error" or "rate_limited" or "stale_timestamp" or "bad_signature" or "unknown_client" or "bad_reply";
}
