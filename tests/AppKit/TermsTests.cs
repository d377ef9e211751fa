/*
 * Tests the terms gate. TermsLogic.Mode compares the accepted version with the current one, and
 * TermsDoc.Load reads the shipped terms, which must open with a title, hold a heading and fill in
 * the accepted line.
 */
using BrameMex.AppKit.Terms;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class TermsTests
{
    [Theory]
    [InlineData(0, 1, TermsMode.New)]        // first start: nothing accepted yet
    [InlineData(1, 2, TermsMode.Changed)]    // an older version was accepted
    [InlineData(2, 2, TermsMode.None)]       // the current version is accepted
    public void Mode_says_whether_and_why_the_gate_shows(int accepted, int current, TermsMode expected)
    {
        // Zero means nothing has been accepted; an accepted number below the current one means the
        // terms changed; equal numbers mean no gate.
        Assert.Equal(expected, TermsLogic.Mode(accepted, current));
    }

    [Fact]
    public void The_shipped_terms_load_with_their_gate_strings()
    {
        var doc = TermsDoc.Load();

        Assert.True(doc.Version > 0);
        Assert.Equal(TermsBlockKind.Title, doc.Blocks()[0].Kind);
        Assert.Contains(doc.Blocks(), b => b.Kind == TermsBlockKind.Heading);
        // AcceptedLine puts the version number and the given date text into the sentence as
        // passed.
        Assert.Equal("You accepted version 1 of the Terms of Use on Jul 12, 2026.",
            doc.AcceptedLine(1, "Jul 12, 2026"));
    }
}
