/*
 * Holds the parts a licence manager is built from, each set once at initialisation; only Log is
 * declared nullable.
 */
using System;

namespace BrameMex.AppKit.Licensing;

public sealed class LicenseManagerOptions
{
    /// <summary>
    /// The root keys, withdrawn issuer key IDs and development switch that LicenseFile.Verify
    /// checks a file against.
    /// </summary>
    public LicenseTrust Trust { get; init; }

    public LicenseStore Store { get; init; }

    public LicenseLocalState Local { get; init; }

    public LicenseClient Client { get; init; }

    public ReminderPolicy Reminder { get; init; }

    public Func<DateTimeOffset> Clock { get; init; }

    public Action<string>? Log { get; init; }
}
