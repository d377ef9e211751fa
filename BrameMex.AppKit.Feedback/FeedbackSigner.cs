using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BrameMex.AppKit.Feedback;

/// <summary>Request signing: lowercase hex hashes over method, path, timestamp and body hash, joined
/// by LF.</summary>
public static class FeedbackSigner
{
    public const string ClientHeader = "X-BrameMex-Client";
    public const string TimestampHeader = "X-BrameMex-Timestamp";
    public const string SignatureHeader = "X-BrameMex-Signature";

    /// <summary>Lowercase hex SHA-256 of the body bytes, exactly as sent.</summary>
    public static string BodyHash(ReadOnlySpan<byte> body) =>
        Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();

    /// <summary>The string that is signed; lines are separated by LF, with none after the last.</summary>
    public static string Canonical(string method, string path, long timestamp, ReadOnlySpan<byte> body) =>
        method.ToUpperInvariant() + "\n" + path + "\n" + timestamp.ToString(CultureInfo.InvariantCulture) + "\n" + BodyHash(body);

    /// <summary>Lowercase hex HMAC-SHA256: key is the secret's ASCII bytes, message is UTF-8.</summary>
    public static string Sign(string clientSecret, string method, string path, long timestamp, ReadOnlySpan<byte> body)
    {
        // ASCII encoding turns any non-ASCII character in the secret into '?', so such a secret
        // signs with a different key.
        var key = Encoding.ASCII.GetBytes(clientSecret);
        var message = Encoding.UTF8.GetBytes(Canonical(method, path, timestamp, body));
        return Convert.ToHexString(HMACSHA256.HashData(key, message)).ToLowerInvariant();
    }
}
