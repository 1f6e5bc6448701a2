/*
 * Parses Markdown-style changelog text into versions, each holding named sections of bullet items.
 * It can also render one version as plain text. Parse reads the lines once and keeps the current
 * version, section and item list in local variables. Two nested closers flush that state into the
 * result when a new heading starts and again at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zentanix.Changelogs;

public sealed record ChangelogVersion(
    string Version,
    string Date,
    IReadOnlyList<(string Name, IReadOnlyList<string> Items)> Sections);

public static partial class Changelog
{
    /// <summary>
    /// Group 1 takes three dotted numbers and group 2 the first non-space token after the dash, so
    /// "## [1.2.3] - x" yields "1.2.3" and "x".
    /// </summary>
    [GeneratedRegex(@"^## \[(\d+\.\d+\.\d+)\]\s*-\s*(\S+)")]
    private static partial Regex VersionLine();

    public static IReadOnlyList<ChangelogVersion> Parse(string text)
    {
        var versions = new List<ChangelogVersion>();
        string? version = null, date = null, section = null;
        var sections = new List<(string, IReadOnlyList<string>)>();
        List<string>? items = null;

        void CloseSection()
        {
            // A section heading with no bullets under it is dropped.
            if (section != null && items != null && items.Count > 0)
                sections.Add((section, items));
            section = null;
            items = null;
        }

        void CloseVersion()
        {
            CloseSection();
            if (version != null)
                versions.Add(new ChangelogVersion(version, date ?? "", sections));
            version = null;
            // A fresh list is needed because the version just added keeps the old one as its
            // Sections.
            sections = [];
        }

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                // Any "## " heading ends the current version. If the heading does not match,
                // version stays null and lines are ignored until the next matching heading.
                CloseVersion();
                var m = VersionLine().Match(line);
                if (m.Success)
                {
                    version = m.Groups[1].Value;
                    date = m.Groups[2].Value;
                }
            }
            else if (version != null)
            {
                if (line.StartsWith("### ", StringComparison.Ordinal))
                {
                    CloseSection();
                    section = line[4..].Trim();
                    items = [];
                }
                else if (line.StartsWith("- ", StringComparison.Ordinal))
                {
                    // Bullets before any "### " heading are dropped, since items is still null.
                    items?.Add(line[2..].Trim());
                }
                else if (line.StartsWith("  ", StringComparison.Ordinal) && items is { Count: > 0 })
                {
                    // A line indented two spaces joins the last bullet with one space, so "- Fix"
                    // then "  parser" gives "Fix parser".
                    items[^1] += " " + line.Trim();
                }
            }
        }
        // Flushes the last version, since no heading follows it.
        CloseVersion();
        return versions;
    }

    /// <summary>Formats one version's changes as plain text.</summary>
    public static string Text(ChangelogVersion version) =>
        string.Join("\n\n", version.Sections.Select(s =>
            $"{s.Name}:\n" + string.Join("\n", s.Items.Select(i => "• " + i))));
}
