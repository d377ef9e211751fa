namespace BrameMex.AppKit.Licensing;

/// <summary>How much of a program's offer this PC may enjoy.</summary>
public enum LicenseTier
{
    /// <summary>The program in its normal form, with the reminder.</summary>
    Unregistered,

    /// <summary>Registered with a name and an e-mail address, and the code we send.</summary>
    Registered,

    /// <summary>
    /// A level above Registered; the values run from least to most.
    /// </summary>
    Supporter
}
