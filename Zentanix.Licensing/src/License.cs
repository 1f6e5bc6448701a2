namespace Zentanix.Licensing;

/// <summary>One signed claim: one person, possibly several applications.</summary>
public sealed record License(
    string Id,
    string Email,
    List<string> Apps,          // or ["*"]
    string Issued)              // yyyy-MM-dd
{
    /// <summary>
    /// Coverage lasts through the end of that UTC day, and an unparseable date covers nothing.
    /// </summary>
    public string? Expires { get; init; }     // yyyy-MM-dd; absent for a perpetual licence
    public int? Devices { get; init; }        // advisory
    public string? Kind { get; init; }        // "retail" (the default), "early-adopter", "change-control"
    public bool Renews { get; init; }         // a subscription has a grace period when it lapses
    public List<string> Plans { get; init; } = [];         // for a change-control seat: pinned plan IDs
    /// <summary>
    /// Each is written "app.right", and the licence must also cover the app before the first dot.
    /// </summary>
    public List<string> Entitlements { get; init; } = [];  // rights that go beyond the application

    public bool IsFor(string app) => Apps.Contains(app) || Apps.Contains("*");
}
