using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BrameMex.AppKit.Licensing;
using StandInServers;

namespace BrameMex.Tests.Licensing;

/// <summary>
/// The license server stand-in on a free port of 127.0.0.1 and a fresh data folder, named by the
/// variables LicensePaths reads; the variables are put back afterwards.
/// </summary>
public sealed class LicenseTestEnv : IDisposable
{
    public static readonly LicenseProgram Program = new("Test Program", "test-program", "1.0");

    private readonly IDisposable _server;
    private readonly Dictionary<string, string?> _saved = [];

    public LicenseTestEnv()
    {
        Data = Directory.CreateTempSubdirectory("licensing-").FullName;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = LicenseServer.Start(port);
        Set(LicensePaths.UrlVariable, $"http://127.0.0.1:{port}/");
        Set(LicensePaths.DataVariable, Data);
        Set(LicensePaths.DevVariable, null);
    }

    public string Data { get; }

    public void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Writes a file into the data folder and returns its path.</summary>
    public string Write(string name, byte[] content)
    {
        string path = Path.Combine(Data, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    public void Dispose()
    {
        _server.Dispose();
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Data, recursive: true);
    }
}

/// <summary>
/// Keys a test makes for itself, and license files signed with them. No trust the program builds
/// knows these keys; only <see cref="Trust"/>, which a test hands in itself, does.
/// </summary>
public sealed class TestSigner : IDisposable
{
    public ECDsa Root { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>A trust holding only this test's root, as a development root.</summary>
    public LicenseTrust Trust => new([], [LicenseFile.PublicKeyOf(Root)], true);

    public JsonObject Certificate(string environment = "dev") => new()
    {
        ["keyId"] = "test-key",
        ["publicKey"] = LicenseFile.PublicKeyOf(Key),
        ["purpose"] = LicenseFile.IssuerPurpose,
        ["environment"] = environment,
        ["notBefore"] = "2020-01-01T00:00:00Z",
        ["notAfter"] = "2040-01-01T00:00:00Z",
    };

    public JsonObject License(string environment = "dev", params string[] products) => new()
    {
        ["licenseId"] = "L-1",
        ["name"] = "Ann Example",
        ["email"] = "ann@example.com",
        ["tier"] = "registered",
        ["environment"] = environment,
        ["issuedAt"] = "2030-01-01T00:00:00Z",
        ["products"] = new JsonArray([.. (products.Length == 0 ? [LicenseTestEnv.Program.Id] : products).Select(p => (JsonNode?)p)]),
    };

    public LicenseFile Sign(JsonObject certificate, byte[] payload, ECDsa? root = null, ECDsa? key = null)
    {
        byte[] cert = Encoding.UTF8.GetBytes(certificate.ToJsonString());
        return LicenseFile.Create(payload, LicenseFile.Sign(key ?? Key, payload), cert, LicenseFile.Sign(root ?? Root, cert));
    }

    public LicenseFile Sign(JsonObject certificate, JsonObject license) => Sign(certificate, Encoding.UTF8.GetBytes(license.ToJsonString()));

    public void Dispose()
    {
        Root.Dispose();
        Key.Dispose();
    }
}
