// Part of the plain stand-ins for the maker's servers: what every stand-in shares. Not the
// maker's software.

using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace StandInServers;

public static class StandIn
{
    /// <summary>Serves http://127.0.0.1:PORT/ until the result is disposed; each request goes to <paramref name="handle"/>.</summary>
    public static IDisposable Serve(int port, Func<HttpListenerContext, Task> handle)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { break; }
                _ = Task.Run(async () =>
                {
                    try { await handle(context); }
                    catch (Exception ex) { await Error(context, 500, "server_error", ex.Message); }
                    finally { context.Response.Close(); }
                });
            }
        });
        return listener;
    }

    /// <summary>The request's path without its leading slash: "ping", "status".</summary>
    public static string PathOf(HttpListenerContext context) => context.Request.Url!.AbsolutePath.TrimStart('/');

    public static async Task Json(HttpListenerContext context, int status, JsonObject body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} -> {status}");
    }

    /// <summary>An error in the shape the clients read: {error, message, retryAfter?}.</summary>
    public static Task Error(HttpListenerContext context, int status, string error, string message, double? retryAfter = null)
    {
        var body = new JsonObject { ["error"] = error, ["message"] = message };
        if (retryAfter is { } seconds) body["retryAfter"] = seconds;
        return Json(context, status, body);
    }
}
