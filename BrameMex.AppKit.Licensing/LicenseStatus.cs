/*
 * Licence status, tier and supporter-until value, all held as plain strings.
 */
namespace BrameMex.AppKit.Licensing;

public sealed record LicenseStatus(string Status, string Tier, string SupporterUntil);
