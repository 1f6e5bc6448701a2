/*
 * Checks that Changelog.Parse reads versions and dates from Markdown, and that Changelog.Text
 * prints one version's sections as bulleted lists.
 */
using Zentanix.Changelogs;

namespace Garvedex.Tests;

public class ChangelogTests
{
    const string Text = """
        # Changelog
        ## [1.2.0] - 2026-11-01
        ### Added
        - Scrolling capture
          of long pages
        - OCR
        ### Empty
        ## Unreleased
        - ignored
        ## [1.1.0] - 2026-10-01
        - before any section
        ### Fixed
        - Crash on start
        """;

    [Fact]
    public void ParsesVersionsAndPrintsOne()
    {
        // The line ends become CRLF, yet the printed text uses plain newlines; the Unreleased
        // block, the empty section and the item before any section are all missing from the
        // expected output.
        var versions = Changelog.Parse(Text.Replace("\n", "\r\n"));
        Assert.Equal(["1.2.0", "1.1.0"], versions.Select(v => v.Version));
        Assert.Equal("2026-11-01", versions[0].Date);
        Assert.Equal("Added:\n• Scrolling capture of long pages\n• OCR", Changelog.Text(versions[0]));
        Assert.Equal("Fixed:\n• Crash on start", Changelog.Text(versions[1]));
    }
}
