/*
 * Tests the license check with keys and documents made by TestSigner. Verify must report the first
 * step that fails. Each Theory row breaks two neighbouring steps, so the expected code also fixes
 * the order of the checks. Evaluate must refuse a correctly signed license that names another
 * program or appears in the revoked list, leaving the program unregistered.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using BrameMex.AppKit.Licensing;
using Xunit;

namespace BrameMex.Tests.Licensing;

/// <summary>The license check, in its order, and what a checked license gives a program.</summary>
public sealed class LicenseFileTests : IDisposable
{
    /// <summary>
    /// The signer owns the keys used in each test and is disposed with the test class.
    /// </summary>
    private readonly TestSigner _signer = new();

    public void Dispose() => _signer.Dispose();

    // Each case breaks its own step and the next one: the earlier step is the one reported.
    [Theory]
    [InlineData("format base64", "format")]
    [InlineData("base64 purpose", "damaged")]
    [InlineData("purpose unknown-env", "issuer_purpose")]
    [InlineData("unknown-env root-sig", "environment")]
    [InlineData("prod root-sig", "no_root")]
    [InlineData("dev-off root-sig", "dev_not_allowed")]
    [InlineData("root-sig revoked", "issuer_signature")]
    [InlineData("revoked license-sig", "issuer_revoked")]
    [InlineData("license-sig not-json", "license_signature")]
    [InlineData("not-json", "damaged")]
    [InlineData("license-prod issued-late", "environment")]
    [InlineData("issued-late tier", "issued_outside_certificate")]
    [InlineData("tier no-name", "tier")]
    [InlineData("no-name", "damaged")]
    public void Verify_ReportsTheFirstCheckThatFails(string breaks, string? code)
    {
        // A row's words name the steps it breaks.
        bool Has(string b) => breaks.Split(' ').Contains(b);
        // The certificate is for "prod", for "test" (the unknown environment), or otherwise "dev".
        JsonObject cert = _signer.Certificate(Has("prod") ? "prod" : Has("unknown-env") ? "test" : "dev");
        if (Has("purpose")) cert["purpose"] = "code-signing";
        JsonObject license = _signer.License(Has("prod") || Has("license-prod") ? "prod" : "dev");
        if (Has("issued-late")) license["issuedAt"] = "2041-01-01T00:00:00Z";
        if (Has("tier")) license["tier"] = "gold";
        if (Has("no-name")) license["name"] = "  ";
        // A second P-256 key that the trust does not know; signing with it breaks the root or the
        // license signature.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] payload = Has("not-json") ? "not json"u8.ToArray() : System.Text.Encoding.UTF8.GetBytes(license.ToJsonString());
        JsonObject json = _signer.Sign(cert, payload, Has("root-sig") ? other : null, Has("license-sig") ? other : null).ToJson();
        if (Has("format")) json["format"] = "bramemex-license/2";
        if (Has("base64")) json["payload"] = "%%%";
        LicenseTrust trust = _signer.Trust with { AllowDevelopment = !Has("dev-off") };
        // Revokes the issuer "test-key".
        if (Has("revoked")) trust.RevokedIssuers.Add("test-key");

        LicenseCheck check = LicenseFile.FromJson(json).Verify(trust);

        Assert.Equal(code, check.Code);
        // Every row names a code, so Valid and Development must both be false.
        Assert.Equal(code is null, check.Valid);
        Assert.Equal(code is null, check.Development);
    }

    // A licence that passes the signature checks still counts for nothing when it is for another
    // program or withdrawn; no test here gets a licence through.
    [Theory]
    [InlineData("other-program", null, "product")]
    [InlineData("test-program", "L-1", "license_revoked")]
    public void Evaluate_RefusesALicenseForAnotherProgramOrWithdrawn(string product, string? revoked, string code)
    {
        // A dev license for the given product, signed under the signer's default certificate.
        LicenseFile file = _signer.Sign(_signer.Certificate(), _signer.License("dev", product));

        // Checked for the test program on a fixed date, with the revoked ids, if any; a refusal
        // leaves the tier Unregistered, gives the problem code and returns no file.
        LicenseState state = LicenseState.Evaluate(file, _signer.Trust, LicenseTestEnv.Program.Id, new DateOnly(2030, 6, 1),
            revoked is null ? null : [revoked]);

        Assert.Equal(LicenseTier.Unregistered, state.Tier);
        Assert.Equal(code, state.ProblemCode);
        Assert.Null(state.File);
    }
}
