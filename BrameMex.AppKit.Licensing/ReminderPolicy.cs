namespace BrameMex.AppKit.Licensing;

/// <summary>When an unregistered program reminds: the corner bar, and the reminder window at close.</summary>
public sealed record ReminderPolicy
{
    public static ReminderPolicy Default { get; } = new();

    /// <summary>Show the reminder bar in the corner.</summary>
    public bool Bar { get; init; } = true;

    /// <summary>Show the reminder window when the program closes, when it is due.</summary>
    public bool Window { get; init; } = true;

    /// <summary>The first day of use (day 1 = the first start) on which the window may show.</summary>
    public int FirstWindowDay { get; init; } = 8;

    /// <summary>The window shows at most once in this many starts.</summary>
    public int EveryNthStart { get; init; } = 5;
}

/// <summary>One program's use so far, as the reminder counts it.</summary>
public sealed record ReminderInfo(DateOnly FirstStart, int Day, int Starts, int StartsSinceWindow, DateOnly? ShownOn);

/// <summary>Whether the reminder window shows now, and why.</summary>
public sealed record ReminderDecision(bool Show, string Reason);
