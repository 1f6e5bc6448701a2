using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Zentanix.Updates;

// Reads the generated feed. The feed comes from its owner; but it may be changed somewhere along the way.
public static class UpdateFeed
{
    // A feed without dozens of versions; whatever does not fit here was changed.
    public const int MaxBytes = 5 * 1024 * 1024;

    public static List<UpdateItem>? Parse(byte[] data)
    {
        var items = new List<UpdateItem>();
        // Oversized input is refused before the XML parser sees any of it.
        if (data.Length > MaxBytes) return null;

        XDocument document;
        try
        {
            using var stream = new MemoryStream(data);
            // With DTDs prohibited and no resolver, entities are never expanded and nothing is
            // fetched. A DOCTYPE makes the reader throw an XmlException, which yields null.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaxBytes,
            };
            using var reader = XmlReader.Create(stream, settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            // Null means the feed as a whole is unusable. An empty list means it was read but no
            // entry was complete.
            return null;
        }
        // Only the local name is compared, so any namespace on the rss root is accepted.
        if (document.Root?.Name.LocalName != "rss") return null;

        // Descendants finds items at any depth. An incomplete item is dropped on its own without
        // failing the feed.
        foreach (var item in document.Descendants("item"))
        {
            var parsed = ParseItem(item);
            if (parsed != null) items.Add(parsed);
        }
        return items;
    }

    private static readonly XNamespace Sparkle =
        "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private static readonly XNamespace Zentanix =
        "https://zentanix.example/xmlns/updates";
    private static readonly XNamespace Xml = XNamespace.Xml;

    private static UpdateItem? ParseItem(XElement item)
    {
        var enclosure = item.Element("enclosure");
        var shortVersion = item.Element(Sparkle + "shortVersionString")?.Value;
        // NumberStyles.None admits digits only, so "-1", " 5" or a value beyond long drops the
        // item.
        if (enclosure is null || shortVersion is null
            || !long.TryParse(item.Element(Sparkle + "version")?.Value,
                NumberStyles.None, CultureInfo.InvariantCulture, out var build))
            return null;
        // A length of zero passes here. IsGenuine turns it away later.
        if (!long.TryParse((string?)enclosure.Attribute("length"),
                NumberStyles.None, CultureInfo.InvariantCulture, out var length))
            return null;
        var url = (string?)enclosure.Attribute("url");
        var arch = (string?)enclosure.Attribute(Zentanix + "arch");
        var sha256 = (string?)enclosure.Attribute(Zentanix + "sha256");
        var signature = (string?)enclosure.Attribute(Zentanix + "signature");
        // Only presence is checked here. The form of these values is checked in
        // UpdateRules.IsGenuine.
        if (url is null || arch is null || sha256 is null || signature is null) return null;

        var notes = new Dictionary<string, string>();
        // A description without xml:lang counts as English. For a repeated language the last one
        // wins.
        foreach (var description in item.Elements("description"))
            notes[(string?)description.Attribute(Xml + "lang") ?? "en"] = description.Value;

        // Os may be null here, but Suits accepts only "windows", so such an item is never picked.
        return new UpdateItem(shortVersion, build, url, length, arch, sha256, signature,
            (string?)enclosure.Attribute(Sparkle + "os"),
            item.Element(Sparkle + "minimumSystemVersion")?.Value)
            { Notes = notes };
    }
}

public static class UpdateRules
{
    /// <summary>
    /// First line of every statement. Changing it makes every existing signature fail.
    /// </summary>
    public const string StatementHeader = "zentanix-update-1";

    // Caps every regex in this file against a pathological (ReDoS) input;
    // on timeout .NET throws a RegexMatchTimeoutException. Security statements are one short line.
    private static readonly TimeSpan RegexLimit = TimeSpan.FromSeconds(1);

    // What the signature vouches for. Feed and file say it together; either on its
    // own could be passed off as something else.
    public static string Statement(string feed, string version, long build, string arch,
        string? minOs, long length, string sha256, IReadOnlyDictionary<string, string> notes)
    {
        // Fields are separated by newlines, which is why IsGenuine refuses line breaks in arch,
        // minOs and version. Numbers are formatted invariantly: build 42 is always "42".
        string[] fields =
        [
            StatementHeader, feed, version, build.ToString(CultureInfo.InvariantCulture),
            arch, minOs ?? "", length.ToString(CultureInfo.InvariantCulture), sha256,
            NotesHash(notes),
        ];
        // The trailing newline is part of the signed text and must be signed byte for byte.
        return string.Join('\n', fields) + "\n";
    }

    // sorts text keys with ordinal comparison
    public static string NotesHash(IReadOnlyDictionary<string, string> notes)
    {
        var builder = new System.Text.StringBuilder();
        // Ordinal key order and "\r\n" turned into "\n" make the hash independent of dictionary
        // order and line endings. The \0 separators keep key and text apart: {"de": "a"} hashes
        // "de\0a\0".
        foreach (var key in notes.Keys.OrderBy(k => k, StringComparer.Ordinal))
            builder.Append(key).Append('\0')
                .Append(notes[key].Replace("\r\n", "\n", StringComparison.Ordinal)).Append('\0');
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(builder.ToString())));
    }

    public static bool VerifySignature(string text, string signature,
        IEnumerable<string> trustedKeys)
    {
        byte[] mark;
        // Malformed Base64 fails verification instead of throwing.
        try { mark = Convert.FromBase64String(signature); }
        catch (FormatException) { return false; }
        // Ed25519 signatures are 64 bytes; any other length is refused before a key is tried.
        if (mark.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize) return false;
        var data = System.Text.Encoding.UTF8.GetBytes(text);
        // One matching trusted key is enough. An empty key list always yields false.
        foreach (var key in trustedKeys)
        {
            var bytes = Convert.FromBase64String(key);
            if (bytes.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize) continue;
            if (Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(mark, 0, bytes, 0,
                    data, 0, data.Length)) return true;
        }
        return false;
    }

    // We promise users downloads from ours. A throwaway feed of their own fails here.
    // Version and feed are in the address too; the feed might not be the right one,
    // and files left sitting in public would not be used by anyone else.
    public static bool IsOurAddress(string url, string feed, string version)
    {
        // Escaped, so dots match only themselves. Feed "app" with version "1.2.3" requires the
        // folder "app-1.2.3".
        var name = Regex.Escape(feed + "-" + version);
        // Refuses ".." anywhere, including inside a file name the character class would allow.
        if (url.Contains("..", StringComparison.Ordinal)) return false;
        // \z anchors the very end, unlike $, which allows a trailing newline. The file name is one
        // segment, with no slash, query or fragment.
        return Regex.IsMatch(url,
            $@"^https://updates\.zentanix\.example/files/{name}/[A-Za-z0-9._-]+\z",
            RegexOptions.None, RegexLimit)
            || Regex.IsMatch(url,
                $@"^https://github\.com/zentanix-example/updates/releases/download/{name}/[A-Za-z0-9._-]+\z",
                RegexOptions.None, RegexLimit);
    }

    // GitHub serves release files through storage under its own adresses; elsewhere there is no one else we need to follow.
    public static bool MayRedirect(Uri from, Uri to) =>
        from.Host == "github.com" && to.Scheme == Uri.UriSchemeHttps
        && to.Host.EndsWith(".githubusercontent.com", StringComparison.Ordinal);

    /// <summary>
    /// Null counts as one line, so a missing MinOs passes.
    /// </summary>
    private static bool IsOneLine(string? s) => s == null || !s.AsSpan().ContainsAny('\n', '\r');

    // Exactly this, and nothing around it, does go into the statement.
    public static bool IsGenuine(UpdateItem item, string feed, IEnumerable<string> trustedKeys) =>
        item.Length > 0 && IsOneLine(item.Arch) && IsOneLine(item.MinOs) && IsOneLine(item.Version)
        && Regex.IsMatch(item.Sha256, "^[0-9a-f]{64}\\z", RegexOptions.None, RegexLimit)
        && Regex.IsMatch(item.Version, "^[0-9]+\\.[0-9]+\\.[0-9]+\\z", RegexOptions.None, RegexLimit)
        && UpdateRules.IsOurAddress(item.Url, feed, item.Version)
        && UpdateRules.VerifySignature(
            UpdateRules.Statement(feed, item.Version, item.Build, item.Arch, item.MinOs, item.Length, item.Sha256, item.Notes),
            item.Signature, trustedKeys);

    // Compares version strings by number: "13.2.6" is above "13.2.5", "1.9.0" above "1.8.9".
    public static int Compare(string a, string b)
    {
        // Parts that are not plain digits, or too large for a long, count as 0, so "1.x" equals
        // "1.0".
        static long[] Parts(string s) =>
            [.. s.Split('.')
                .Select(p => long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)];

        var x = Parts(a);
        var y = Parts(b);
        // Missing parts count as 0, so "1.2" equals "1.2.0".
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int n = (i < x.Length ? x[i] : 0L).CompareTo(i < y.Length ? y[i] : 0L);
            if (n != 0) return n;
        }
        return 0;
    }

    // An equal version number still counts as newer if the build is higher.
    public static bool IsNewer(UpdateItem item, string version, long build) =>
        Compare(item.Version, version) > 0
        || (Compare(item.Version, version) == 0 && item.Build > build);
  
    // The feed lists every operating system's files together. A file for another operating system,
    // for a processor type other than ours (x64 excepted), or for a newer Windows build is not ours.
    private static bool Suits(UpdateItem item, string arch, int osBuild)
    {
        if (item.Os != "windows") return false;
        // An x64 file is accepted whatever arch is passed in.
        if (item.Arch != arch && item.Arch != "x64") return false;
        if (item.MinOs == null) return true;
        // Only the third part counts: "10.0.22000" needs osBuild 22000 or more. Fewer parts or a
        // non-number there imposes no limit.
        var parts = item.MinOs.Split('.');
        return parts.Length < 3
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var minBuild)
            || osBuild >= minBuild;
    }

    // The newest item we can both install on this machine and trust.
    // Items below minimum (when given), the skipped version and anything not newer than what runs are left out.
    // On the same version and build, the file for this processor type wins over one for another.
    public static UpdateItem? Pick(IEnumerable<UpdateItem> items, string feed, string version,
        long build, string arch, int osBuild, string? skipped, IEnumerable<string> trustedKeys,
        string? minimum = null)
    {
        UpdateItem? best = null;
        foreach (var item in items)
        {
            if (minimum != null && Compare(item.Version, minimum) < 0) continue;
            // Skipped is compared as exact text, so every build of that version is left out.
            // Short-circuiting means signatures are verified only for items that passed the
            // cheaper checks.
            if (item.Version == skipped || !IsNewer(item, version, build)
                || !Suits(item, arch, osBuild) || !IsGenuine(item, feed, trustedKeys)) continue;
            // A tie means the same version number and build. The file for this arch then replaces
            // an x64 one, never the reverse; otherwise the first item stays.
            var tie = best != null && Compare(item.Version, best.Version) == 0 && item.Build == best.Build;
            if (best == null
                || IsNewer(item, best.Version, best.Build)
                || (tie && item.Arch == arch && best.Arch != arch))
                best = item;
        }
        // Null when nothing qualifies, including for an empty list.
        return best;
    }

    // Hex with lowercase
    public static string Sha256Hex(Stream stream) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
}
