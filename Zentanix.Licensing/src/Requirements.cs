/*
 * Decides what a client may do with an app from its license, the signed policy and the times the
 * client first saw the app and first saw it as paid. Evaluate tries the license first, then the
 * app's policy entry, early-adopter grant, notice period and trial, in that order. Allows then
 * gates each listed pro feature on the resulting Access. UpdateRecommended separately compares a
 * version against the policy's minimum.
 */
namespace Zentanix.Licensing;

/// <summary>
/// The commercial rules: what an app may do, how long the client's own
/// trial runs, and whether an update is recommended.
/// </summary>
public sealed record Access(AccessKind Kind, long? Until = null, License? License = null)
{
    /// <summary>
    /// Every kind except Free and Expired counts as pro access.
    /// </summary>
    public bool IsPro => Kind is not (AccessKind.Free or AccessKind.Expired);
}

public static class AccessRules
{
    private const long Hour = 3_600_000;
    private const long Day = 86_400_000;
    public const long MinimumNotice = 14 * Day;
    public const long SubscriptionGrace = 14 * Day;

    public static long? ParseDay(string? s)
    {
        // yyyy-MM-dd at UTC midnight, as Date.UTC(y, m-1, d).
        if (s is null || s.Length != 10 || s[4] != '-' || s[7] != '-') return null;
        // The digit check is needed because int.TryParse accepts signs or spaces, such as "+1" in
        // the month field.
        if (!int.TryParse(s.AsSpan(0, 4), out var y)
            || !int.TryParse(s.AsSpan(5, 2), out var m)
            || !int.TryParse(s.AsSpan(8, 2), out var d)
            || !s.Where((_, i) => i is not (4 or 7)).All(char.IsAsciiDigit)
            || y < 1 || m is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(y, m))
            return null;
        return new DateTimeOffset(y, m, d, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
    }

    public static bool Covers(License l, string app, long now)
    {
        if (!l.IsFor(app)) return false;
        if (l.Expires is null) return true;
        // An expiry of day t stays valid through the whole of that day. A renewing license gets 14
        // more days. An expiry that does not parse covers nothing.
        return ParseDay(l.Expires) is { } t
               && now < t + Day + (l.Renews ? SubscriptionGrace : 0);
    }

    /// <summary>
    /// The app is the text before the first dot, so "editor.export" is checked against "editor".
    /// </summary>
    public static bool Grants(License l, string right, long now)
        => l.Entitlements.Contains(right)
           && Covers(l, right.Split('.')[0], now);

    public static Access Evaluate(string app, LicensingPolicy? policy, License? license,
        long firstSeen, long? paidSeen, long now)
    {
        if (license is not null && Covers(license, app, now) && policy?.IsRevoked(license) != true)
            return new(AccessKind.Licensed, License: license);
        if (policy is null || !policy.Apps.TryGetValue(app, out var a) || a.Status != "paid")
            return new(AccessKind.Free);
        if (a.EarlyGrant == "pro") {
            var early = ParseDay(a.EarlyInstalledBefore);
            if (early is not null && firstSeen < early) return new(AccessKind.EarlyAdopter);
        }
        // Folded means the client already had the app before it became paid. It then gets at least
        // MinimumNotice from when it saw the change. Example: PaidFrom day 95 and paidSeen day 100
        // give a notice until day 114.
        var paidFrom = ParseDay(a.PaidFrom) ?? paidSeen ?? now;
        bool folded = (ParseDay(a.PaidFrom) is { } pf && firstSeen < pf)
                      || firstSeen < (paidSeen ?? now) - Hour;
        long effective = folded
            ? Math.Max(paidFrom, (paidSeen ?? now) + MinimumNotice)
            : paidFrom;
        if (now < effective) return new(AccessKind.Notice, effective);
        // A later install's trial runs from its own first sighting instead.
        long began = folded ? effective : Math.Max(effective, firstSeen);
        long until = began + (a.TrialDays ?? 0) * Day;
        return a.TrialDays is > 0 && now < until
            ? new(AccessKind.Trial, until)
            : new(AccessKind.Expired);
    }

    public static bool Allows(Access access, string feature, LicensingPolicy? policy, string app)
    {
        if (policy is not null && policy.Apps.TryGetValue(app, out var a)
            && a.Pro?.Contains(feature) == true)
            return access.IsPro;
        return true;
    }

    public static bool UpdateRecommended(string app, string version, LicensingPolicy? policy)
    {
        // Non-numeric parts count as 0, and missing parts are padded with 0, so "1.2" equals
        // "1.2.0" and "1.2" is below "1.10".
        static int[] Parts(string v) => [.. v.Split('.').Select(n => int.TryParse(n, out var x) ? x : 0)];
        if (policy is null || !policy.Apps.TryGetValue(app, out var a)
            || string.IsNullOrEmpty(a.MinVersion)) return false;
        var have = Parts(version);
        var need = Parts(a.MinVersion);
        for (int i = 0; i < Math.Max(have.Length, need.Length); i++) {
            var d = (i < have.Length ? have[i] : 0) - (i < need.Length ? need[i] : 0);
            if (d != 0) return d < 0;
        }
        return false;
    }
}
