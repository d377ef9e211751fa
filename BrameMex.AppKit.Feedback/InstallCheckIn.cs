using BrameMex.AppKit.Setup;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// Counts this copy in its product's installation count. While the user has agreed, it reports
/// the install's id, its system and its version at most once in <see cref="Every"/>, and sooner
/// after an update. When the user said no, it tells the server once to remove an earlier count.
/// With no answer yet it reports nothing. Run it in the background at the program's start.
/// A report that fails is tried again at the next start. It is skipped for a test copy.
/// </summary>
public static class InstallCheckIn
{
    public static readonly TimeSpan Every = TimeSpan.FromHours(20);
    private static readonly SemaphoreSlim One = new(1, 1);

    /// <summary>What the last run did, for the program's own diagnostics: not enabled, not due,
    /// checked in, count removed, not answered, not counted, or failed. Empty before any run had
    /// started.</summary>
    public static string LastResult { get; private set; } = "";

    public static async Task Run(FeedbackClient client, Action<string>? log = null,
        CancellationToken ct = default)
    {
        if (!InstallCount.Enabled) { LastResult = "not enabled (a test copy)"; return; }
        await One.WaitAsync(ct);
        try {
            var id = client.Program.Id;
            var last = InstallCount.LastCheckIn(id);
            if (InstallCount.Answer == true) {
                // A version change makes a report due at once, even within Every.
                if (last is (var when, var ver) && DateTimeOffset.UtcNow - when < Every
                    && ver == client.Program.Version) {
                    LastResult = "not due";
                    return;
                }
                var (os, osVersion, arch) = InstallCount.System();
                await client.CheckIn(InstallCount.InstallId, os, osVersion, arch,
                    forget: false, ct);
                // The check-in is recorded only after the server call succeeded, so a failure is
                // tried again at the next start.
                InstallCount.NoteCheckIn(id, client.Program.Version);
                LastResult = "checked in";
            } else if (InstallCount.Answer == false) {
                // A refusal is sent only when a count was recorded earlier; clearing the record
                // means it is sent once.
                if (last is not null) {
                    var (os, osVersion, arch) = InstallCount.System();
                    await client.CheckIn(InstallCount.InstallId, os, osVersion, arch,
                        forget: true, ct);
                    InstallCount.NoteCheckIn(id, null);
                    LastResult = "count removed";
                } else LastResult = "not counted";
            } else LastResult = "not answered";
        } catch (Exception e) when (e is not OperationCanceledException) {
            LastResult = "failed: " + e.Message;
            log?.Invoke("feedback: the install count's check-in did not go through (tried again " +
                "at the next start): " + e.Message);
        }
        finally { One.Release(); }
    }
}
