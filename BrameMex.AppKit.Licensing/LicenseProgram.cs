namespace BrameMex.AppKit.Licensing;

/// <summary>Which program a licence is being presented to — name,
/// stable id, version and build.</summary>
public sealed record LicenseProgram(string Name, string Id, string Version, string Build = "");
