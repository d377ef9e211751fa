using System.Text.Json;

namespace BrameMex.AppKit.Updates;

/// <summary>
/// One release's "what's here" notes: the version, its date, and the points.
/// </summary>
public sealed record WhatsNewEntry(string Version, string Date, IReadOnlyList<string> Items);

/// <summary>
/// What shipped in each release, kept in <c>whats_new.json</c>.
/// </summary>
public static class WhatsNew
{
	public const string FileName = "whats_new.json";

	/// <summary>The copy sitting beside the program.</summary>
	public static string PathHere =>
		Path.Combine(AppContext.BaseDirectory, FileName);

	/// <returns>
	/// Newest first. Empty when the file is missing or broken rather than
	/// throwing, because a broken note file must not stop the program starting.
	/// </returns>
	public static IReadOnlyList<WhatsNewEntry> Load(string path)
	{
		try
		{
			// Entries lacking "version" or "items" throw KeyNotFoundException, and a non-array
			// root throws InvalidOperationException; both land in the empty result below.
			using var document = JsonDocument.Parse(File.ReadAllText(path));
			var entries = new List<WhatsNewEntry>();
			foreach (var element in document.RootElement.EnumerateArray())
				entries.Add(new WhatsNewEntry(
					element.GetProperty("version").GetString() ?? "",
					element.TryGetProperty("date", out var date) ? date.GetString() ?? "" : "",
					[.. element.GetProperty("items").EnumerateArray().Select(i => i.GetString() ?? "").Where(i => i.Length > 0)]));

			// Versions are compared as numbers, so "1.10" sorts above "1.9"; unparseable versions
			// count as 0.0 and sink to the end.
			return [.. entries.OrderByDescending(e => Parse(e.Version))];
		}
		catch (Exception exception) when (
			exception is IOException or JsonException or
			InvalidOperationException or System.Collections.Generic.KeyNotFoundException or
			UnauthorizedAccessException)
		{
			return [];
		}
	}

	/// <summary>
	/// The notes the program should show shortly after it has started.
	/// <para>
	/// With no last-seen version (null or blank <paramref name="lastSeen"/>) the
	/// answer is nothing when the settings did not exist before
	/// (<paramref name="settingsExisted"/> false), because a brand-new user has no
	/// "last seen" to differ from. A user who already had the settings but never
	/// saw a note gets every release up to the one running.
	/// </para>
	/// Otherwise, notes for every version greater than the last one seen and not
	/// above the one running, in the order of <paramref name="all"/>.
	/// </summary>
	public static IReadOnlyList<WhatsNewEntry> ToShow(
		IReadOnlyList<WhatsNewEntry> all,
		string lastSeen,
		string current,
		bool settingsExisted)
	{
		var now = Parse(current);

		if (string.IsNullOrWhiteSpace(lastSeen))
		{
			return settingsExisted
				? [.. all.Where(e => Parse(e.Version) <= now)]
				: [];
		}

		var seen = Parse(lastSeen);
		// When the last seen version is the running one or newer, as after a downgrade, nothing is
		// shown.
		return seen >= now ? [] : [.. all.Where(e => Parse(e.Version) > seen && Parse(e.Version) <= now)];
	}

	/// <summary>
	/// An unreadable version becomes 0.0, so a bad current version hides every note with a real
	/// version above 0.0.
	/// </summary>
	static Version Parse(string text) => Version.TryParse(text, out var parsed) ? parsed : new Version(0, 0);
}
