/*
 * Tests for the diagnostics library: error reports are posted to a local HTTP listener to check
 * consent, filtering and the per-kind cap; the file log is checked for its line format, the Line
 * event and rolling; ReportLimit and ReportCleaning are called directly. Log and ErrorReports are
 * static, so each test marks its text with probe prefixes and ignores everything else.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Zentanix.Diagnostics;

namespace Garvedex.Tests;

public class LogTests
{
    [Fact]
    public async Task ErrorReportsGoOnlyWithConsentAndAtMostThreeOfAKind()
    {
        // Binding to port 0 gets a free port, which is released and then given to HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var bodies = new List<string>();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try { context = await http.GetContextAsync(); } catch (Exception) { return; }
                Stream body = context.Request.InputStream;
                // Bodies may arrive gzip-compressed, so they are decompressed before being
                // recorded.
                if (context.Request.Headers["Content-Encoding"] == "gzip") body = new GZipStream(body, CompressionMode.Decompress);
                var text = await new StreamReader(body).ReadToEndAsync();
                // The server loop runs on another thread, so every access to bodies takes the
                // lock.
                lock (bodies) bodies.Add(text);
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });

        var allowed = false;
        // Consent is read through the callback at report time, and the filter drops any text
        // containing situation.
        ErrorReports.Start($"http://key@127.0.0.1:{port}/1", "test", () => allowed, text => text.Contains("situation"));
        Log.Error("consent-probe refused");
        // Flushing while consent is off settles the refused error before consent changes.
        ErrorReports.Flush();
        allowed = true;
        Log.Error("consent-probe situation");
        for (var i = 0; i < 5; i++) Log.Error($"consent-probe allowed {i}");
        ErrorReports.Flush();
        // Delivery is asynchronous, and the short wait lets the listener receive the posts before
        // they are checked.
        await Task.Delay(500);
        lock (bodies)
        {
            var all = string.Join("\n", bodies);
            Assert.DoesNotContain("consent-probe refused", all);
            Assert.DoesNotContain("consent-probe situation", all);
            // Five errors of one kind under consent yield exactly three reports.
            Assert.Equal(3, Enumerable.Range(0, 5).Count(i => all.Contains($"consent-probe allowed {i}")));
        }
    }

    [Fact]
    public void WritesTimestampedLinesRaisesLineAndRollsAtMaxSize()
    {
        var file = Path.Combine(Temp.Folder(), "logs", "app.log");
        var seen = new List<(string, bool)>();
        void OnLine(string text, bool error) { if (text.StartsWith("probe")) seen.Add((text, error)); }
        Log.Line += OnLine;
        try
        {
            Log.Start(file);
            Log.Info("probe one");
            Log.Error("probe two", new InvalidOperationException("x"));
            var lines = File.ReadAllLines(file);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO probe one$", lines[0]);
            // The timestamp yyyy-MM-dd HH:mm:ss.fff is 23 characters plus a space, so the level
            // starts at index 24; the file line adds the exception type and a hexadecimal code.
            Assert.StartsWith("ERROR probe two: InvalidOperationException 0x", lines[1][24..]);
            // Line gets the bare text, not the fault's description.
            Assert.Equal([("probe one", false), ("probe two: InvalidOperationException 0x80131509", true)], seen);

            // Over two million bytes push the file past MaxSize, so the next Write moves it to
            // app.log.old and starts a new file that holds only probe three.
            File.AppendAllText(file, new string('x', 2_000_001));
            Log.Info("probe three");
            Assert.True(File.Exists(file + ".old"));
            Assert.EndsWith("INFO probe three", File.ReadAllText(file).TrimEnd());
        }
        finally { Log.Line -= OnLine; }
    }

    [Fact]
    public void NeverThrowsWhenTheFileCannotBeWritten()
    {
        var folder = Temp.Folder();
        var raised = false;
        void OnLine(string text, bool _) { if (text == "probe blocked") raised = true; }
        Log.Line += OnLine;
        try
        {
            // A folder stands where the file should be.
            Log.Start(folder);
            // Appending to a path that is a folder fails inside Write, yet no exception escapes
            // and the Line event is still raised.
            Log.Info("probe blocked");
            Assert.True(raised);
        }
        finally { Log.Line -= OnLine; }
    }
}

public class ReportTests
{
    [Fact]
    public void ReportsStopAfterThreeOfAKind()
    {
        // With a cap of three per kind, id 1, id 22, id 3.5 and id 4,096 count as one kind despite
        // their different numbers, so the fourth is refused.
        var limit = new ReportLimit(perKind: 3);
        var e = new IOException();
        Assert.All(new[] { "id 1", "id 22", "id 3.5" }, t => Assert.True(limit.Allows(t, e)));
        Assert.False(limit.Allows("id 4,096", e));
        // Another exception type is another kind.
        Assert.True(limit.Allows("id 4", new TimeoutException()));
        // Different text with the same exception type is also a new kind.
        Assert.True(limit.Allows("other", e));
    }

    [Fact]
    public void CleaningRemovesUserFoldersButNotPublic()
    {
        // The part of a path from a named user's folder onward becomes ~, while C:\Users\Public is
        // kept.
        Assert.Equal(@"~\app\x.dll and C:\Users\Public\y",
            ReportCleaning.WithoutUserPaths(@"C:\Users\someone\app\x.dll and C:\Users\Public\y"));
        var evt = new Sentry.SentryEvent();
        // Lower-case users and forward slashes are matched too, and module keys are renamed as
        // well as values.
        evt.Modules[@"D:/users/ann/m.dll"] = "1.0";
        evt.Message = @"No C:\Users\ann\a.png";
        evt.SetExtra("what", @"Lost C:\Users\ann\b.png");
        evt.SentryExceptions = [new Sentry.Protocol.SentryException { Value = @"Denied C:\Users\ann\c" }];
        // Clean rewrites the modules, the message, the extras and the exception values in place.
        ReportCleaning.Clean(evt);
        Assert.Equal("1.0", evt.Modules["~/m.dll"]);
        Assert.Equal(@"No ~\a.png", evt.Message?.Message);
        Assert.Equal(@"Lost ~\b.png", evt.Extra["what"]);
        Assert.Equal(@"Denied ~\c", evt.SentryExceptions.Single().Value);
    }
}
