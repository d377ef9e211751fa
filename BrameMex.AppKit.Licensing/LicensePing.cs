/*
 * Immutable ping reply: ok flag, API levels, issuer JSON and revoked issuers.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Licensing;

public sealed record LicensePing(
    bool Ok,
    int Api,
    JsonObject Issuer,
    IReadOnlyList<string> RevokedIssuers,
    int MinClientApi);
