using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameMex.AppKit.Terms;

/// <summary>Decides whether and why the gate appears, and formats the dates it keeps.</summary>
public static class TermsLogic
{
	/// <param name="accepted">Version accepted (0 = never).</param>
	/// <param name="current">The document's current version.</param>
	public static TermsMode Mode(int accepted, int current)
	{
		// Accepting a newer version than the document's still counts as accepted; a negative
		// stored value falls to New, like 0.
		if (accepted >= current) return TermsMode.None;
		return accepted > 0 ? TermsMode.Changed : TermsMode.New;
	}

	/// <summary>The date and time accepted is stored as: round-trip, invariant.</summary>
	public static string Stamp(DateTimeOffset? now = null) =>
		(now ?? DateTimeOffset.Now).ToString("o", CultureInfo.InvariantCulture);

	/// <summary>A stored <see cref="Stamp"/> turned back into local text, e.g. "Jul 12, 2026".</summary>
	public static string DateText(string iso)
	{
		// A blank or malformed stamp yields an empty string rather than an error, so the settings
		// box can show no date.
		if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
				DateTimeStyles.RoundtripKind, out var parsed))
			return "";
		// Invariant culture keeps month names in English whatever the user's locale; only the time
		// zone is local.
		return parsed.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
	}
}

/// <summary>A paragraph of the settings draw, with its meaning.</summary>
public sealed record TermsBlock(TermsBlockKind Kind, IReadOnlyList<string> Lines)
{
	/// <summary>The paragraph as one string, for copying or measuring.</summary>
	public string Text => string.Join("\n", Lines);
}

/// <summary>The bramemex_terms.json the user sees: for the gate, and for Settings.</summary>
public sealed class TermsDoc
{
	/// <summary>The version number.</summary>
	public int Version { get; }

	/// <summary>When this text takes effect.</summary>
	public string EffectiveText { get; }

	/// <summary>The document's page.</summary>
	public string Url { get; }

	/// <summary>Bullet text from the document.</summary>
	public IReadOnlyList<string> Changes { get; }

	/// <summary>The document.</summary>
	public string Text { get; }

	readonly IReadOnlyDictionary<string, JsonElement> _gate;

	TermsDoc(int version, string effectiveText, string url,
		IReadOnlyList<string> changes, string text, IReadOnlyDictionary<string, JsonElement> gate)
	{
		Version = version; EffectiveText = effectiveText; Url = url;
		Changes = changes; Text = text; _gate = gate;
	}

	/// <summary>The keys this copy can speak. They reach the user through <see cref="Say"/>.</summary>
	public IEnumerable<string> GateKeys => _gate.Keys;

	/// <summary>Full document with every gate string. In the app it is embedded.</summary>
	public static TermsDoc Load()
	{
		using var stream = typeof(TermsDoc).Assembly.GetManifestResourceStream("bramemex_terms.json")
			?? throw new InvalidOperationException("bramemex_terms.json is not embedded");
		using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
		return Parse(reader.ReadToEnd());
	}

	/// <summary>Read a <see cref="Load"/>-style document.</summary>
	public static TermsDoc Parse(string json)
	{
		using var document = JsonDocument.Parse(json);
		var root = document.RootElement;
		var gate = new Dictionary<string, JsonElement>();
		foreach (var item in root.GetProperty("gate").EnumerateObject())
			gate[item.Name] = item.Value.Clone();
		return new TermsDoc(
			root.GetProperty("version").GetInt32(),
			root.GetProperty("effective_text").GetString() ?? "",
			root.GetProperty("url").GetString() ?? "",
			[.. root.GetProperty("changes").EnumerateArray().Select(e => e.GetString() ?? "")],
			root.GetProperty("text").GetString() ?? "",
			gate);
	}

	/// <summary>
	/// One gate string, with <c>{app}</c> replaced by the program name.
	/// </summary>
	/// <exception cref="KeyNotFoundException">The key is not in bramemex_terms.json.</exception>
	public string Say(string key, string app)
	{
		if (!_gate.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.String)
			throw new KeyNotFoundException("bramemex_terms.json gate has no " + key);
		// Only string entries are accepted here, so a list entry read through Say throws just like
		// a missing key.
		return element.GetString()!.Replace("{app}", app);
	}

	/// <summary>A gate entry that is a list of paragraphs. Same substitution as <see cref="Say"/>.</summary>
	public IReadOnlyList<string> SayAll(string key, string app)
	{
		if (!_gate.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.Array)
			throw new KeyNotFoundException("bramemex_terms.json gate has no list " + key);
		return [.. element.EnumerateArray().Select(e => (e.GetString() ?? "").Replace("{app}", app))];
	}

	/// <summary>The "effective on/after" line. Distinct from <see cref="AcceptedLine"/>.</summary>
	public string VersionLine => $"BrameMex LLC. Version {Version}, effective {EffectiveText}.";

	/// <summary>The settings box when it records an acceptance.</summary>
	public string AcceptedLine(int version, string date) =>
		Say("settings_accepted", "").Replace("{version}", version.ToString(CultureInfo.InvariantCulture))
			.Replace("{date}", date);

	/// <summary>The dialog text, paragraph by paragraph, styled for whoever draws it.</summary>
	public IReadOnlyList<TermsBlock> Blocks()
	{
		var blocks = new List<TermsBlock>();
		// Windows line endings are normalised first, otherwise "\r\n\r\n" would never split into
		// paragraphs.
		var parts = Text.Replace("\r\n", "\n").Split("\n\n");
		for (var index = 0; index < parts.Length; index++)
		{
			var raw = parts[index];
			// Three or more newlines in a row leave empty parts, which are skipped instead of
			// making empty blocks.
			if (raw.Length == 0) continue;
			var lines = raw.Split('\n');
			// A block counts as bullets only when every line starts with "- "; one plain line
			// makes it ordinary text. For "- a\n- b" the lines become "a" and "b".
			if (lines.All(l => l.StartsWith("- ", StringComparison.Ordinal)))
			{
				blocks.Add(new TermsBlock(TermsBlockKind.Bullets,
					[.. lines.Select(l => l[2..])]));
			}
			else if (index == 0)
			{
				blocks.Add(new TermsBlock(TermsBlockKind.Title, [raw]));
			}
			else if (raw.Length < 80 && Regex.IsMatch(raw, @"^\d{1,2}\. \S"))
			{
				blocks.Add(new TermsBlock(TermsBlockKind.Heading, [raw]));
			}
			else
			{
				blocks.Add(new TermsBlock(TermsBlockKind.Paragraph, [raw]));
			}
		}
		return blocks;
	}
}

/// <summary>What a host should say. The product name is the only thing that varies.</summary>
public sealed class TermsGateOptions
{
	/// <summary>The link that opens the shared Privacy Policy. Every BrameMex app gives this exact page.</summary>
	public const string DefaultPrivacyUrl = "https://www.bramemex.example/privacy.php";

	/// <summary>Shown in place of every "{app}".</summary>
	public required string AppName { get; init; }

	/// <summary>Where the link opens. Defaults to <see cref="DefaultPrivacyUrl"/>; every app should use the default.</summary>
	public string PrivacyUrl { get; init; } = DefaultPrivacyUrl;

	/// <summary>Version already accepted; 0 if none.</summary>
	public int AcceptedVersion { get; init; }

	/// <summary>Tell the host to store what the user chose.</summary>
	public required Action<int, string> Accepted { get; init; }
}
