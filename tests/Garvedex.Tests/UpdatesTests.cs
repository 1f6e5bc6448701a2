/*
 * Tests for the update client: Answering stands in for HTTP and records requests, Breaking makes a
 * download fail or hang after its data, and Item builds feed entries signed over
 * UpdateRules.Statement. They cover feed parsing and signature checks, choice by version,
 * architecture and OS, resumed downloads, hash and length checks, stalls and cancellation.
 */
using System.Net;
using System.Security.Cryptography;
using Zentanix.Updates;

namespace Garvedex.Tests;

/// <summary>Answers UpdateClient's requests the way a test says, and keeps them.</summary>
sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // Requests are kept in order so a test can inspect the Range header of a retry.
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }
}

/// <summary>Gives its bytes, then breaks or hangs instead of ending.</summary>
sealed class Breaking(byte[] data, bool hang) : MemoryStream(data)
{
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
    {
        // Once the base stream is exhausted, the stream throws or waits until cancelled instead of
        // returning 0.
        var got = await base.ReadAsync(buffer, cancel);
        if (got > 0) return got;
        if (!hang) throw new IOException("connection reset");
        await Task.Delay(Timeout.Infinite, cancel);
        return 0;
    }
}

public class UpdatesTests
{
    const string Feed = "garvedex-windows";
    readonly TestKey _key = new();
    readonly byte[] _installer = RandomNumberGenerator.GetBytes(300_000);

    UpdateItem Item(string version = "1.3.0", long build = 7, string arch = "x64", string? minOs = null,
        byte[]? data = null, TestKey? signer = null)
    {
        data ??= _installer;
        // The hash is lower-case hex over the whole installer, and the signature covers the
        // statement built from the feed, version, build, architecture, minimum OS, length, hash
        // and notes.
        var sha = Convert.ToHexStringLower(SHA256.HashData(data));
        // Every URL uses one host, with a path made from the feed name and version.
        var url = $"https://updates.zentanix.example/files/{Feed}-{version}/setup.exe";
        var notes = new Dictionary<string, string> { ["en"] = "Faster", ["ru"] = "Быстрее" };
        var statement = UpdateRules.Statement(Feed, version, build, arch, minOs, data.Length, sha, notes);
        return new UpdateItem(version, build, url, data.Length, arch, sha, (signer ?? _key).Sign(statement),
            "windows", minOs) { Notes = notes };
    }

    /// <summary>
    /// The client believes it runs 1.2.0 build 3 on arm64 at OS build 22631; Delay completes at
    /// once so retries do not wait, and Stall is 3 seconds.
    /// </summary>
    UpdateClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer, out Answering handler,
        string folder) =>
        new(Feed, "1.2.0", 3, folder, handler = new Answering(answer))
        {
            Keys = [_key.Public], Arch = "arm64", OsBuild = 22631,
            Delay = (_, _) => Task.CompletedTask, Stall = TimeSpan.FromSeconds(3),
        };

    /// <summary>
    /// Renders an item as a Sparkle feed entry, with the architecture, hash and signature as
    /// attributes in the z namespace.
    /// </summary>
    static string Xml(UpdateItem i) => $"""
        <item><sparkle:shortVersionString>{i.Version}</sparkle:shortVersionString><sparkle:version>{i.Build}</sparkle:version>
        {string.Join("", i.Notes.Select(n => $"<description xml:lang=\"{n.Key}\">{n.Value}</description>"))}
        {(i.MinOs is null ? "" : $"<sparkle:minimumSystemVersion>{i.MinOs}</sparkle:minimumSystemVersion>")}
        <enclosure url="{i.Url}" length="{i.Length}" sparkle:os="{i.Os}" z:arch="{i.Arch}" z:sha256="{i.Sha256}" z:signature="{i.Signature}"/></item>
        """;

    [Fact]
    public async Task CheckFindsTheSignedUpdateInTheFeed()
    {
        // 1.4.0 is signed by an unknown key and must be ignored, leaving 1.3.0 as the newest
        // offer.
        var feed = $"""
            <rss xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle" xmlns:z="https://zentanix.example/xmlns/updates"><channel>
            {Xml(Item("1.2.5"))}{Xml(Item("1.3.0"))}{Xml(Item("1.4.0", signer: new TestKey()))}
            </channel></rss>
            """;
        var client = Client(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(feed) },
            out var handler, Temp.Folder());
        var result = await client.CheckAsync();
        Assert.Equal(CheckStatus.Available, result.Status);
        Assert.Equal("1.3.0", result.Update!.Version);
        Assert.Equal("Быстрее", result.Update.NotesIn("ru"));
        Assert.Equal(client.FeedUrl, handler.Requests[0].RequestUri);
        client.Skip("1.3.0");
        // After 1.3.0 is skipped, the next check offers 1.2.5.
        Assert.Equal("1.2.5", (await client.CheckAsync()).Update!.Version);
    }

    [Fact]
    public void PickTakesTheNewestThatSuitsThisMachine()
    {
        // Pick runs for a machine with 1.2.0 build 3 installed, on arm64 at OS build 22631,
        // trusting only the test key.
        UpdateItem? Pick(string? skipped = null, string? minimum = null, params UpdateItem[] items) =>
            UpdateRules.Pick(items, Feed, "1.2.0", 3, "arm64", 22631, skipped, [_key.Public], minimum);

        var x64 = Item("1.3.0");
        var arm = Item("1.3.0", arch: "arm64");
        // An arm64 build is chosen over the x64 build of the same version.
        Assert.Same(arm, Pick(null, null, x64, arm));
        // An x86 build is passed over in favour of x64.
        Assert.Same(x64, Pick(null, null, x64, Item("1.3.0", arch: "x86")));
        // 1.4.0 needs OS build 26100, above 22631, so the older x64 item is chosen.
        Assert.Same(x64, Pick(null, null, x64, Item("1.4.0", minOs: "10.0.26100")));
        Assert.Same(x64, Pick("1.4.0", null, x64, Item("1.4.0")));
        // A required minimum of 1.5.0 rules out the 1.3.0 offer.
        Assert.Null(Pick(null, "1.5.0", x64));
        // Items no newer than the installed 1.2.0 build 3 are not offered.
        Assert.Null(Pick(null, null, Item("1.2.0", build: 3), Item("1.1.0")));
        // An item with no OS, or with its URL on another host, is refused.
        Assert.Null(Pick(null, null, x64 with { Os = null }));
        Assert.Null(Pick(null, null, x64 with { Url = "https://example.org/files/garvedex-windows-1.3.0/setup.exe" }));
    }

    HttpResponseMessage Serve(HttpRequestMessage request, bool brokenFirst, bool hang, ref int calls, byte[]? data = null)
    {
        data ??= _installer;
        calls++;
        // The start of the Range header decides where the served bytes begin, and a non-zero start
        // is answered with 206.
        var from = (int)(request.Headers.Range?.Ranges.First().From ?? 0);
        // On the first call, a broken or hanging response delivers only the first 100,000 bytes.
        if (calls == 1 && (brokenFirst || hang))
            return new HttpResponseMessage(HttpStatusCode.OK)
                { Content = new StreamContent(new Breaking(data[..100_000], hang)) };
        return new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            { Content = new ByteArrayContent(data[from..]) };
    }

    [Fact]
    public async Task DownloadResumesAfterABreakAndReusesTheFile()
    {
        var folder = Temp.Folder();
        int calls = 0;
        var client = Client(r => Serve(r, brokenFirst: true, hang: false, ref calls), out var handler, folder);
        var progress = new List<double>();
        var path = await client.DownloadInstallerAsync(Item(), p => { lock (progress) progress.Add(p); });
        Assert.Equal(_installer, File.ReadAllBytes(path));
        // The retry asks for bytes from 100,000, where the broken response stopped, and the .part
        // file is gone once the download is done.
        Assert.Equal(100_000, handler.Requests[1].Headers.Range!.Ranges.First().From);
        Assert.False(File.Exists(path + ".part"));
        Assert.Equal(2, calls);
        // A second download of the same item returns the finished file without a new request.
        Assert.Equal(path, await client.DownloadInstallerAsync(Item()));
        Assert.Equal(2, calls);
        // Progress may be reported after the call returns, so the test polls for about five
        // seconds until 1.0 appears.
        for (int wait = 0; wait < 50; wait++)
        {
            lock (progress) if (progress.Contains(1.0)) break;
            await Task.Delay(100);
        }
        lock (progress) Assert.Equal(1.0, progress.Max());
    }

    [Fact]
    public async Task ADamagedDownloadIsRefusedAndRemoved()
    {
        var folder = Temp.Folder();
        int calls = 0;
        var wrong = (byte[])_installer.Clone();
        // Flipping one bit of the last byte breaks the SHA-256 match.
        wrong[^1] ^= 1;
        var client = Client(r => Serve(r, false, false, ref calls, wrong), out _, folder);
        var e = await Assert.ThrowsAsync<UpdateException>(() => client.DownloadInstallerAsync(Item()));
        Assert.Equal(UpdateProblem.Damaged, e.Problem);
        // A refused download leaves nothing in the folder.
        Assert.Empty(Directory.GetFiles(folder));

        // Ten bytes beyond the stated length are also refused as Damaged.
        var longer = _installer.Concat(new byte[10]).ToArray();
        client = Client(r => Serve(r, false, false, ref calls, longer), out _, folder);
        e = await Assert.ThrowsAsync<UpdateException>(() => client.DownloadInstallerAsync(Item()));
        Assert.Equal(UpdateProblem.Damaged, e.Problem);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task AStallIsATimeoutAndACancelIsACancel()
    {
        int calls = 0;
        var client = Client(r => new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StreamContent(new Breaking(_installer[..10], hang: true)) }, out _, Temp.Folder());
        // The stream gives ten bytes and then hangs; with no cancel token, the stall limit turns
        // this into TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => client.DownloadInstallerAsync(Item()));

        client = Client(r => Serve(r, false, hang: true, ref calls), out _, Temp.Folder());
        // A 50 ms cancel fires well before the 3-second stall limit, so the hang ends as a
        // cancellation and not as a timeout.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));
        var e = await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => client.DownloadInstallerAsync(Item(), cancel: cancel.Token));
        Assert.IsNotType<TimeoutException>(e);
    }
}
