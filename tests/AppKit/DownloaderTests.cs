/*
 * Tests Downloader against a local HttpListener that answers three requests: the checksum text and
 * two downloads of the same random body. The first download gets the hash read from the .sha256
 * text and must keep the file. The second gets a non-matching hash, must throw, and must leave no
 * file behind.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BrameMex.AppKit.Downloads;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class DownloaderTests
{
    [Fact]
    public async Task Download_keeps_a_file_only_when_its_sha256_matches()
    {
        var body = RandomNumberGenerator.GetBytes(200_000);
        var sha256 = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        // A TcpListener on port 0 is given a free port by the OS, then stopped so that the
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            // Exactly three requests are served, matching the GetText call and the two Download
            // calls below. Awaiting serving shows that all three arrived.
            for (var i = 0; i < 3; i++)
            {
                var context = await listener.GetContextAsync();
                var bytes = context.Request.Url!.AbsolutePath.EndsWith(".sha256")
                    ? System.Text.Encoding.ASCII.GetBytes(sha256.ToUpperInvariant() + " *tool.zip\n") : body;
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        var folder = Directory.CreateTempSubdirectory("appkit-download").FullName;
        var url = $"http://127.0.0.1:{port}/tool.zip";
        var good = Path.Combine(folder, "good", "tool.zip");
        var bad = Path.Combine(folder, "bad", "tool.zip");
        var reports = new List<DownloadProgress>();

        var expected = Downloader.FirstSha256(await Downloader.GetText(url + ".sha256", CancellationToken.None));
        await Downloader.Download(url, good, expected!, new Progress<DownloadProgress>(reports.Add), CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Downloader.Download(url, bad, new string('0', 64), null, CancellationToken.None));
        await serving;

        Assert.Equal(sha256, expected);
        Assert.Equal(body, File.ReadAllBytes(good));
        // GetFiles would throw on a missing folder, so the target folder must exist yet hold no
        // file after the failed check.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(bad)!));
        // Progress<T> posts its reports asynchronously, so the short wait lets them arrive before
        // the test looks for a report at the full length.
        await Task.Delay(100);    // Progress posts its reports
        Assert.Contains(reports, r => r.Bytes == body.Length && r.Total == body.Length);
    }
}
