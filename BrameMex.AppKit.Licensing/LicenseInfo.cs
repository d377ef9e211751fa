namespace BrameMex.AppKit.Licensing;

/// <summary>
/// The claims about a license.
/// </summary>
public sealed record LicenseInfo(
    string LicenseId,
    string Name,
    string Email,
    string Tier,
    string Label,
    // Empty = any program.
    IReadOnlyList<string> Products,
    DateTimeOffset IssuedAt,
    DateOnly? SupporterUntil,
    string Environment)
{
    /// <summary>
    /// Does this license cover program <paramref name="programId"/>? An empty
    /// set, or a product entry of <c>"*"</c>, covers everything.
    /// </summary>
    public bool Covers(string programId) =>
        Products.Count == 0
        || Products.Any(p => p == "*" || string.Equals(p, programId, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One issuer key.</summary>
public sealed record IssuerInfo(
    string KeyId,
    string PublicKey,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string Purpose,
    string Environment);
