namespace BrameMex.AppKit;

/// <summary>
/// The one folder the programs keep their working files under. The
/// BRAMEMEX_TOOLS_ROOT environment variable, when set, takes its place.
/// </summary>
public static class AppKitPaths
{
	/// <summary>The BrameMex root.</summary>
	public static string Root
	{
		get
		{
			var value = System.Environment.GetEnvironmentVariable("BRAMEMEX_TOOLS_ROOT");
			// An empty variable counts as unset, so a blank BRAMEMEX_TOOLS_ROOT still falls back
			// to the per-user local application data folder.
			return !string.IsNullOrEmpty(value) ? value : System.IO.Path.Combine(
				System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
				"BrameMex");
		}
	}

	/// <summary>Root joined with known sub-folders, e.g. Sub("packages").</summary>
	public static string Sub(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);
}
