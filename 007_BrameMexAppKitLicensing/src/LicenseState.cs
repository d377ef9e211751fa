namespace BrameMex.AppKit.Licensing;

/// <summary>What someone may enjoy once their program is registered.</summary>
public enum LicenseFeature
{
    /// <summary>Everything the program itself does.</summary>
    ProgramFeatures,

    /// <summary>No reminder bar in the corner and no reminder when the program closes.</summary>
    NoReminder,

    /// <summary>
    /// The Feedback levels run from report to full to priority.
    /// </summary>
    FeedbackReport,

    FeedbackFull,

    FeedbackPriority,

    /// <summary>Early versions of the program.</summary>
    EarlyBuilds,

    /// <summary>Your name in the program's About window and in its title bar.</summary>
    NameInAboutAndTitle
}

/// <summary>The words every License window uses. Keep them in one place so the programs match.</summary>
public static class LicenseTexts
{
    public const string RegisteringIsFree = "Registering is free: your name and e-mail address, then a 6-digit code BrameMex e-mails to you.";

    /// <summary>
    /// This text promises the whole Feedback menu in every program on the PC, so keep it in line
    /// with what registering unlocks.
    /// </summary>
    public const string WhatItGives = "It removes this reminder and opens the whole Feedback menu in every BrameMex program on this PC.";

    public const string Consent =
        "BrameMex LLC may keep my name and e-mail address with my license, with a record of the BrameMex programs and installs that use it, " +
        "to send me the license again when I ask and to show my name in the programs. My e-mail address is used for my license and my feedback, not for advertising.";
}
