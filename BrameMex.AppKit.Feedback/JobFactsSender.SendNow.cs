namespace BrameMex.AppKit.Feedback;

public sealed partial class JobFactsSender
{
    /// <summary>Sends what waits, one batch after another, and returns how many records went.
    /// Nothing goes while sharing is off, after the server refused this program's facts, or
    /// before the time a failure set. A failure ends the round: a passing one sets the next try,
    /// which waits twice as long after each failure in a row; a refusal marks sharing as revoked.</summary>
    public async Task<int> SendNow()
    {
        await _sending.WaitAsync();
        try
        {
            var sent = 0;
            while (true)
            {
                List<string> batch;
                int failures;
                lock (_gate)
                {
                    if (!_state.Share || _state.Revoked || _state.NotBefore > DateTimeOffset.Now) return sent;
                    batch = Batch(ReadOutbox());
                    failures = _state.Failures;
                }
                if (batch.Count == 0) return sent;
                try
                {
                    await _client().SendJobs(ProgramId, batch);
                }
                catch (FeedbackException e)
                {
                    // A minute after the first failure, doubling up to a day, unless the server said.
                    var wait = e.RetryAfter ?? TimeSpan.FromMinutes(Math.Min(1440, 1 << Math.Min(failures, 11)));
                    if (!e.IsTransient)
                        lock (_gate) _state = _state with { Revoked = true };
                    Remove([], failures + 1, DateTimeOffset.Now + wait);
                    _log($"job facts: {batch.Count} records for {ProgramId} not sent: {e.Message}");
                    if (e.IsTransient) SendSoon(wait + TimeSpan.FromSeconds(1));
                    return sent;
                }
                Remove(batch, 0, null);
                sent += batch.Count;
            }
        }
        finally
        {
            _sending.Release();
        }
    }
}
