using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BrameMex.AppKit.Feedback;
using BrameMex.AppKit.Setup;
using StandInServers;

namespace BrameMex.Tests.Feedback;

/// <summary>
/// The feedback server stand-in on a free port of 127.0.0.1, keeping what it is sent in a folder the
/// test can read, and fresh data folders named by the variables FeedbackPaths and InstallCount read;
/// the variables are put back afterwards.
/// </summary>
public sealed class FeedbackTestEnv : IDisposable
{
    public static readonly FeedbackProgram Program = new("Test Program", "test-program", "1.0", "b7");
    public static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    private readonly Dictionary<string, string?> _saved = [];
    private IDisposable? _server;

    public FeedbackTestEnv()
    {
        Data = Directory.CreateTempSubdirectory("feedback-").FullName;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Set(FeedbackPaths.UrlVariable, $"http://127.0.0.1:{Port}/v1/");
        Set(FeedbackPaths.DataVariable, Path.Combine(Data, "client"));
        Set(InstallCount.DataVariable, Path.Combine(Data, "install"));
        StartServer();
    }

    public string Data { get; }
    public int Port { get; }
    public string ServerFolder => Path.Combine(Data, "server");

    public void StartServer() => _server = FeedbackServer.Start(Port, ServerFolder);

    public void StopServer()
    {
        _server?.Dispose();
        _server = null;
    }

    /// <summary>What the stand-in has kept: clients, tickets, checkins, jobs, usage.</summary>
    public JsonObject Server => JsonNode.Parse(File.ReadAllText(Path.Combine(ServerFolder, "feedback.json")))!.AsObject();

    public JsonObject Ticket(string ticket) => Server["tickets"]![ticket]!.AsObject();

    /// <summary>Changes a ticket or asks a question through the stand-in's own way in.</summary>
    public async Task Staff(string ticket, JsonObject change)
    {
        using var http = new HttpClient();
        var reply = await http.PostAsync($"http://127.0.0.1:{Port}/tickets/{ticket}", new StringContent(change.ToJsonString()));
        reply.EnsureSuccessStatusCode();
    }

    public static FeedbackReport Report(string title = "The window stays grey") =>
        FeedbackReport.For(Program, "bug", title, "It stays grey after opening a file.");

    public void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        StopServer();
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Data, recursive: true);
    }
}

/// <summary>Lets a test change a request on its way to the server, or answer it itself.</summary>
public sealed class Interceptor(Func<HttpRequestMessage, Task<HttpResponseMessage?>> step) : DelegatingHandler(new SocketsHttpHandler())
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        => await step(request) ?? await base.SendAsync(request, ct);
}
