/*
 * Tests that DotNetReleases rates a .NET runtime against a releases index. The first test points
 * BRAMEMEX_DOTNET_INDEX at a temp file so that Best reads that index, then passes a runtime
 * version and a fixed day to Check. The second test checks the index built into the program.
 */
using BrameMex.AppKit.Setup;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class DotNetReleasesTests
{
    [Theory]
    [InlineData("8.0.26", SetupStatus.Done, null)]                         // the channel's latest
    [InlineData("8.0.20", SetupStatus.OutOfDate, "dotnet-patch:8.0.26")]   // a newer patch is out
    [InlineData("7.0.20", SetupStatus.OutOfDate, "dotnet-eol:7.0")]        // the channel has ended
    public void Check_rates_the_runtime_against_the_index_on_disk(string runtime, SetupStatus status, string? notice)
    {
        // The index file goes in a fresh temp folder, so each theory case writes its own copy.
        var index = Path.Combine(Directory.CreateTempSubdirectory("appkit-dotnet").FullName, "releases-index.json");
        File.WriteAllText(index, """
            {"releases-index": [
              {"channel-version": "8.0", "latest-runtime": "8.0.26", "security": true, "support-phase": "active", "eol-date": "2026-11-10", "release-type": "lts"},
              {"channel-version": "7.0", "latest-runtime": "7.0.20", "security": true, "support-phase": "eol", "eol-date": "2024-05-14", "release-type": "sts"}
            ]}
            """);
        // This variable is what points Best at the file written above. The finally block clears it
        // because environment variables are shared by the whole process.
        Environment.SetEnvironmentVariable("BRAMEMEX_DOTNET_INDEX", index);
        try
        {
            var (channels, source) = DotNetReleases.Best();
            // In the third case 7.0.20 is the 7.0 channel's latest runtime, yet the expected
            // result is OutOfDate with an eol notice, because that channel's support-phase is
            // "eol".
            var item = DotNetReleases.Check(Version.Parse(runtime), new DateTime(2026, 6, 1), channels, source, "Move on.");

            Assert.Equal(status, item.Status);
            Assert.Equal(notice, item.NoticeKey);
            // IsProblem is expected to be true exactly when the status is not Done.
            Assert.Equal(status != SetupStatus.Done, item.IsProblem);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRAMEMEX_DOTNET_INDEX", null);
        }
    }

    [Fact]
    public void The_index_built_in_lists_the_channel_this_runs_on()
    {
        var channels = DotNetReleases.BuiltIn();

        // The channel is built from the running runtime's Major.Minor, for example "8.0", so the
        // built-in index must list that channel with a latest version.
        Assert.Contains(channels, c => c.Channel == $"{Environment.Version.Major}.{Environment.Version.Minor}" && c.LatestVersion != null);
    }
}
