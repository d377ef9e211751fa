using System.Globalization;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// The program's own version, compared as numbers so 3.0.10 sits above 3.0.9.
/// </summary>
public static class FeedbackVersions
{
    /// <remarks>Pure: ordering is testable without a running application. −1 below, 0 equal, 1 above;
    /// null whenever either string is not dotted numbers, and the caller then shows nothing rather than a
    /// wrong comparison.</remarks>
    public static int? Compare(string? a, string? b)
    {
        long[]? x = Parse(a), y = Parse(b);
        if (x is null || y is null) return null;
        // Missing trailing parts count as zero, so 3.0 equals 3.0.0 and 3.0.10 beats 3.0.9 since
        // 10 > 9.
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long left = i < x.Length ? x[i] : 0, right = i < y.Length ? y[i] : 0;
            if (left != right) return left < right ? -1 : 1;
        }
        return 0;
    }

    /// <summary>What the book says next to a fixed ticket: done in your version, or the version that has it.
    /// Pure, so the words are tested without a window; null when the ticket is not about this program or
    /// its versions mean nothing to compare.</summary>
    public static string? FixedLine(FeedbackTicket t, FeedbackProgram program)
    {
        if (t.Status != "fixed" || string.IsNullOrEmpty(t.FixedIn)) return null;
        // An empty ticket program matches any program; otherwise names compare ignoring case.
        if (t.Program.Length > 0 && !string.Equals(t.Program, program.Name, StringComparison.OrdinalIgnoreCase)) return null;

        // An equal or newer local version already contains the fix; an unparseable one shows no
        // line.
        return Compare(program.Version, t.FixedIn!) switch
        {
            >= 0 => "This is in your version.",
            < 0  => $"Fixed in {t.FixedIn}. You have {program.Version}; update to get it.",
            null => null
        };
    }

    internal static long[]? Parse(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        string s = v.Trim();
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];
        // A separator at position zero is not cut, so the empty-looking part fails parsing and
        // yields null.
        int cut = s.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut > 0) s = s[..cut];                       // 2.6.1-rc.1 and 2.6.1 are the same release here
        var parts = s.Split('.');
        var n = new long[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return null;
        return n;
    }
}
