namespace BrameMex.AppKit.Downloads;

using System.IO.Compression;
using System.Runtime.InteropServices;

/// <summary>Fetches and unpacks the FFmpeg shared libraries under the LGPL: on Windows BtbN's build of the 9.0.2 release, on macOS a build of the same release, each pinned by its sha256.</summary>
public static class FfmpegLgplInstaller {
	/// <summary>The build's source.</summary>
	public const string Source = "BtbN's FFmpeg-Builds on GitHub";

	/// <summary>The build's name, and its folder inside the package and inside the libraries' folder.</summary>
	public const string Build = "ffmpeg-n9.0.2-17-g2a571b6068-win64-lgpl-shared-9.0";

	/// <summary>The version the build is cut from.</summary>
	public const string Version = "9.0.2";

	/// <summary>The package's download address, the one BtbN's release carries, and its sha256 and size.</summary>
	public const string Url = "https://github.com/BtbN/FFmpeg-Builds/releases/download/autobuild-2026-09-30-13-08/ffmpeg-n9.0.2-17-g2a571b6068-win64-lgpl-shared-9.0.zip";
	public const string Sha256 = "7157177b8a6cb2174c1650ba8c71b363f2c78cba5330f88c4c02cf5b2b880646";
	public const long Bytes = 76_972_461;

	/// <summary>The release's own page, the build's licence, and the source it is built from.</summary>
	public const string ReleasePage = "https://github.com/BtbN/FFmpeg-Builds/releases/tag/autobuild-2026-09-30-13-08";
	public const string License = "LGPL version 3 or later";
	public const string SourceCode = "https://github.com/FFmpeg/FFmpeg/tree/n9.0.2";

	/// <summary>The folder the build unpacks into.</summary>
	public static string Folder => AppKitPaths.Sub("ffmpeg-lgpl");

	/// <summary>The build's bin folder when its avcodec and avutil libraries are there, null if not.</summary>
	public static string? Installed() {
		if (OperatingSystem.IsMacOS()) {
			return InstalledOnMac();
		}
		string bin = Path.Combine(Folder, Build, "bin");
		// Only avcodec and avutil are checked; the other DLLs in the package are taken to be
		// present when these two are.
		return File.Exists(Path.Combine(bin, "avcodec-63.dll")) && File.Exists(Path.Combine(bin, "avutil-61.dll")) ? bin : null;
	}

	/// <summary>Downloads the build, checks its sha256, extracts its libraries and licence, and removes the download and the staging folder.</summary>
	public static async Task<string> Install(IProgress<string>? status, IProgress<DownloadProgress>? progress, CancellationToken ct) {
		if (OperatingSystem.IsMacOS()) {
			return await InstallOnMac(status, progress, ct);
		}
		if (Installed() is string installed) {
			status?.Report($"The FFmpeg {Version} libraries are already installed.");
			return installed;
		}
		string zip = Path.Combine(Folder, "download", $"{Build}.zip");
		status?.Report($"Downloading the FFmpeg {Version} libraries from {Source}...");
		await Downloader.Download(Url, zip, Sha256, progress, ct);
		status?.Report("Checksum matches. Unpacking the libraries...");
		string staging = Path.Combine(Folder, "download", "unpack");
		string target = Path.Combine(Folder, Build);
		await Task.Run(() => {
			if (Directory.Exists(staging)) {
				Directory.Delete(staging, recursive: true);
			}
			string bin = Path.Combine(staging, Build, "bin");
			Directory.CreateDirectory(bin);
			using ZipArchive archive = ZipFile.OpenRead(zip);
			foreach (ZipArchiveEntry entry in archive.Entries) {
				ct.ThrowIfCancellationRequested();
				string name = entry.FullName.Replace('\\', '/');
				string? path = null;
				// Only the DLLs in the build's bin folder and its LICENSE.txt are extracted, and
				// each entry's file name alone is kept, so no entry can write outside the staging
				// folder.
				if (name.StartsWith($"{Build}/bin/", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
					path = Path.Combine(bin, Path.GetFileName(name));
				} else if (name.Equals($"{Build}/LICENSE.txt", StringComparison.OrdinalIgnoreCase)) {
					path = Path.Combine(staging, Build, "LICENSE.txt");
				}
				// An entry whose name ends in "/" has no file name, so it is skipped rather than
				// written out as a file.
				if (path != null && Path.GetFileName(path).Length > 0) {
					entry.ExtractToFile(path, overwrite: true);
				}
			}
			// Only avcodec is checked here, while Installed() also needs avutil; if avutil is
			// missing the install fails only after the move.
			if (!File.Exists(Path.Combine(bin, "avcodec-63.dll"))) {
				throw new InvalidDataException($"the package has no bin\\avcodec-63.dll");
			}
			if (Directory.Exists(target)) {
				Directory.Delete(target, recursive: true);
			}
			// Only the build folder is moved, so the target is the build's own folder and holds
			// bin and LICENSE.txt.
			Directory.Move(Path.Combine(staging, Build), target);
		}, ct);
		try {
			Directory.Delete(Path.Combine(Folder, "download"), recursive: true);
		} catch (IOException) { }
		// The installed folder is looked up again, so the value returned is the same one a later
		// Installed() call gives.
		string installedBin = Installed() ?? throw new InvalidDataException("the libraries are not where they were unpacked");
		status?.Report($"The FFmpeg {Version} libraries are installed in {installedBin}.");
		return installedBin;
	}

	#region macOS

	// On macOS the libraries come as one package per architecture from the maker's own site, pinned by its sha256 and size.

	/// <summary>The Mac build's source.</summary>
	public const string MacSource = "BrameMex LLC's own build on www.builds.example";

	public const string MacVersion = Version;
	public const string MacPackage = $"{Version}-2";
	public const string MacLicense = "LGPL version 2.1 or later";

	public const string MacPage = $"https://www.builds.example/software/libraries/ffmpeg-lgpl-mac/{MacPackage}/";
	public const string MacSourceCode = $"https://www.builds.example/software/libraries/ffmpeg-lgpl-mac/{MacPackage}/source/";

	/// <summary>The Apple Silicon build's name, its sha256 and size.</summary>
	public const string MacArm64Build = $"ffmpeg-lgpl-{MacPackage}-macos-arm64";
	public const string MacArm64Sha256 = "113e8c357376cbe65957657f472aaae86005207d0da47d00740ea90e7138caa2";
	public const long MacArm64Bytes = 11_498_973;

	/// <summary>The Intel build's name, its sha256 and size.</summary>
	public const string MacX64Build = $"ffmpeg-lgpl-{MacPackage}-macos-x86_64";
	public const string MacX64Sha256 = "32fea33dd7e7d49632841cee83d335cf1be200cbc3113add4712c868b999abea";
	public const long MacX64Bytes = 13_174_212;

	/// <summary>The libraries the Mac build must hold.</summary>
	public static readonly IReadOnlyList<string> MacLibraries = new[] {
		"libavutil.61.dylib", "libavcodec.63.dylib", "libavformat.63.dylib",
		"libavfilter.12.dylib", "libswscale.10.dylib", "libswresample.7.dylib"
	};

	private static bool Arm => RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
	private static string MacBuild => Arm ? MacArm64Build : MacX64Build;
	private static string MacSha256 => Arm ? MacArm64Sha256 : MacX64Sha256;

	public static string VersionHere => OperatingSystem.IsMacOS() ? MacVersion : Version;

	/// <summary>The build on this platform, one line.</summary>
	public static string DescribedHere => OperatingSystem.IsMacOS() ? $"FFmpeg {MacVersion} (BrameMex package {MacPackage}, with libvmaf)" : $"FFmpeg {Version}";
	public static string SourceHere => OperatingSystem.IsMacOS() ? MacSource : Source;
	public static string LicenseHere => OperatingSystem.IsMacOS() ? MacLicense : License;
	public static long BytesHere => OperatingSystem.IsMacOS() ? (Arm ? MacArm64Bytes : MacX64Bytes) : Bytes;
	public static string PageHere => OperatingSystem.IsMacOS() ? MacPage : ReleasePage;
	public static string SourceCodeHere => OperatingSystem.IsMacOS() ? MacSourceCode : SourceCode;

	private static string? InstalledOnMac() {
		string folder = Path.Combine(Folder, MacBuild);
		return MacLibraries.All(n => File.Exists(Path.Combine(folder, n))) ? folder : null;
	}

	private static async Task<string> InstallOnMac(IProgress<string>? status, IProgress<DownloadProgress>? progress, CancellationToken ct) {
		if (InstalledOnMac() is string installed) {
			status?.Report($"The FFmpeg {Version} libraries are already installed.");
			return installed;
		}
		string zip = Path.Combine(Folder, "download", $"{MacBuild}.zip");
		status?.Report($"Downloading the FFmpeg {Version} libraries from {MacSource}...");
		await Downloader.Download($"{MacPage}{MacBuild}.zip", zip, MacSha256, progress, ct);
		status?.Report("Checksum matches. Unpacking the libraries...");
		string staging = Path.Combine(Folder, "download", "unpack");
		string target = Path.Combine(Folder, MacBuild);
		await Task.Run(() => {
			if (Directory.Exists(staging)) {
				Directory.Delete(staging, recursive: true);
			}
			Directory.CreateDirectory(staging);
			// The trailing separator stops a sibling folder that shares the staging folder's name
			// as a prefix from passing the check.
			string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
			using ZipArchive archive = ZipFile.OpenRead(zip);
			foreach (ZipArchiveEntry entry in archive.Entries) {
				ct.ThrowIfCancellationRequested();
				string name = entry.FullName.Replace('\\', '/');
				// the package's entries can't be allowed to leave the folder they're opened in
				string path = Path.GetFullPath(Path.Combine(staging, name));
				// This ordinal check runs for every entry, so a "../" path or an absolute path
				// ends the install before anything is written outside the staging folder.
				if (!path.StartsWith(root, StringComparison.Ordinal)) {
					throw new InvalidDataException($"the package holds a file outside its folder: {name}");
				}
				if (name.EndsWith('/')) {
					Directory.CreateDirectory(path);
				} else {
					Directory.CreateDirectory(Path.GetDirectoryName(path)!);
					entry.ExtractToFile(path, overwrite: true);
				}
			}
			foreach (string library in MacLibraries) {
				// The libraries must sit at the top of the package, since the installed check
				// looks for them directly in the target folder.
				if (!File.Exists(Path.Combine(staging, library))) {
					throw new InvalidDataException($"the package has no {library}");
				}
			}
			if (Directory.Exists(target)) {
				Directory.Delete(target, recursive: true);
			}
			Directory.Move(staging, target);
		}, ct);
		try {
			Directory.Delete(Path.Combine(Folder, "download"), recursive: true);
		} catch (IOException) { }
		string folder = InstalledOnMac() ?? throw new InvalidDataException("the libraries are not where they were unpacked");
		status?.Report($"The FFmpeg {Version} libraries are installed in {folder}.");
		return folder;
	}

	#endregion
}
