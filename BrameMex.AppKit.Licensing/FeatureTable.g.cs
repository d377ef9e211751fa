using System.Linq;

namespace BrameMex.AppKit.Licensing;

/// <summary>One gated feature: what it is and the lowest tier that
/// unlocks it (From).</summary>
public sealed record FeatureRow(LicenseFeature Feature, string Text, LicenseTier From);

/// <summary>
/// The licensing feature table: which tier unlocks which feature.
/// </summary>
public static class FeatureTable
{
    // The feature table is FROZEN. Application licences are signed blobs
    // that travel out with their programs; a tier/feature binding baked
    // into a v1 licence has to mean the same thing to a v1 program twenty
    // years from now. Changing any row changes what an already-issued
    // licence enables, which AppKit cannot allow. New gates go in table
    // v2 alongside this one; old licences keep v1 semantics forever;
    // clients gate by table version. Do not edit these rows — add to a
    // new table instead.
    public const int Version = 1;
    public static LicenseTier Needs(LicenseFeature feature) =>
        Rows.FirstOrDefault(r => r.Feature == feature)?.From ?? LicenseTier.Supporter;
    public static bool Allows(LicenseTier tier, LicenseFeature feature) => tier >= Needs(feature);

    /// <summary>
    /// Which gate a feedback category falls under.
    /// </summary>
    public static LicenseFeature ForFeedback(string what) => what.Trim().ToLowerInvariant() switch
    {
        "bug" or "problem" or "report" => LicenseFeature.FeedbackReport,
        "privacy" => LicenseFeature.ProgramFeatures,
        _ => LicenseFeature.FeedbackFull,
    };

    public static string Label(LicenseTier tier) => tier switch
    {
        LicenseTier.Registered => "Registered",
        LicenseTier.Supporter => "Supporter",
        _ => "Unregistered",
    };

    /// <summary>The tier-comparison table, in display order.</summary>
    public static System.Collections.Generic.IReadOnlyList<FeatureRow> Rows { get; } = new[]
    {
        new FeatureRow(LicenseFeature.ProgramFeatures, "Every program feature", LicenseTier.Unregistered),
        new FeatureRow(LicenseFeature.FeedbackReport, "Feedback: Report a problem", LicenseTier.Unregistered),
        new FeatureRow(LicenseFeature.NoReminder, "No reminder", LicenseTier.Registered),
        new FeatureRow(LicenseFeature.FeedbackFull, "Feedback: Suggest, Ask, Thanks, My feedback with replies", LicenseTier.Registered),
        new FeatureRow(LicenseFeature.NameInAboutAndTitle, "Your name in About and the title bar", LicenseTier.Registered),
        new FeatureRow(LicenseFeature.FeedbackPriority, "Your reports marked priority", LicenseTier.Supporter),
        new FeatureRow(LicenseFeature.EarlyBuilds, "Early builds", LicenseTier.Supporter),
    };
}
