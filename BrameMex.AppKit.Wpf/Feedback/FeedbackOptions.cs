/*
 * Holds what a host program gives the feedback code at setup: its required program identity, plus
 * optional callbacks and values that stay null when the program has nothing to give.
 */
using System.Windows;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Wpf.Feedback;

/// <summary>What a program tells the feedback library about itself.</summary>
public sealed class FeedbackOptions
{
    public required FeedbackProgram Program { get; init; }

    public Func<string>? LogFile { get; init; }

    public Func<IReadOnlyList<FeedbackPicture>>? Pictures { get; init; }

    public Action<string>? Log { get; init; }

    public Func<Window>? Owner { get; init; }

    public Action<Window>? PrepareWindow { get; init; }

    public JobFactsSender? JobFacts { get; init; }

    public string? AppType { get; init; }

    public string? Environment { get; init; }

    public string? ContactNote { get; init; }

    /// <summary>
    /// Two hundred unless the program sets another count.
    /// </summary>
    public int LogLines { get; init; } = 200;
}
