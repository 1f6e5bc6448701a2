/*
 * Tests for LicensingService with its clock, fetches and posts injected: the clock reads _now,
 * fetches are answered from _served, and posts return null. Tests move _now forward and call Serve
 * to change the signed policy between refreshes.
 */
using System.Text;
using System.Text.Json;
using Zentanix.Licensing;

namespace Garvedex.Tests;

public class LicensingTests
{
    /// <summary>
    /// One day in milliseconds, the unit of the injected clock and of ParseDay.
    /// </summary>
    const long Day = 86_400_000;
    static readonly long T0 = AccessRules.ParseDay("2026-06-01")!.Value;
    readonly TestKey _key = new();
    readonly Dictionary<string, (byte[], long?)> _served = new();
    long _now = T0;

    /// <summary>
    /// Each service gets its own temporary folder, so no stored key or policy carries over between
    /// tests.
    /// </summary>
    LicensingService Service() => new("garvedex", Temp.Folder(), "1.2.0", "en")
    {
        PublicKey = _key.Public,
        Now = () => _now,
        Fetch = url => Task.FromResult<(byte[], long?)?>(_served.TryGetValue(url.ToString(), out var v) ? v : null),
        Post = (_, _) => Task.FromResult<(int, byte[])?>(null),
    };

    void Serve(string json, TestKey? signer = null)
    {
        var data = Encoding.UTF8.GetBytes(json);
        _served[LicensingService.PolicyUrl.ToString()] = (data, null);
        // The signature is served at the policy URL plus .sig; another signer yields a signature
        // that the service's public key does not match.
        _served[LicensingService.PolicyUrl + ".sig"] = ((signer ?? _key).Sign(data), null);
    }

    /// <summary>
    /// A paid-status policy with a 14-day trial and one pro feature; the serial lets a test order
    /// policies.
    /// </summary>
    static string Paid(long serial, string pro = "garvedex.scroll") => 
        "{\"v\":1,\"serial\":" + serial + ",\"apps\":{\"garvedex\":{\"status\":\"paid\",\"paidFrom\":\"2026-05-01\","
        + "\"trialDays\":14,\"pro\":[\"" + pro + "\"]}}}";

    string Key(string expires = "2027-01-01") =>
        _key.LicenseKey($$"""{"id":"L1","email":"a@b.c","apps":["garvedex"],"issued":"2026-01-01","expires":"{{expires}}"}""");

    [Fact]
    public async Task ActivatesAKeyAndRejectsJunk()
    {
        var service = Service();
        await service.StartAsync();
        Assert.False(service.Activate("ZENTANIX1.junk.key"));
        // A key that expired on 2026-05-30, before T0 of 2026-06-01, is refused.
        Assert.False(service.Activate(Key(expires: "2026-05-30")));
        Assert.True(service.Activate(Key()));
        Assert.Equal(AccessKind.Licensed, service.Access.Kind);
        Assert.Equal("L1", service.License!.Id);
    }

    [Fact]
    public async Task ALinkHandledBeforeStartActivatesAfterIt()
    {
        var service = Service();
        var results = new List<LinkActivation>();
        service.LinkHandled += results.Add;
        // The link is accepted at once, but activation waits until StartAsync, which then reports
        // Activated.
        Assert.True(service.HandleLink(new Uri("garvedex://activate?key=" + Uri.EscapeDataString(Key()))));
        Assert.Empty(results);
        await service.StartAsync();
        Assert.Equal([LinkActivation.Activated], results);
        Assert.False(service.HandleLink(new Uri("garvedex://other")));
        // The clock moves 20 seconds on before the next link, which carries a key that does not
        // parse and ends as Rejected.
        _now += 20_000;
        service.HandleLink(new Uri("garvedex://activate?key=nonsense"));
        Assert.Equal(LinkActivation.Rejected, results[^1]);
    }

    [Fact]
    public async Task AnEndedTrialRefusesProFeatures()
    {
        Serve(Paid(1));
        var service = Service();
        await service.StartAsync();
        Assert.Equal(AccessKind.Trial, service.Access.Kind);
        Assert.True(service.Allows("garvedex.scroll"));
        // Fifteen days after T0 exceeds the 14 trial days, so Evaluate moves to Expired: the pro
        // feature is refused while other features stay allowed.
        _now += 15 * Day;
        service.Evaluate();
        Assert.Equal(AccessKind.Expired, service.Access.Kind);
        Assert.False(service.IsPro);
        Assert.False(service.Allows("garvedex.scroll"));
        Assert.True(service.Allows("garvedex.other"));
        // A key still opens it.
        Assert.True(service.Activate(Key()));
        Assert.True(service.Allows("garvedex.scroll"));
    }

    [Fact]
    public async Task RefusesALowerSerialAndAnotherSigner()
    {
        Serve(Paid(5));
        var service = Service();
        await service.StartAsync();
        // Serial 3 is below the accepted 5 and serial 9 has another signer; both are refused, so
        // the features still come from serial 5 until serial 6 arrives.
        Serve(Paid(3, pro: "garvedex.lower"));
        await service.RefreshAsync();
        Serve(Paid(9, pro: "garvedex.forged"), signer: new TestKey());
        await service.RefreshAsync();
        Assert.Equal(["garvedex.scroll"], service.ProFeatures);
        Serve(Paid(6, pro: "garvedex.newer"));
        await service.RefreshAsync();
        Assert.Equal(["garvedex.newer"], service.ProFeatures);
    }

    [Theory]
    [InlineData("\"2026-05-01\"", true)]
    [InlineData("null", true)]
    [InlineData("\"2026-02-30\"", false)]
    [InlineData("\"1 May\"", false)]
    [InlineData("20260501", false)]
    public void PolicyDaysAreCheckedAsDays(string paidFrom, bool accepted)
    {
        // paidFrom must be a real yyyy-MM-dd string or null: 30 February, free text and a bare
        // number all make ParsePolicy return null.
        using var json = JsonDocument.Parse("{\"v\":1,\"apps\":{\"garvedex\":{\"status\":\"paid\",\"paidFrom\":" + paidFrom + "}}}");
        Assert.Equal(accepted, Signed.ParsePolicy(json.RootElement) is not null);
    }
}
