using System.Text.Json;

namespace BrameMex.AppKit.Feedback;

public sealed partial class FeedbackClient
{
    /// <summary>
    /// Sends a request signed with this PC's identity, registering first if there is none. When
    /// the server no longer knows the client, this PC registers again; when the server says the
    /// time is off, its clock is kept in <see cref="ClockOffset"/>. Either way the request is sent
    /// once more; any other failure is thrown as it came.
    /// </summary>
    private async Task<JsonElement> SendSigned(HttpMethod method, string relative, byte[] body,
        CancellationToken ct, TimeSpan timeout)
    {
        var identity = await EnsureRegistered(ct);
        bool registeredAgain = false, clockSet = false;
        while (true)
        {
            try
            {
                return await SendOnce(method, relative, body, identity, ct, timeout);
            }
            catch (FeedbackException e) when (e.Code == "unknown_client" && !registeredAgain)
            {
                registeredAgain = true;
                identity = await RegisterAgain(identity, ct);
            }
            catch (FeedbackException e) when (e.Code == "stale_timestamp" && e.ServerTime is { } serverTime && !clockSet)
            {
                clockSet = true;
                ClockOffset = serverTime - DateTimeOffset.UtcNow;
                _log($"feedback: this PC's clock is {ClockOffset.TotalSeconds:0} s behind the server's; signing with the server's time");
            }
        }
    }
}
