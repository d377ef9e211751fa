// A plain stand-in for the maker's license server (BRAMEMEX_LICENSE_URL). It is not the maker's
// software and it never makes a license: it answers ping, answers refresh with 304 (unchanged),
// and refuses register, restore, verify, activate and status.

using System.Net;
using System.Text.Json.Nodes;

namespace StandInServers;

public static class LicenseServer
{
    /// <summary>The refusal's code: not one the client retries, and not a withdrawn license.</summary>
    public const string Refused = "not_available";

    public const string RefusedMessage =
        "This is a stand-in for the BrameMex license server: it registers, restores and checks no licenses.";

    /// <summary>Starts the stand-in on http://127.0.0.1:PORT/; disposing the result stops it.</summary>
    public static IDisposable Start(int port) => StandIn.Serve(port, Handle);

    private static Task Handle(HttpListenerContext context)
    {
        string method = context.Request.HttpMethod;
        switch (StandIn.PathOf(context))
        {
            case "ping" when method == "GET":
                return StandIn.Json(context, 200, new JsonObject
                {
                    ["ok"] = true,
                    ["api"] = 1,
                    // The stand-in has no issuer key: it signs nothing.
                    ["issuer"] = new JsonObject(),
                    ["revokedIssuers"] = new JsonArray(),
                    ["minClientApi"] = 1,
                });
            case "refresh" when method == "POST":
                context.Response.StatusCode = 304;
                Console.WriteLine($"{method} /refresh -> 304");
                return Task.CompletedTask;
            case "register" or "restore" or "verify" or "activate" when method == "POST":
            case "status" when method == "GET":
                return StandIn.Error(context, 403, Refused, RefusedMessage);
            default:
                return StandIn.Error(context, 404, "not_found", $"The license server has no {method} {context.Request.Url!.AbsolutePath}.");
        }
    }
}
