namespace BrameMex.AppKit.Licensing;

/// <summary>What someone may enjoy once their program is registered.</summary>
public enum LicenseFeature
{
    /// <summary>Everything the program itself does.</summary>
    ProgramFeatures,

    /// <summary>No reminder bar in the corner and no reminder when the program closes.</summary>
    NoReminder,

    /// <summary>
    /// The Feedback levels run from report to full to priority.
    /// </summary>
    FeedbackReport,

    FeedbackFull,

    FeedbackPriority,

    /// <summary>Early versions of the program.</summary>
    EarlyBuilds,

    /// <summary>Your name in the program's About window and in its title bar.</summary>
    NameInAboutAndTitle
}

/// <summary>The words every License window uses. Keep them in one place so the programs match.</summary>
public static class LicenseTexts
{
    public const string RegisteringIsFree = "Registering is free: your name and e-mail address, then a 6-digit code BrameMex e-mails to you.";

    /// <summary>
    /// This text promises the whole Feedback menu in every program on the PC, so keep it in line
    /// with what registering unlocks.
    /// </summary>
    public const string WhatItGives = "It removes this reminder and opens the whole Feedback menu in every BrameMex program on this PC.";

    public const string Consent =
        "BrameMex LLC may keep my name and e-mail address with my license, with a record of the BrameMex programs and installs that use it, " +
        "to send me the license again when I ask and to show my name in the programs. My e-mail address is used for my license and my feedback, not for advertising.";
}

/// <summary>
/// The license in force for one program, and what it allows. A stored file that does not
/// count for this program gives an unregistered state with the reason (ProblemCode, Problem).
/// </summary>
public sealed class LicenseState
{
    private LicenseState(LicenseTier tier, string? code, string? problem, LicenseFile? file, LicenseCheck? check, bool supporterEnded)
    {
        Tier = tier;
        ProblemCode = code;
        Problem = problem;
        File = file;
        License = check?.License;
        Issuer = check?.Issuer;
        Development = check?.Development ?? false;
        SupporterEnded = supporterEnded;
    }

    /// <summary>No license in force; <paramref name="code"/> and <paramref name="problem"/> say why a stored one is not used.</summary>
    public static LicenseState Unregistered(string? code, string? problem) => new(LicenseTier.Unregistered, code, problem, null, null, false);

    /// <summary>
    /// What a license file gives this program today: it must pass the check against the trust,
    /// cover the program and not be withdrawn. A supporter license whose supporter date has
    /// passed counts as Registered.
    /// </summary>
    public static LicenseState Evaluate(LicenseFile file, LicenseTrust trust, string programId, DateOnly today, HashSet<string>? revokedLicenseIds)
    {
        LicenseCheck check = file.Verify(trust);
        if (!check.Valid || check.License is not { } license)
        {
            return Unregistered(check.Code, check.Problem);
        }
        if (!license.Covers(programId))
        {
            return Unregistered("product", "The license is for other BrameMex programs, not this one.");
        }
        if (revokedLicenseIds?.Contains(license.LicenseId) == true)
        {
            return Unregistered("license_revoked", "BrameMex withdrew this license. Restore it from your e-mail address, or register again.");
        }

        // The supporter date is the last day of the supporter features.
        bool ended = license.Tier == "supporter" && license.SupporterUntil is { } until && today > until;
        LicenseTier tier = license.Tier == "supporter" && !ended ? LicenseTier.Supporter : LicenseTier.Registered;
        return new(tier, null, null, file, check, ended);
    }

    public LicenseTier Tier { get; }
    public string? ProblemCode { get; }
    public string? Problem { get; }
    /// <summary>The file in force; null when no license counts.</summary>
    public LicenseFile? File { get; }
    public LicenseInfo? License { get; }
    public IssuerInfo? Issuer { get; }
    public bool SupporterEnded { get; }
    public bool Development { get; }

    public bool IsRegistered => Tier >= LicenseTier.Registered;

    /// <summary>The tier's name: Unregistered, Registered or Supporter.</summary>
    public string TierLabel => FeatureTable.Label(Tier);

    /// <summary>The license's own label where it has one, else the tier's name.</summary>
    public string Label => License?.Label is { Length: > 0 } label ? label : TierLabel;

    /// <summary>What goes after the program's name in a title bar; empty when there is nothing to add.</summary>
    public string TitleText => Allows(LicenseFeature.NameInAboutAndTitle) && License is { } l ? "Registered to " + l.Name : "";

    /// <summary>What the program's "About" window says about its license.</summary>
    public string AboutText => Allows(LicenseFeature.NameInAboutAndTitle) && License is { } l
        ? "Registered to " + l.Name + (Label == "Registered" ? "" : " (" + Label + ")")
        : "Unregistered";

    public bool Allows(LicenseFeature feature) => FeatureTable.Allows(Tier, feature);
}
