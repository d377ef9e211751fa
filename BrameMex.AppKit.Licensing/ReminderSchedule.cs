using System.Globalization;
using System.Text.Json.Nodes;

namespace BrameMex.AppKit.Licensing;

/// <summary>
/// The reminder is set by date, not by minutes open: a program that is left open all day
/// still gets its reminder, and a program that is opened and closed twice still counts as
/// two starts.
/// </summary>
public sealed class ReminderSchedule
{
    private readonly LicenseLocalState _state;
    private readonly Func<DateTimeOffset> _clock;

    public ReminderSchedule(LicenseLocalState state, string programId, ReminderPolicy? policy = null, Func<DateTimeOffset>? clock = null)
    {
        _state = state;
        ProgramId = programId;
        Policy = policy ?? ReminderPolicy.Default;
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public string ProgramId { get; }
    public ReminderPolicy Policy { get; }
    /// <summary>
    /// Local date of the clock, so a day turns over at local midnight.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock().LocalDateTime);

    /// <summary>
    /// Records one program start: the first day of use, the number of starts, and the last
    /// start. Call it once, when the program opens.
    /// </summary>
    public ReminderInfo RecordStart()
    {
        return _state.Update(root =>
        {
            var program = LicenseLocalState.Section(LicenseLocalState.Section(root, "programs"), ProgramId);
            // Only a missing or unreadable date is replaced, so later starts never move the first
            // day.
            if (ReadDate(program["firstStart"]) is null)
                program["firstStart"] = Format(Today);
            program["starts"] = LicenseLocalState.Int(program["starts"]) + 1;
            // This counter goes back to zero when the form is shown; the total in starts never
            // does.
            program["startsSinceWindow"] = LicenseLocalState.Int(program["startsSinceWindow"]) + 1;
            // The last start keeps the time and offset, while the other fields keep only the date.
            program["lastStart"] = _clock().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            return InfoFrom(root);
        });
    }

    public ReminderInfo Info()
    {
        return InfoFrom(_state.Read());
    }

    /// <summary>The corner bar is on whenever the policy says it and the registration allows it.</summary>
    public bool ShowsBar(LicenseState state)
    {
        return Policy.Bar && !state.Allows(LicenseFeature.NoReminder);
    }

    /// <summary>
    /// Tells a program, when it is about to close, whether it may show its reminder form now,
    /// and why.
    /// </summary>
    public ReminderDecision Decide(LicenseState state, bool busy)
    {
        if (state.Allows(LicenseFeature.NoReminder))
            return new ReminderDecision(false, "registered");
        if (!Policy.Window)
            return new ReminderDecision(false, "the reminder window is switched off");

        var info = Info();
        // The checks run from fixed settings to counts to today's state, so the reason given is
        // the first rule that blocks.
        if (info.Day < Policy.FirstWindowDay)
            return new ReminderDecision(false, $"day {info.Day}; the window starts on day {Policy.FirstWindowDay}");
        if (info.StartsSinceWindow < Policy.EveryNthStart)
            return new ReminderDecision(false, $"{info.StartsSinceWindow} of {Policy.EveryNthStart} starts since the last reminder");
        // One reminder shown date covers every program, so one shown form uses up the day for all
        // of them.
        if (info.ShownOn == Today)
            return new ReminderDecision(false, "already shown today");
        // Busy is checked last, so a due reminder stays due until a later close when the program
        // is idle.
        if (busy)
            return new ReminderDecision(false, "the program is busy");
        return new ReminderDecision(true, $"due: day {info.Day}, {info.StartsSinceWindow} starts since the last reminder");
    }

    /// <summary>The reminder form was shown: today is used up, and the count starts again.</summary>
    public void MarkShown()
    {
        _state.Update(root =>
        {
            var program = LicenseLocalState.Section(LicenseLocalState.Section(root, "programs"), ProgramId);
            // The reset and the shown date are written in one update so they stay together.
            program["startsSinceWindow"] = 0;
            root["reminderShownOn"] = Format(Today);
        });
    }

    private ReminderInfo InfoFrom(JsonObject root)
    {
        var program = (root["programs"] as JsonObject)?[ProgramId] as JsonObject;
        // A program that has never started counts from today, so its day is 1.
        var firstStart = ReadDate(program?["firstStart"]) ?? Today;
        // Day numbers count from one: first start on the 3rd and today the 5th gives day 3.
        var day = Today.DayNumber - firstStart.DayNumber + 1;
        return new ReminderInfo(
            firstStart,
            Math.Max(1, day),
            LicenseLocalState.Int(program?["starts"]),
            LicenseLocalState.Int(program?["startsSinceWindow"]),
            ReadDate(root["reminderShownOn"]));
    }

    private static string Format(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateOnly? ReadDate(JsonNode? node)
    {
        var text = LicenseLocalState.Text(node);
        return text is not null && DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
    }
}
