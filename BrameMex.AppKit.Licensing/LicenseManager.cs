using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BrameMex.AppKit.Licensing;

/// <summary>
/// One product's membership: the stored license, working in the
/// background, and remembered for the form.
/// </summary>
public sealed partial class LicenseManager : IDisposable
{
    public LicenseManager(LicenseProgram program, LicenseManagerOptions? options = null)
    {
        options ??= new();
        Program = program;
        _clock = options.Clock ?? (() => DateTimeOffset.Now);
        _log = options.Log ?? (static _ => { });
        _trust = options.Trust ?? LicenseTrust.BuiltIn;
        Store = options.Store ?? new LicenseStore();
        Local = options.Local ?? new LicenseLocalState();
        Client = options.Client ?? new LicenseClient(program, log: _log);
        Reminder = new(Local, program.Id, options.Reminder, _clock);
        State = LicenseState.Unregistered(null, null);
        // Not raised during construction: no handler can be attached yet, and State only needs to
        // move off the placeholder set above.
        _ = Reload(raise: false);
    }

    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string> _log;
    private readonly LicenseTrust _trust;

    /// <summary>The program this manager licenses.</summary>
    public LicenseProgram Program { get; }

    // Read from the local state on every call, so the issuers learned by
    // LearnWithdrawnIssuers take effect at once.
    /// <summary>The checker's trust, with the withdrawals the site has sent taken in.</summary>
    public LicenseTrust Trust =>
        WithdrawnIssuersFromSite() is { } w && !w.All(_trust.RevokedIssuers.Contains)
            ? _trust with { RevokedIssuers = new(_trust.RevokedIssuers.Concat(w), StringComparer.Ordinal) }
            : _trust;

    #region Remembered local state

    /// <summary>The issuers the site withdrew on an earlier day, as remembered on this PC.</summary>
    public IReadOnlyList<string> WithdrawnIssuersFromSite() =>
        Local.Read()["revokedIssuers"] is JsonArray list ? list.Select(LicenseLocalState.Text).OfType<string>().ToList() : [];
    /// <summary>The pending registration's e-mail address, for "we e-mail you". Kept for the lifetime of this object; persist it in the owning application if the form spans a restart before the code arrives.</summary>
    public string? PendingEmail { get; private set; }
    public string? PendingMode { get; private set; }
    #endregion

    /// <summary>Where membership is remembered on this PC.</summary>
    public LicenseStore Store { get; }
    public LicenseLocalState Local { get; }
    public LicenseClient Client { get; }
    public ReminderSchedule Reminder { get; }

    /// <summary>The license now in force.</summary>
    public LicenseState State { get; private set; }

    /// <summary>Raised, on the thread that found the change, when this object's state changed. Bind the user interface's context around it; the status check may run on a thread with none.</summary>
    public event EventHandler? Changed;

    #region Properties

    public string InstallId => Local.InstallId;

    /// <summary>Whether the computer's name is sent when this install is reported.</summary>
    public bool SendComputerName
    {
        get => Local.Read()["sendComputerName"] is JsonValue value && value.TryGetValue(out bool send) && send;
        set => _ = Local.Update(root => root["sendComputerName"] = value);
    }

    private DateOnly Today => DateOnly.FromDateTime(_clock().LocalDateTime);
    #endregion

    #region Reading the state

    /// <summary>Read the stored file again, and say what is now in force.</summary>
    public LicenseState Reload() => Reload(raise: true);

    private LicenseState Reload(bool raise)
    {
        LicenseFile? file = Store.Load(out string? unreadable);
        LicenseState next;
        if (file is null)
        {
            next = unreadable is null ? LicenseState.Unregistered(null, null) : LicenseState.Unregistered("unreadable", unreadable);
        }
        else
        {
            // Licenses remembered as withdrawn in the local state go to the evaluation by id, so a
            // license the site withdrew stops counting even though its file still verifies.
            next = LicenseState.Evaluate(file, Trust, Program.Id, Today, (Local.Read()["revoked"] as JsonObject)?.Select(p => p.Key).ToHashSet(StringComparer.Ordinal));
        }

        LicenseState previous;
        // The read of the old state and the write of the new one happen together, so two reloads
        // racing each compare against the state they themselves replaced.
        lock (_gate)
        {
            previous = State;
            State = next;
        }
        // Only a change in tier, problem, file identity (by SameAs) or supporter end counts. A
        // reload that finds the same license raises nothing.
        bool changed = previous.Tier != next.Tier || previous.ProblemCode != next.ProblemCode
            || !(previous.File?.SameAs(next.File) ?? next.File is null) || previous.SupporterEnded != next.SupporterEnded;
        if (raise && changed)
        {
            _log($"license: {Describe(next)}");
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return next;
    }
    private readonly object _gate = new();

    /// <summary>Keep re-reading the license while the program runs: a license entered in Settings, a copy pasted in, or the file replaced by hand takes effect then, without a restart.</summary>
    public void StartWatching()
    {
        // One watcher at most: repeated calls leave the first in place. A failed read is logged
        // rather than thrown out of the watcher's callback.
        _watch ??= Store.Watch(() =>
        {
            try { _ = Reload(); }
            catch (Exception ex) { _log($"license: reading the license after a change failed: {ex.Message}"); }
        });
    }
    public void Dispose()
    {
        _watch?.Dispose();
        // Cleared so that a later StartWatching can start a fresh watcher.
        _watch = null;
    }
    private IDisposable? _watch;
    /// <summary>Say what is in force, for the about box and the health record.</summary>
    public static string Describe(LicenseState s)
    {
        LicenseInfo? l = s.License;
        return l is null
            ? "unregistered" + (s.ProblemCode is null ? "" : $" (stored license not used: {s.ProblemCode})")
            : $"{s.TierLabel.ToLowerInvariant()} (license {l.LicenseId}{(s.Development ? ", development" : "")}{(s.SupporterEnded ? $", support ended {l.SupporterUntil?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}" : "")})";
    }

    #endregion

    #region Registering and restoring

    /// <summary>
    /// Start a registration: the server e-mails a six-digit code. There
    /// is no link in that e-mail, by design.
    /// </summary>
    public async Task StartRegistration(string name, string email, CancellationToken ct = default)
    {
        name = name.Trim();
        email = email.Trim();
        // After trimming, the name must be 1 to 120 characters long.
        if (name.Length == 0 || name.Length > 120)
        {
            throw new LicenseException("bad_request", "Type the name the license should show (up to 120 letters).");
        }

        CheckEmail(email);
        // The consent the user gives by registering, sent with the request.
        await Client.Register(name, email, InstallId, LicenseTexts.Consent, ct);
        // The pending attempt is recorded only after the site took the request. A failed request
        // leaves any earlier attempt as it was.
        PendingEmail = email;
        PendingMode = "register";
        _pendingName = name;
        _log("license: a registration code was asked for");
    }

    /// <summary>Start a restore: the server e-mails a code by which the license can be looked up. This program does not say whether a registration is on file.</summary>
    public async Task StartRestore(string email, CancellationToken ct = default)
    {
        email = email.Trim();
        CheckEmail(email);
        await Client.Restore(email, InstallId, ct);
        PendingEmail = email;
        PendingMode = "restore";
        _pendingName = null;
        _log("license: a restore code was asked for");
    }

    /// <summary>Start over on the e-mail just entered: sends a fresh code.</summary>
    public Task Resend(CancellationToken ct = default)
    {
        return PendingEmail is { } email
            ? PendingMode == "register"
                ? StartRegistration(_pendingName ?? "", email, ct)
                : StartRestore(email, ct)
            : throw new LicenseException("no_pending", "Start again: type your e-mail address first.");
    }

    /// <summary>Forget a pending attempt without touching the stored license.</summary>
    public void CancelPending()
    {
        PendingEmail = null;
        PendingMode = null;
        _pendingName = null;
    }
    private string? _pendingName;

    /// <summary>
    /// Type the six digits, as the e-mail shows them; spaces and dashes
    /// between the digits are forgiven. The license the site sends is
    /// stored and takes effect, and this PC is reported.
    /// </summary>
    public async Task<LicenseState> FinishWithCode(string code, CancellationToken ct = default)
    {
        if (PendingEmail is not { } email)
        {
            throw new LicenseException("no_pending", "Type your e-mail address first; BrameMex then e-mails you a code.");
        }
        // Only the digits are kept, so "12 34-56" becomes "123456".
        code = new string(code.Where(char.IsDigit).ToArray());
        if (code.Length != 6)
        {
            throw new LicenseException("bad_request", "The code has 6 digits. Type it as the e-mail shows it.");
        }
        LicenseFile file = await Client.Verify(email, code, InstallId, ct);
        // The pending attempt is cleared only after the license is stored. If the verify call or
        // the check throws, the user can type the code again.
        LicenseState state = Accept(file, PendingMode == "restore" ? "restored" : "registered");
        CancelPending();
        // The report's result does not affect the outcome. A failed report is retried at a later
        // start.
        _ = await TryActivate(ct);
        return state;
    }

    private static void CheckEmail(string email)
    {
        if (email.Length is > 254 or 0 || !EmailPattern().IsMatch(email))
        {
            throw new LicenseException("bad_request", "That e-mail address does not look complete.");
        }
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();
    #endregion

    #region License files

    /// <summary>Check a license file and store it as the one in force.</summary>
    public LicenseState Accept(LicenseFile file, string how)
    {
        // Checked against Trust, which includes the withdrawn issuers learned from the site.
        LicenseCheck check = file.Verify(Trust);
        if (!check.Valid)
        {
            throw new LicenseException("bad_license", check.Problem ?? "The license did not pass the check.");
        }
        // Saved before the reload below, because Reload reads the stored file. What was saved is
        // what takes effect.
        Store.Save(file);
        // A license accepted afresh clears any withdrawal remembered for it.
        _ = Local.Update(root => (root["revoked"] as JsonObject)?.Remove(check.License!.LicenseId));
        _log($"license: {how}, license {check.License!.LicenseId}");
        return Reload();
    }

    /// <summary>
    /// Load a copy of a license file by hand: check it and, if it is
    /// valid, save and activate it.
    /// </summary>
    public async Task<LicenseState> LoadFile(string path, bool activate = true, CancellationToken ct = default)
    {
        byte[] data;
        try
        {
            // A license is a few kilobytes; a file that is not says
            // so in a sentence rather than after reading all of it.
            var info = new FileInfo(path);
            // A missing file skips the size test. The read below then throws an IOException, which
            // becomes the "could not be read" message.
            if (info.Exists && info.Length > 1_000_000)
            {
                throw new LicenseException("bad_license", "That file is far too large to be a license.");
            }

            data = await File.ReadAllBytesAsync(path, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new LicenseException("bad_license", $"\"{Path.GetFileName(path)}\" could not be read: {ex.Message}");
        }

        LicenseState state = Accept(LicenseFile.Parse(data), "loaded from a file");
        if (activate)
        {
            _ = await TryActivate(ct);
        }
        return state;
    }

    /// <summary>Save a copy of the license in force to a file the caller chose.</summary>
    public void SaveCopy(string path)
    {
        // Falls back to the stored file, so a stored file that did not become the license in force
        // can still be copied out.
        LicenseFile? file = State.File ?? Store.Load(out _);
        if (file is null)
        {
            throw new LicenseException("bad_license", "There is no license on this PC to save.");
        }

        File.WriteAllBytes(path, file.ToBytes());
        _log("license: a copy was saved");
    }

    /// <summary>Take the license off this PC; the program runs with its privileges set aside until a new license is entered or the site is asked.</summary>
    public LicenseState Remove()
    {
        Store.Remove();
        _log("license: removed from this PC");
        // With the file gone, the reload yields an unregistered state and raises Changed.
        return Reload();
    }

    /// <summary>
    /// Ask the site for the license as it stands now, and store it if
    /// the site has one. Returns true when something changed. Running
    /// this on a license that is fine is harmless: the same license
    /// comes back, and SameAs tells the two apart.
    /// </summary>
    public async Task<bool> CheckForUpdate(CancellationToken ct = default)
    {
        LicenseFile file = Store.Load(out _) is { } bytes
            ? bytes
            : throw new LicenseException("bad_license", "There is no license on this PC to update.");
        // The license in hand is read without the withdrawn issuers, so a
        // license whose issuer was withdrawn can still be matched against
        // the reply.
        LicenseCheck mine = file.Verify(Trust with { RevokedIssuers = [] });
        LicenseFile? served = await Client.Refresh(file, ct);
        // A null reply means the site had nothing to send. Either way nothing is stored.
        if (served is null || served.SameAs(file))
        {
            _log("license: refresh, unchanged");
            return false;
        }
        LicenseCheck kept = served.Verify(Trust);
        if (!kept.Valid)
        {
            throw new LicenseException("bad_license", $"The site sent a license this program cannot check: {kept.Problem}");
        }
        // The reply must be the license on this PC, or one for the same
        // e-mail address.
        if (mine.License is { } mi && kept.License!.LicenseId != mi.LicenseId && !string.Equals(kept.License.Email, mi.Email, StringComparison.OrdinalIgnoreCase))
        {
            throw new LicenseException("bad_reply", "The site answered with somebody else's license.");
        }
        _ = Accept(served, "refreshed");
        return true;
    }

    #endregion

    #region The site's word

    /// <summary>
    /// Ask the site which issuers it has withdrawn and remember the answer for
    /// the checker, which is how a signing certificate that was replaced in
    /// public is turned away. Returns what was added (usually nothing).
    /// </summary>
    public async Task<IReadOnlyList<string>> LearnWithdrawnIssuers(CancellationToken ct = default)
    {
        LicensePing ping = await Client.Ping(ct);
        // The update returns the lambda's value. Issuers are only ever added: each must be 1 to 80
        // characters, not yet known, and is taken once even if the reply repeats it.
        List<string> added = Local.Update(root =>
        {
            List<string> have = (root["revokedIssuers"] is JsonArray list ? list.Select(LicenseLocalState.Text).OfType<string>().ToList() : []);
            var fresh = ping.RevokedIssuers.Where(k => k.Length is > 0 and <= 80 && !have.Contains(k, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToList();
            if (fresh.Count > 0)
            {
                root["revokedIssuers"] = new JsonArray([.. have.Concat(fresh).Select(k => (JsonNode?)JsonValue.Create(k))]);
            }
            return fresh;
        });
        if (added.Count > 0)
        {
            _log($"license: the site withdrew issuer {string.Join(", ", added)}");
            // The license is checked again against the new trust.
            _ = Reload();
        }
        return added;
    }

    /// <summary>
    /// Ask the site, at most once a day, how the license stands: learn the
    /// withdrawn issuers, replace a license whose issuer was withdrawn,
    /// remember a withdrawal of the license, and fetch the license again
    /// when its tier or supporter year changed. A failure is set aside for
    /// the next start.
    /// </summary>
    /// <remarks>Turning update checks off silences this too: it too is one connection the distribution site can see.</remarks>
    public async Task<string> StatusIfDue(bool updateChecksOn, CancellationToken ct = default)
    {
        if (!updateChecksOn)
        {
            return "off";
        }
        LicenseFile? file = Store.Load(out _);
        LicenseCheck? mine = file?.Verify(Trust);
        // A license refused only for its withdrawn issuer still goes on, so the check below can
        // try to replace it.
        if (file is null || mine is null || (mine.License is null && mine.Code != "issuer_revoked"))
        {
            return "no license";
        }

        DateTimeOffset now = _clock();
        // The time is stamped before any request goes out, so a check that fails is not tried
        // again for 24 hours. Asked at 10:00 UTC, it is due again at 10:00 UTC the next day.
        if (!Local.Update(root =>
        {
            // The time this PC last asked; a clock set back before it
            // gets a fresh answer.
            const string key = "statusCheckedAt";
            // Read as UTC; due again 24 hours after the last asking.
            if (LicenseLocalState.Text(root[key]) is { } was && DateTimeOffset.TryParse(was, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset when) && now - when < TimeSpan.FromHours(24) && now >= when)
            {
                return false;
            }
            root[key] = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }))
        {
            return "not due";
        }

        try
        {
            // The withdrawn issuers are learned first, so the check below
            // sees them.
            try { _ = await LearnWithdrawnIssuers(ct); }
            catch (LicenseException reminder) { _log($"license: ping failed ({reminder.Code}); the status check goes on"); }
            // Verified again, because the issuers learned just above may now refuse this license.
            mine = file.Verify(Trust);
            if (mine.Code == "issuer_revoked")
            {
                try { return await CheckForUpdate(ct) ? "reissued" : "issuer withdrawn"; }
                catch (LicenseException ex) { _log($"license: the withdrawn issuer's license could not be replaced ({ex.Code})"); return $"issuer withdrawn: {ex.Message}"; }
            }
            if (mine.License is not { } lic)
            {
                return "no license";
            }

            LicenseStatus status = await Client.Status(lic.LicenseId, ct);
            _ = Local.Update(root => root["lastStatus"] = new JsonObject
            {
                ["licenseId"] = lic.LicenseId,
                ["status"] = status.Status,
                ["tier"] = status.Tier,
                ["supporterUntil"] = status.SupporterUntil,
            });
            // The withdrawal is stored with its time, and the reload passes it to the evaluation,
            // which stops the license counting.
            if (status.Status == "revoked")
            {
                _ = Local.Update(root => LicenseLocalState.Section(root, "revoked")[lic.LicenseId] = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
                _log($"license: BrameMex withdrew license {lic.LicenseId}");
                _ = Reload();
                return "revoked";
            }
            // A license the site no longer reports withdrawn is used again.
            if (Local.Update(root => (root["revoked"] as JsonObject)?.Remove(lic.LicenseId) ?? false))
            {
                _ = Reload();
            }
            // When the site reports another tier or supporter year, the
            // license is fetched as it stands now.
            string? has = mine.License.SupporterUntil is { } d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";
            string until = status.SupporterUntil is { Length: >= 10 } ? status.SupporterUntil[..10] : "";
            // The comparison reads as (tier given and different) or (supporter date different).
            return status.Tier is { } a && a != mine.License.Tier || until != has
                ? await CheckForUpdate(ct) ? "changed" : "valid"
                : "valid";
        }
        catch (LicenseException ex)
        {
            _log($"license: the status check failed ({ex.Code})");
            return $"failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Report an installed license to the site, once: while this PC's
    /// report for it has not gone through. Quiet: a failure changes
    /// nothing, and it is tried again at a later start.
    /// </summary>
    public async Task<bool> ActivateIfNeeded(bool networkAllowed, CancellationToken ct = default) =>
        networkAllowed && State.License is { } current && !IsActivated(current.LicenseId)
        ? await TryActivate(ct)
        : false;

    /// <summary>True when this PC's report for that license went through.</summary>
    public bool IsActivated(string licenseId) =>
        (Local.Read()["activated"] as JsonObject)?[licenseId] is JsonObject done && done[Program.Id] is not null;

    /// <summary>Report the license in force for this install and remember it.</summary>
    private async Task<bool> TryActivate(CancellationToken ct)
    {
        // The file and the license are read from the state in force when the call starts.
        LicenseFile? file = State.File;
        LicenseInfo? license = State.License;
        if (file is null || license is null)
        {
            return false;
        }

        try
        {
            await Client.Activate(file, InstallId, SendComputerName ? Environment.MachineName : null, ct);
            _ = Local.Update(root => LicenseLocalState.Section(LicenseLocalState.Section(root, "activated"), license.LicenseId)[Program.Id] = _clock().ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
            _log($"license: reported for this install ({Program.Id})");
            return true;
        }
        catch (LicenseException ex)
        {
            _log($"license: reporting the install failed ({ex.Code}); it is tried again at a later start");
            // Treated like a "revoked" status reply: the withdrawal is remembered with its time
            // and the license is evaluated again.
            if (ex.Code == "revoked_license")
            {
                // The site reports the license withdrawn; remember it.
                _ = Local.Update(root => LicenseLocalState.Section(root, "revoked")[license.LicenseId] = _clock().ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
                _ = Reload();
            }
            return false;
        }
    }
    #endregion
}
