using System.Text.Json.Serialization;
namespace Zentanix.Licensing;

/// <summary>
/// How one app may behave, as the signed policy document says.  Served
/// to the app as part of its licensing record; the app renders this and
/// does no commercial decision-making of its own.
/// </summary>
public sealed record AppPolicy(
    string Status)                                           // "paid" or "free"
{
    /// <summary>
    /// A missing or unparseable value falls back to when the client first saw the paid status.
    /// </summary>
    public string? PaidFrom { get; init; }                   // date; paid things fold into the range the client has seen
    public int? TrialDays { get; init; }                     // days of the range, from that date
    public string? EarlyInstalledBefore { get; init; }
    /// <summary>
    /// Only "pro" has an effect, and only with a parseable EarlyInstalledBefore.
    /// </summary>
    public string? EarlyGrant { get; init; }                 // a kind of access, given to those early installs
    public Dictionary<string, string>? Message { get; init; } // tag -> text, for the people who don't decline updates
    public string? MinVersion { get; init; }
    public string? BuyUrl { get; init; }
    /// <summary>
    /// Listed features need non-free access, and unlisted ones are always allowed.
    /// </summary>
    public List<string>? Pro { get; init; }                  // free features that need a license
}

/// <summary>
/// The signed policy: per-app rules, revoked licenses and the policy's
/// own revision.
/// </summary>
public sealed record LicensingPolicy(
    int V,
    Dictionary<string, AppPolicy> Apps)
{
    public long Serial { get; init; }
    public List<string> Signers { get; init; } = [];   // more than one before the key changes
    public List<string> Revoked { get; init; } = [];   // license IDs

    /// <summary>
    /// Exact ID match, checked only when a policy is present.
    /// </summary>
    public bool IsRevoked(License l) => Revoked.Contains(l.Id);
}
