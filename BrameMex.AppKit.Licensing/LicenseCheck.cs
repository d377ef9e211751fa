namespace BrameMex.AppKit.Licensing;

// The result of checking a license, in full: whether the program may run, and what it says.

public sealed record LicenseCheck(
    bool Valid,
    string? Code,              // why it is not valid; null when Valid
    string? Problem,           // what the user should do about it; null when Valid
    LicenseInfo? License,
    // The key that signed the licence.
    IssuerInfo? Issuer,
    bool Development)          // a development licence: for testing only, never a released build
{
    // A licence that may not be used.
    internal static LicenseCheck Fail(string code, string problem) =>
        new(false, code, problem, null, null, false);
}
