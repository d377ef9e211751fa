namespace BrameMex.AppKit.Downloads;

using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>How far a download has got: the bytes received and, when the server says it, the whole size.</summary>
public sealed record DownloadProgress(long Bytes, long? Total);

/// <summary>Fetches text and files over HTTP; a file is kept only when its sha256 matches.</summary>
public static partial class Downloader {
	private static readonly HttpClient Http = new();

	/// <summary>The body of a page, as text.</summary>
	public static Task<string> GetText(string url, CancellationToken ct) => Http.GetStringAsync(url, ct);

	/// <summary>The first sha256 (64 hex digits) a checksum file names, in lowercase; null if it names none.</summary>
	public static string? FirstSha256(string text) {
		Match match = Sha256Text().Match(text);
		return match.Success ? match.Value.ToLowerInvariant() : null;
	}

	/// <summary>Downloads a file to path, reporting progress. The download is written beside it and moved into place only when its sha256 matches; otherwise nothing is left and InvalidDataException is thrown.</summary>
	public static async Task Download(string url, string path, string sha256, IProgress<DownloadProgress>? progress, CancellationToken ct) {
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		string part = path + ".part";
		try {
			using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
			response.EnsureSuccessStatusCode();
			long? total = response.Content.Headers.ContentLength;
			string actual;
			using (Stream from = await response.Content.ReadAsStreamAsync(ct))
			using (FileStream to = File.Create(part))
			using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) {
				byte[] buffer = new byte[81920];
				long bytes = 0;
				int read;
				while ((read = await from.ReadAsync(buffer, ct)) > 0) {
					await to.WriteAsync(buffer.AsMemory(0, read), ct);
					hash.AppendData(buffer, 0, read);
					bytes += read;
					progress?.Report(new DownloadProgress(bytes, total));
				}
				actual = Convert.ToHexString(hash.GetHashAndReset());
			}
			if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase)) {
				throw new InvalidDataException($"the download's sha256 is {actual.ToLowerInvariant()}, not {sha256}");
			}
			File.Move(part, path, overwrite: true);
		} finally {
			// A failed, stopped or refused download leaves no file behind.
			if (File.Exists(part)) {
				File.Delete(part);
			}
		}
	}

	[GeneratedRegex(@"\b[0-9a-fA-F]{64}\b")]
	private static partial Regex Sha256Text();
}
