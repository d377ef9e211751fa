namespace BrameMex.AppKit.Licensing;

/// <summary>
/// The keys compiled into the checker, and the fingerprints of the
/// signing certificates it refuses.
/// </summary>
public static class LicenseRoots
{
    /// <summary>Keys the files of an installed program are checked against. Empty until the licensing site's first release.</summary>
    public static IReadOnlyList<string> Production { get; } = [];

    /// <summary>Keys for development builds.</summary>
    public static IReadOnlyList<string> Development { get; } = [
        // Development signing key: an EC P-256 public key, SPKI-encoded
        // and base64-encoded.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAmLLyXPsU4Ep3Ne3pomNDY7QvDtD+ivqwD6b6BAl+PiwotepbOeb1d7uPD7WBOCHpjKREa3FOaEfsysrtt/bXg==",
        // Development signing key: an EC P-256 public key, SPKI-encoded
        // and base64-encoded.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEi1G44RW93N3uQSUobvzVjCS1eR/0DHf1CftAYWi0/T6ZzbMGNavxvT9P2ljc7gHHl9tcVwkEYZh17AJ6Cd6msQ==",
    ];

    /// <summary>
    /// Fingerprints of retired signing certificates, compiled in. A file
    /// signed by a listed certificate is refused.
    /// </summary>
    public static IReadOnlyList<string> RevokedIssuers { get; } = [];
}
