using BrameMex.AppKit.Downloads;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class FfmpegInstallerTests
{
    [Theory]
    [InlineData("ffmpeg version 8.1-essentials_build-www.gyan.dev", "8.1", false)]
    [InlineData("ffmpeg version 9.0.2-0ubuntu0.24.04.1", "9.0.2", false)]
    [InlineData("ffmpeg version N-118896-g9f0970ee35-20250314", null, true)]
    [InlineData("ffmpeg version git-2025-03-14-abc", null, true)]
    [InlineData("could not run it: no such file", null, false)]
    public void Identify_tells_a_release_from_a_development_build(string line, string? release, bool development)
    {
        // Release lines give a dotted version, with the suffix after the dash dropped. Lines
        // starting "N-" or "git-" give no version but count as development, and an error text
        // gives neither.
        var (version, dev) = FfmpegInstaller.Identify(line);

        Assert.Equal(release, version?.ToString());
        Assert.Equal(development, dev);
    }

    [Fact]
    public void VersionLine_reads_the_first_line_up_to_the_copyright()
    {
        // A two-line shell script stands in for ffmpeg and is marked executable for the user.
        if (OperatingSystem.IsWindows()) return;    // the stand-in ffmpeg is a shell script
        var exe = Path.Combine(Directory.CreateTempSubdirectory("appkit-ffmpeg").FullName, "ffmpeg");
        File.WriteAllText(exe, "#!/bin/sh\necho \"ffmpeg version 9.0.2-test Copyright (c) 2000-2026 the FFmpeg developers\"\necho \"built with gcc\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal("ffmpeg version 9.0.2-test", FfmpegInstaller.VersionLine(exe));
        // A path that does not exist yields text beginning "could not run it: " rather than an
        // exception.
        Assert.StartsWith("could not run it: ", FfmpegInstaller.VersionLine(exe + "-missing"));
    }
}
