namespace BrameMex.AppKit.Downloads;

using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>Fetches and unpacks the FFmpeg command-line tools: on Windows the current release build gyan.dev posts, on macOS a pinned build from Martin Riedl's build server.</summary>
public static partial class FfmpegInstaller {
	/// <summary>The build's source, as the build names it.</summary>
	public const string Source = "gyan.dev";

	/// <summary>The page that names gyan.dev's current release version.</summary>
	public const string VersionUrl = "https://www.gyan.dev/ffmpeg/builds/release-version";

	/// <summary>The licence section of gyan.dev's download page.</summary>
	public const string LicensePage = "https://www.gyan.dev/ffmpeg/builds/#license";

	/// <summary>The essentials release build's package for a version (e.g. ffmpeg-8.1-essentials_build.zip).</summary>
	public static string PackageUrl(string version) => $"https://www.gyan.dev/ffmpeg/builds/packages/ffmpeg-{version}-essentials_build.zip";

	/// <summary>The folder the builds unpack into.</summary>
	public static string Folder => AppKitPaths.Sub("ffmpeg");

	/// <summary>The bin folder's ffmpeg.exe of the newest FFmpeg installed (the folder's name holds its version, "ffmpeg-9.0.2-essentials_build"), null if there is none.</summary>
	public static string? Installed() {
		if (!Directory.Exists(Folder)) {
			return null;
		}
		if (OperatingSystem.IsMacOS()) {
			return InstalledMac();
		}
		// Folder names are compared as Version values, not as text, so
		// "ffmpeg-10.0-essentials_build" ranks above "ffmpeg-9.0.2-essentials_build"; folders
		// whose name yields no version, or that lack bin\ffmpeg.exe, are skipped.
		return Directory.EnumerateDirectories(Folder, "ffmpeg-*-essentials_build")
			.Select(d => (Folder: d, Version: ParseVersion(Path.GetFileName(d)["ffmpeg-".Length..].Replace("-essentials_build", ""))))
			.Where(x => x.Version != null && File.Exists(Path.Combine(x.Folder, "bin", "ffmpeg.exe")))
			.OrderByDescending(x => x.Version).Select(x => Path.Combine(x.Folder, "bin", "ffmpeg.exe")).FirstOrDefault();
	}

	/// <summary>The version number a text starts with, "8.1", "8.1.1" or "9.0.2", up to four parts; a bare "9" is read as "9.0". Null if the text starts with none.</summary>
	public static Version? ParseVersion(string text) {
		Match match = ReleaseNumber().Match(text);
		if (!match.Success) {
			return null;
		}
		string value = match.Value;
		// Version.TryParse rejects a single number, so "9" becomes "9.0"; the regex allows at most
		// four parts, which is as many as Version holds.
		return Version.TryParse(value.Contains('.') ? value : value + ".0", out Version? result) ? result : null;
	}

	/// <summary>What ffmpeg -version's first line says, cut before " Copyright": Windows' "ffmpeg version 9.0.2-essentials_build-www.gyan.dev", Ubuntu's "ffmpeg version 9.0.2-0ubuntu0.24.04.1".</summary>
	public static string VersionLine(string ffmpegExe) {
		try {
			ProcessStartInfo info = new(ffmpegExe, "-version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
			using Process process = Process.Start(info)!;
			// Only the first line is read before waiting, so the -version output is never drained;
			// the wait is capped at 10 seconds and its result is not checked.
			string head = process.StandardOutput.ReadLine() ?? "";
			process.WaitForExit(10000);
			int cut = head.IndexOf(" Copyright", StringComparison.Ordinal);
			return cut > 0 ? head[..cut] : head;
		} catch (Exception e) {
			return $"could not run it: {e.Message}";
		}
	}

	/// <summary>Whether ffmpeg -version's first line names a release build ("ffmpeg version 8.2-essentials_build-www.gyan.dev", "ffmpeg version 9.0.2-0ubuntu0.24.04.1"), or one built from an unreleased tree ("ffmpeg version N-..." or "git-...").</summary>
	public static (Version? Release, bool Development) Identify(string versionLine) {
		string start = versionLine.StartsWith("ffmpeg version ", StringComparison.Ordinal) ? versionLine["ffmpeg version ".Length..] : versionLine;
		// A development build is reported with a null release even if a number follows, so callers
		// never treat "N-" or "git" builds as a release.
		bool development = start.StartsWith("N-", StringComparison.Ordinal) || start.StartsWith("git", StringComparison.OrdinalIgnoreCase);
		return (development ? null : ParseVersion(start), development);
	}

	/// <summary>The release version gyan.dev says is current; on macOS the pinned version.</summary>
	public static async Task<string> CurrentRelease(CancellationToken ct) {
		if (OperatingSystem.IsMacOS()) {
			return await CurrentReleaseMac(ct);
		}
		string version = (await Downloader.GetText(VersionUrl, ct)).Trim();
		// The fetched text becomes part of a folder name and a download address, so anything
		// beyond one to four dot-separated numbers is refused.
		if (!Regex.IsMatch(version, @"^\d+(\.\d+){0,3}$")) {
			throw new InvalidDataException($"gyan.dev gave an unexpected version: {version}");
		}
		return version;
	}

	/// <summary>Fetches the current release build gyan.dev posted, checks its sha256, unpacks it, removes the download and checks that it runs as a release build. Returns the bin folder's ffmpeg.exe.</summary>
	public static async Task<string> Install(IProgress<string>? status, IProgress<DownloadProgress>? progress, CancellationToken ct) {
		if (OperatingSystem.IsMacOS()) {
			return await InstallMac(status, progress, ct);
		}
		status?.Report("Asking gyan.dev for the current release...");
		string version = await CurrentRelease(ct);
		string url = PackageUrl(version);
		string target = Path.Combine(Folder, $"ffmpeg-{version}-essentials_build");
		string exe = Path.Combine(target, "bin", "ffmpeg.exe");
		// An install of the same version is reused without checking it again; only a missing
		// ffmpeg.exe leads to a new download.
		if (File.Exists(exe)) {
			status?.Report($"ffmpeg {version} is already installed.");
			return exe;
		}
		// The checksum file may hold more than the hash; FirstSha256 picks it out, and without one
		// the package is never downloaded.
		string expected = Downloader.FirstSha256(await Downloader.GetText($"{url}.sha256", ct))
			?? throw new InvalidDataException($"gyan.dev published no checksum for ffmpeg {version}");
		string zip = Path.Combine(Folder, "download", Path.GetFileName(url));
		status?.Report($"Downloading ffmpeg {version} from {Source}...");
		await Downloader.Download(url, zip, expected, progress, ct);
		status?.Report("Checksum matches. Unpacking...");
		string staging = Path.Combine(Folder, "download", "unpack");
		// Leftovers from an earlier, interrupted unpack are removed first, since
		// ExtractToDirectory fails on files that already exist.
		if (Directory.Exists(staging)) {
			Directory.Delete(staging, recursive: true);
		}
		await Task.Run(() => ZipFile.ExtractToDirectory(zip, staging), ct);
		string unpacked = Path.Combine(staging, $"ffmpeg-{version}-essentials_build");
		if (!File.Exists(Path.Combine(unpacked, "bin", "ffmpeg.exe"))) {
			throw new InvalidDataException("the package has no bin\\ffmpeg.exe");
		}
		// The package is checked for bin\ffmpeg.exe before the old target is removed, so a bad
		// package leaves any earlier install of this version in place.
		if (Directory.Exists(target)) {
			Directory.Delete(target, recursive: true);
		}
		Directory.Move(unpacked, target);
		try {
			Directory.Delete(Path.Combine(Folder, "download"), recursive: true);
		} catch (IOException) { }
		var (verified, development) = Identify(VersionLine(exe));
		// Both a version that cannot be read and a development build fail the install, but the
		// unpacked files stay in the target folder.
		if (verified == null || development) {
			throw new InvalidDataException($"the unpacked ffmpeg.exe does not run as a release build: {VersionLine(exe)}");
		}
		status?.Report($"ffmpeg {version} is installed in {target}.");
		return exe;
	}

	[GeneratedRegex(@"^\d+(\.\d+){0,3}")]
	private static partial Regex ReleaseNumber();

	#region macOS

	// gyan.dev posts no macOS builds. On macOS the tools come from Martin Riedl's build server at ffmpeg.martin-riedl.de: ffmpeg.zip and ffprobe.zip of a pinned release for this Mac's architecture, each checked against its pinned sha256.

	/// <summary>The build's source, as the build names it.</summary>
	public static string SourceHere => OperatingSystem.IsMacOS() ? MacSource : Source;

	/// <summary>The build's licence page.</summary>
	public static string LicensePageHere => OperatingSystem.IsMacOS() ? MacLicensePage : LicensePage;

	/// <summary>The program's file name on this platform.</summary>
	public static string ExeName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

	/// <summary>The probe's file name on this platform.</summary>
	public static string ProbeName => OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe";

	/// <summary>The pinned build for this Mac's architecture.</summary>
	private static MacBuild BuildHere => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? AppleSilicon : Intel;

	private static string? InstalledMac() {
		return Directory.EnumerateDirectories(Folder, "ffmpeg-*-mac")
			.Select(d => (Folder: d, Version: ParseVersion(Path.GetFileName(d)["ffmpeg-".Length..].Replace("-mac", ""))))
			.Where(x => x.Version != null && File.Exists(Path.Combine(x.Folder, "bin", "ffmpeg")))
			.OrderByDescending(x => x.Version).Select(x => Path.Combine(x.Folder, "bin", "ffmpeg")).FirstOrDefault();
	}

	private static Task<string> CurrentReleaseMac(CancellationToken ct) {
		return Task.FromResult(MacVersion);
	}

	/// <summary>A pinned build: its folder on the server and the sha256 of its ffmpeg and ffprobe packages.</summary>
	private sealed record MacBuild(string Folder, string FfmpegSha256, string FfprobeSha256);

	/// <summary>The release the pinned builds are.</summary>
	public const string MacVersion = "9.0.2";

	/// <summary>Martin Riedl's build servers.</summary>
	public const string MacSource = "Martin Riedl's FFmpeg build server";
	public const string MacLicensePage = "https://ffmpeg.martin-riedl.de/";

	private static readonly MacBuild AppleSilicon = new(
		Folder: "arm64/1789931890_9.0.2",
		FfmpegSha256: "c8ed4c4e6978a03c485edbfe4e0a5dc2380f8a30bba5150531b31b094492d924",
		FfprobeSha256: "fcbe839537485eaee7a7a8bc5cbc0f90d53617e80943e8a5b2e31cb851197ea6");

	private static readonly MacBuild Intel = new(
		Folder: "amd64/1789931006_9.0.2",
		FfmpegSha256: "7c6b4125b191cbf773832dc51f424cf2b6bb7da43007d1e066f95909e47cacd4",
		FfprobeSha256: "2322438ed2f6319a691291b247d09c69dcaa3a982460d1f269a7e1af335cfdfd");

	private static async Task<string> InstallMac(IProgress<string>? status, IProgress<DownloadProgress>? progress, CancellationToken ct) {
		// The folder name has to match the "ffmpeg-*-mac" pattern InstalledMac looks for, and its
		// version part has to be the pinned MacVersion.
		string target = Path.Combine(Folder, $"ffmpeg-{MacVersion}-mac");
		string exe = Path.Combine(target, "bin", "ffmpeg");
		if (File.Exists(exe)) {
			status?.Report($"ffmpeg {MacVersion} is already installed.");
			return exe;
		}
		string download = Path.Combine(Folder, "download");
		string staging = Path.Combine(download, "unpack", "bin");
		// The whole unpack folder is cleared, not just bin, because each tool's zip is extracted
		// into a sibling folder under it.
		if (Directory.Exists(Path.Combine(download, "unpack"))) {
			Directory.Delete(Path.Combine(download, "unpack"), recursive: true);
		}
		Directory.CreateDirectory(staging);
		foreach ((string tool, string sha256) in new[] { ("ffmpeg", BuildHere.FfmpegSha256), ("ffprobe", BuildHere.FfprobeSha256) }) {
			string url = $"https://ffmpeg.martin-riedl.de/download/macos/{BuildHere.Folder}/{tool}.zip";
			string zip = Path.Combine(download, $"{tool}.zip");
			status?.Report($"Downloading {tool} {MacVersion} from {MacSource}...");
			await Downloader.Download(url, zip, sha256, progress, ct);
			status?.Report("Checksum matches. Unpacking...");
			string unpacked = Path.Combine(download, "unpack", tool);
			await Task.Run(() => ZipFile.ExtractToDirectory(zip, unpacked), ct);
			// The tool is searched for in every subfolder, since the zip may nest the binary at
			// any depth.
			string? found = Directory.EnumerateFiles(unpacked, tool, SearchOption.AllDirectories).FirstOrDefault();
			if (found == null) {
				throw new InvalidDataException($"the package has no {tool}");
			}
			string finalFile = Path.Combine(staging, tool);
			File.Move(found, finalFile);
			// The read, write and execute bits are added for the owner, since extracted files may
			// not carry them.
			File.SetUnixFileMode(finalFile, File.GetUnixFileMode(finalFile) | UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			SignForThisMac(finalFile); // on Apple Silicon a downloaded binary must be signed before macOS will run it, the ad-hoc signature is enough
		}
		if (Directory.Exists(target)) {
			Directory.Delete(target, recursive: true);
		}
		Directory.CreateDirectory(target);
		// Both tools are staged into one bin folder that is moved in a single step, so the target
		// never holds ffmpeg without ffprobe.
		Directory.Move(staging, Path.Combine(target, "bin"));
		try {
			Directory.Delete(download, recursive: true);
		} catch (IOException) { }
		var (verified, development) = Identify(VersionLine(exe));
		if (verified == null || development) {
			throw new InvalidDataException($"the unpacked ffmpeg does not run as a release build: {VersionLine(exe)}");
		}
		status?.Report($"ffmpeg {MacVersion} is installed in {target}.");
		return exe;
	}

	// Signs a downloaded binary ad hoc (codesign --force --sign -), so that macOS will run it.
	private static void SignForThisMac(string file) {
		try {
			ProcessStartInfo info = new("/usr/bin/codesign") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
			foreach (string argument in new[] { "--force", "--sign", "-", file }) {
				info.ArgumentList.Add(argument);
			}
			using Process process = Process.Start(info)!;
			// Both streams are drained without awaiting so codesign cannot block on a full pipe;
			// its exit code is not checked.
			process.StandardOutput.ReadToEndAsync();
			process.StandardError.ReadToEndAsync();
			process.WaitForExit(60000);
		} catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) {
			// without codesign the binary stays unsigned
		}
	}

	#endregion
}
