using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Licensing;

// The licence file, v1, and how one is verified. It is small, human-readable JSON, and its two signatures
// mean its CONTENT cannot be changed - so any number of copies of one file agree. What the program trusts
// is the LicenseTrust it verifies against: the root public keys, and the issuer keys that were withdrawn.
//
// SCHEMA
//   {
//     "format":  "bramemex-license/1",
//     "payload": base64 of the EXACT UTF-8 bytes of the license JSON (the licensee, tier and environment),
//     "signature": base64 of a DER (RFC 3279) ECDSA-P256-SHA256 signature over those bytes,
//     "issuer": {                            // the signing key, as a certificate signed by the root
//        "certificate": base64 of key.json: { "keyId","publicKey"(SPKI b64,X509),"purpose",
//                                             "environment","notBefore","notAfter" },
//        "signature":   base64 same encoding, over the certificate's raw bytes (by the ROOT)
//      }
//   }

public sealed class LicenseFile
{
    public const string FormatV1 = "bramemex-license/1";
    public const string IssuerPurpose = "license-issuer";

    // P-256 / secp256r1 OID - we accept no other curve.
    private const string P256 = "1.2.840.10045.3.1.7";

    private static readonly JsonSerializerOptions Indented = new()
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private LicenseFile(string format, string payload, string signature,
        string issuerCertificate, string issuerSignature)
    {
        Format = format; Payload = payload; Signature = signature;
        IssuerCertificate = issuerCertificate; IssuerSignature = issuerSignature;
    }

    public string Format { get; }
    public string Payload { get; }          // base64 of the license JSON bytes
    public string Signature { get; }        // base64 DER signature over those bytes
    public string IssuerCertificate { get; }          // base64 of the certificate JSON bytes
    public string IssuerSignature { get; }  // the certificate, signed by the root (DER)

    // ---- reading --------------------------------------------------------

    public static LicenseFile Parse(ReadOnlySpan<byte> json)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(json.ToArray()) as JsonObject; }
        catch (JsonException) { throw NotALicense(); }

        // Valid JSON that is not an object, such as an array or a bare string, is also not a
        // licence.
        return FromJson(root ?? throw NotALicense());
    }

    public static LicenseFile Parse(string json) => Parse(System.Text.Encoding.UTF8.GetBytes(json));

    public static LicenseFile FromJson(JsonObject o)
    {
        string? format = StringValue(o["format"]);
        string? payload = StringValue(o["payload"]);
        string? signature = StringValue(o["signature"]);
        var issuer = o["issuer"] as JsonObject;
        string? cert = StringValue(issuer?["certificate"]);
        string? issuerSig = StringValue(issuer?["signature"]);

        // Any missing or wrongly-named field means this is not a licence we wrote.
        if (format is null || payload is null || signature is null || cert is null || issuerSig is null)
            throw NotALicense();

        // Only presence is checked here; base64, format and signatures wait for Verify, so a file
        // that parses may still be refused.
        return new LicenseFile(format, payload, signature, cert, issuerSig);
    }

    /// <summary>
    /// Only LicenseException is caught, so any other exception from Parse still reaches the caller.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> json, out LicenseFile? file)
    {
        try { file = Parse(json); return true; }
        catch (LicenseException) { file = null; return false; }
    }

    private static LicenseException NotALicense() => new("bad_license",
        "This is not a BrameMex license file.", true);

    public JsonObject ToJson() => new()
    {
        ["format"] = Format,
        ["payload"] = Payload,
        ["signature"] = Signature,
        ["issuer"] = new JsonObject
        {
            ["certificate"] = IssuerCertificate,
            ["signature"] = IssuerSignature,
        },
    };

    /// <summary>
    /// Indented output with a trailing newline keeps the file readable; payload and signatures are
    /// base64 strings, so the layout changes no signed bytes.
    /// </summary>
    public byte[] ToBytes() => System.Text.Encoding.UTF8.GetBytes(ToJson().ToJsonString(Indented) + "\n");

    /// <summary>
    /// The format and issuer signature are not compared, only the fields that name the licence and
    /// its signing key.
    /// </summary>
    public bool SameAs(LicenseFile? other) =>
        other is not null
        && other.Payload == Payload && other.Signature == Signature
        && other.IssuerCertificate == IssuerCertificate;

    // ---- verification ---------------------------------------------------

    // The whole check, against what the program trusts. The order is deliberate:
    //
    //   1. the format this program understands
    //   2. the issuer certificate parses and is meant for licences
    //   3. its environment: production, or development only where that is allowed
    //   4. the issuer certificate is signed by a root the program trusts
    //   5. the issuer key is not on the revocation list
    //   6. the issuer signature over the payload
    //   7. the licence - and that its environment matches the issuer key's

    public LicenseCheck Verify(LicenseTrust trust)
    {
        // Checked first: a file of another format may have its fields laid out differently, so
        // nothing below may be read until this matches.
        if (Format != FormatV1)
            return LicenseCheck.Fail("format",
                "This license file is in a format this program does not know. Update the program, or download the license again.");

        // Both fields are decoded before anything is checked, so bad base64 in either one reports
        // "damaged".
        byte[] payloadBytes, certBytes;
        try
        {
            certBytes = Convert.FromBase64String(IssuerCertificate);
            payloadBytes = Convert.FromBase64String(Payload);
        }
        catch (FormatException)
        {
            return LicenseCheck.Fail("damaged",
                "The license file is damaged. Download it again from www.licenses.example, or restore it from your e-mail address.");
        }

        var certificate = ReadIssuer(certBytes);
        if (certificate is null)
            return LicenseCheck.Fail("damaged",
                "The license's issuer certificate cannot be read. Download the license again.");

        // A validly signed key made for some other purpose must not be able to sign licences.
        if (certificate.Purpose != IssuerPurpose)
            return LicenseCheck.Fail("issuer_purpose",
                "The license was signed by a key that is not meant for licenses.");

        bool development;
        IReadOnlyList<string> roots;
        switch (certificate.Environment)
        {
            case "prod":
                development = false;
                roots = trust.ProductionRoots;
                // Without a production root every production licence would fail with
                // "issuer_signature"; this gives the clearer reason.
                if (roots.Count == 0)
                    return LicenseCheck.Fail("no_root",
                        "This version of the program cannot check licenses yet: it has no production key.");
                break;
            case "dev":
                development = true;
                roots = trust.DevelopmentRoots;
                // Refused before any signature check, so a development licence fails the same way
                // whatever keys are trusted.
                if (!trust.AllowDevelopment)
                    return LicenseCheck.Fail("dev_not_allowed",
                        "This is a development license, for testing only. Programs accept it only with the development switch.");
                break;
            default:
                return LicenseCheck.Fail("environment",
                    $"The license is for an environment this program does not know (\"{certificate.Environment}\").");
        }

        // Any trusted root may have signed the certificate; an empty development list fails every
        // licence here with "issuer_signature".
        if (!roots.Any(root => VerifySignature(root, certBytes, IssuerSignature)))
            return LicenseCheck.Fail("issuer_signature",
                "The license was not signed by BrameMex: its issuer is not one this program trusts.");

        // Checked only after the root signature holds, so the key id compared here comes from a
        // certificate the program trusts.
        if (trust.RevokedIssuers.Contains(certificate.KeyId))
            return LicenseCheck.Fail("issuer_revoked",
                $"The key that signed this license ({certificate.KeyId}) was withdrawn. "
              + "Download the license again from www.licenses.example, or restore it from your e-mail address.");

        // ---- the licence itself -------------------------------------------
        if (!VerifySignature(certificate.PublicKey, payloadBytes, Signature))
            return LicenseCheck.Fail("license_signature",
                "The license was changed after BrameMex signed it, so it cannot be used.");

        // The payload is parsed only after its signature holds, so nothing in unsigned bytes
        // reaches the checks below.
        var info = ReadLicense(payloadBytes);
        if (info is null)
            return LicenseCheck.Fail("damaged", "The license's details cannot be read. Download it again.");

        // ---- cross-checks the signatures already settle, but the user should be told -------------
        // A contradiction here is the wrong key document or the wrong licence; either way it must be a
        // loud failure rather than a licence that goes past the certificate's dates.
        if (info.Environment != certificate.Environment)
            return LicenseCheck.Fail("environment",
                "The license and the key that signed it are for different environments.");

        // Both bounds are inclusive: a licence issued exactly at notBefore or notAfter passes.
        if (info.IssuedAt < certificate.NotBefore || info.IssuedAt > certificate.NotAfter)
            return LicenseCheck.Fail("issued_outside_certificate",
                $"The license is dated {info.IssuedAt:yyyy-MM-dd}, outside the dates of the key that signed it " +
                $"({certificate.NotBefore:yyyy-MM-dd} to {certificate.NotAfter:yyyy-MM-dd}).");

        // A level unknown to this program fails here rather than being treated as the lowest
        // level.
        if (info.Tier is not ("registered" or "supporter"))
            return LicenseCheck.Fail("tier",
                $"The license's level (\"{info.Tier}\") is one this program does not know. Update the program.");

        // A name made only of spaces counts as no name; an empty e-mail is allowed, since a
        // missing one was read as "".
        if (info.LicenseId.Length == 0 || info.Name.Trim().Length == 0)
            return LicenseCheck.Fail("damaged", "The license has no number or no name.");

        return new LicenseCheck(true, null, null, info, certificate, development);
    }

    // ECDSA with SHA-256:
    //   public    = SubjectPublicKeyInfo DER, base64;
    //   signature = a DER sequence (RFC 3279), base64;
    //   data      = the bytes that were signed.
    public static bool VerifySignature(string publicKeySpki, byte[] data, string signatureBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpki), out _);

            // Only P-256 is accepted.
            var oid = ecdsa.ExportParameters(false).Curve.Oid?.Value;
            if (oid != P256) return false;

            return ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        { return false; }
    }

    public static string PublicKeyOf(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static string Sign(ECDsa key, byte[] data) => Convert.ToBase64String(
        key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    public static LicenseFile Create(byte[] payload, string signature,
        byte[] issuerCertificate, string issuerSignature) =>
        new(FormatV1, Convert.ToBase64String(payload), signature,
            Convert.ToBase64String(issuerCertificate), issuerSignature);

    // ---- the records ----------------------------------------------------

    private static IssuerInfo? ReadIssuer(byte[] bytes)
    {
        try
        {
            var o = JsonNode.Parse(bytes) as JsonObject;
            if (o is null) return null;
            string? keyId = Text(o, "keyId"), pub = Text(o, "publicKey"),
                    purpose = Text(o, "purpose"), env = Text(o, "environment");
            // A date that does not parse is read as missing, so the whole certificate is refused,
            // not just the date.
            var nb = Time(o, "notBefore");
            var na = Time(o, "notAfter");
            if (keyId is null || pub is null || purpose is null || env is null || nb is null || na is null) return null;
            return new IssuerInfo(keyId, pub, nb.Value, na.Value, purpose, env);
        }
        catch (JsonException) { return null; }
    }

    private static LicenseInfo? ReadLicense(byte[] bytes)
    {
        try
        {
            var o = JsonNode.Parse(bytes) as JsonObject;
            if (o is null) return null;
            string? id = Text(o, "licenseId"), name = Text(o, "name"), email = Text(o, "email"),
                    tier = Text(o, "tier"), env = Text(o, "environment"), label = Text(o, "label");
            var issued = Time(o, "issuedAt");
            if (id is null || name is null || tier is null || env is null || issued is null) return null;
            // A supporter date may be a plain yyyy-MM-dd or a full timestamp; a timestamp keeps
            // its UTC day, so "2030-01-01T23:00-05:00" gives 2030-01-02. Any other text refuses
            // the licence.
            DateOnly? until = null;
            string? u = Text(o, "supporterUntil");
            if (!string.IsNullOrEmpty(u))
            {
                if (DateOnly.TryParseExact(u, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d)) until = d;
                else if (DateTimeOffset.TryParse(u, System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.AssumeUniversal, out var z)) until = DateOnly.FromDateTime(z.UtcDateTime);
                else return null;
            }

            // No product list means every product.
            var products = o["products"] is JsonArray ps
                ? ps.Select(p => p is JsonValue v && v.TryGetValue<string>(out var t) ? t : null!).OfType<string>().ToList()
                : new List<string> { "*" };

            return new LicenseInfo(id, name, email ?? "", tier, label, products, issued.Value, until, env);
        }
        catch (JsonException) { return null; }
    }

    private static string? Text(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// A timestamp with no offset is read as UTC, so "2030-01-01T00:00" means midnight UTC on every
    /// machine.
    /// </summary>
    private static DateTimeOffset? Time(JsonObject o, string name)
    {
        string? t = Text(o, name);
        return t is not null && DateTimeOffset.TryParse(t, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }

    internal static string? StringValue(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
