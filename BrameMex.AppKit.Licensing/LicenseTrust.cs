namespace BrameMex.AppKit.Licensing;

/// <summary>
/// What the checker trusts: the root keys for production and development licenses, whether
/// development licenses count at all, and the issuer keys that were withdrawn.
/// </summary>
public sealed record LicenseTrust(IReadOnlyList<string> ProductionRoots, IReadOnlyList<string> DevelopmentRoots, bool AllowDevelopment)
{
    /// <summary>Key ids of withdrawn issuers; a license they signed is refused.</summary>
    public HashSet<string> RevokedIssuers { get; init; } = new(StringComparer.Ordinal);

    /// <summary>The keys compiled into the checker; development licenses count only with the development switch.</summary>
    public static LicenseTrust BuiltIn => new(LicenseRoots.Production, LicenseRoots.Development, LicensePaths.DevelopmentAllowed)
    {
        RevokedIssuers = new(LicenseRoots.RevokedIssuers, StringComparer.Ordinal),
    };
}
