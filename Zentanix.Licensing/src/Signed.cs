/*
 * Checks Ed25519 signatures and turns signed JSON into licensing objects. VerifiedPolicy verifies
 * a policy's bytes before ParsePolicy reads them. ParseKey splits a pasted key into a base64url
 * payload and signature, verifies the payload, then reads it with ParseLicense. The schema helpers
 * return false only when a field is present with the wrong shape, and treat a missing or JSON-null
 * field as absent. Each parser therefore rejects the whole object at the first bad field instead
 * of skipping that field.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Zentanix.Licensing;

/// <summary>The fixed signing key. Rotation goes through
/// <see cref="LicensingPolicy.Signers"/> on a policy signed by this key.</summary>
public static partial class Signed
{
    /// <summary>
    /// Default key for VerifiedPolicy and ParseKey; Verify expects it as standard base64 of
    /// Ed25519.PublicKeySize bytes.
    /// </summary>
    public const string ShelfPublicKey = "Y0xhxb3qP6ZQ+rhtehhaBGfEubEu1NYJCbIOtHdF3/E=";

    /// <summary>Supported policy format version. A policy that belongs to a newer format
    /// is refused as a whole.</summary>
    public const int PolicyFormat = 1;

    /// <summary>
    /// Decodes the base64 key and checks both lengths before calling Ed25519, so a wrong-sized key
    /// or signature returns false without reaching the library; malformed base64 also yields false
    /// instead of throwing.
    /// </summary>
    public static bool Verify(byte[] data, byte[] signature, string publicKey)
    {
        try
        {
            var key = Convert.FromBase64String(publicKey);
            return key.Length == Ed25519.PublicKeySize
                && signature.Length == Ed25519.SignatureSize
                && Ed25519.Verify(signature, 0, key, 0, data, 0, data.Length);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>The policy only when its signature verifies under the fixed key and it
    /// belongs to a supported format, else null.</summary>
    public static LicensingPolicy? VerifiedPolicy(byte[] data, byte[] signature,
        string publicKey = ShelfPublicKey)
    {
        // The signature is checked over the raw bytes before any parsing, so unsigned JSON never
        // reaches ParsePolicy, which itself returns null on schema errors.
        if (!Verify(data, signature, publicKey)) return null;
        try
        {
            using var json = JsonDocument.Parse(data);
            return ParsePolicy(json.RootElement);
        }
        catch (JsonException) { return null; }
    }

    // ---- Keys -----------------------------------------------------------------------

    /// <summary>Whitespace stripped.</summary>
    public static string CompactKey(string text) => new(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>A signature-verified payload, or <see langword="null"/>. The payload must
    /// verify under the given key or under any of the given signers.</summary>
    public static License? ParseKey(string text, string publicKey = ShelfPublicKey,
        IEnumerable<string>? signers = null)
    {
        if (KeyParts(text) is not var (payload, signature)) return null;
        // The default key is tried first; otherwise any one extra signer is enough, and a null
        // signer list counts as empty.
        if (!Verify(payload, signature, publicKey) &&
            !(signers ?? []).Any(k => Verify(payload, signature, k)))
            return null;
        return ReadPayload(payload);
    }

    /// <summary>The payload without verification.</summary>
    public static License? UnverifiedKey(string text) =>
        KeyParts(text) is var (payload, _) ? ReadPayload(payload) : null;

    /// <summary>A pasted key's payload and signature bytes, null if it is not shaped
    /// like one — a leading version segment is dropped.</summary>
    public static (byte[] Payload, byte[] Signature)? KeyParts(string text)
    {
        // Whitespace is removed first so a key pasted across lines still splits; empty segments
        // are dropped, so "a..b" gives two parts.
        var parts = CompactKey(text).Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        // The prefix is matched case-insensitively and only as the first segment, so
        // "ZENTANIX1.p.s" and "p.s" both leave exactly payload and signature.
        if (parts.Count > 0 && parts[0].Equals("ZENTANIX1", StringComparison.OrdinalIgnoreCase))
            parts.RemoveAt(0);
        if (parts.Count != 2) return null;
        try { return (FromBase64Url(parts[0]), FromBase64Url(parts[1])); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Malformed JSON gives null here, and ParseLicense gives null on schema errors, so callers see
    /// a single null for both.
    /// </summary>
    private static License? ReadPayload(byte[] payload)
    {
        try
        {
            using var json = JsonDocument.Parse(payload);
            return ParseLicense(json.RootElement);
        }
        catch (JsonException) { return null; }
    }

    private static byte[] FromBase64Url(string s)
    {
        // Maps '-' and '_' back to '+' and '/', then pads with '=' to a multiple of four: a
        // 6-character part gets "==" to reach 8, while a 5-character part gets "===", which
        // Convert rejects with FormatException.
        var b = s.Replace('-', '+').Replace('_', '/');
        while (b.Length % 4 != 0) b += "=";
        return Convert.FromBase64String(b);
    }

    // ---- Schema ---------------------------------------------------------------------

    private static bool Absent(JsonElement o, string name, out JsonElement value) =>
        !o.TryGetProperty(name, out value) || value.ValueKind == JsonValueKind.Null;

    /// <summary>
    /// Accepts whole-valued numbers below 1e15 in magnitude, so 3 and 3.0 pass, while 3.5, 1e15 and
    /// numeric strings fail.
    /// </summary>
    private static bool IsInt(JsonElement e) =>
        e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d)
        && d == Math.Floor(d) && Math.Abs(d) < 1e15;

    /// <summary>
    /// Returns false only when the field exists with a non-string value; a missing or null field
    /// succeeds with null, so callers that need the field also test the result.
    /// </summary>
    private static bool OptString(JsonElement o, string name, out string? result)
    {
        result = null;
        if (Absent(o, name, out var value)) return true;
        if (value.ValueKind != JsonValueKind.String) return false;
        result = value.GetString();
        return true;
    }

    private static bool OptStrings(JsonElement o, string name, out List<string>? result)
    {
        result = null;
        if (Absent(o, name, out var value)) return true;
        if (value.ValueKind != JsonValueKind.Array ||
            value.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String)) return false;
        result = value.EnumerateArray().Select(x => x.GetString()!).ToList();
        return true;
    }

    /// <summary>
    /// Every value in the minVersions object must be a string, but only the "windows" entry is
    /// kept; an object without it succeeds with null.
    /// </summary>
    private static bool OptMinVersion(JsonElement x, out string? result)
    {
        result = null;
        if (Absent(x, "minVersions", out var value)) return true;
        if (value.ValueKind != JsonValueKind.Object ||
            value.EnumerateObject().Any(p => p.Value.ValueKind != JsonValueKind.String)) return false;
        result = value.TryGetProperty("windows", out var w) ? w.GetString() : null;
        return true;
    }

    private static AppPolicy? ParseApp(string name, JsonElement x)
    {
        // Status is the one required field and must be exactly "beta" or "paid"; otherwise the app
        // is null, and ParsePolicy then drops the whole policy.
        if (x.ValueKind != JsonValueKind.Object ||
            !x.TryGetProperty("status", out var status) ||
            status.ValueKind != JsonValueKind.String ||
            status.GetString() is not ("beta" or "paid")) return null;
        if (!OptDay(x, "paidFrom", out var paidFrom) ||
            !OptString(x, "minVersion", out var minVersion) ||
            !OptMinVersion(x, out var minVersions) ||
            !OptString(x, "buyURL", out var buyUrl) ||
            !OptStrings(x, "pro", out var pro)) return null;
        // Each pro feature must be namespaced by its app: for app "editor", "editor.export" passes
        // while "editor." and "export" fail.
        if (pro is not null && !pro.All(f => f.StartsWith(name + ".", StringComparison.Ordinal) && f.Length > name.Length + 1))
            return null;
        int? trial = null;
        if (!Absent(x, "trialDays", out var t))
        {
            if (!IsInt(t)) return null;
            trial = (int)t.GetDouble();
        }
        Dictionary<string, string>? messages = null;
        if (!Absent(x, "message", out var m))
        {
            // One non-string value in the message object rejects the app.
            if (m.ValueKind != JsonValueKind.Object ||
                m.EnumerateObject().Any(p => p.Value.ValueKind != JsonValueKind.String)) return null;
            messages = m.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);
        }
        string? earlyBefore = null, earlyGrant = null;
        if (!Absent(x, "earlyAdopters", out var e))
        {
            // When earlyAdopters is given, the TryGetProperty test and the null check together
            // require installedBefore to carry a value, and grant must be "pro" or "none".
            if (e.ValueKind != JsonValueKind.Object ||
                !e.TryGetProperty("installedBefore", out _) ||
                !OptDay(e, "installedBefore", out earlyBefore) || earlyBefore is null ||
                !e.TryGetProperty("grant", out var g) ||
                g.ValueKind != JsonValueKind.String ||
                g.GetString() is not ("pro" or "none")) return null;
            earlyGrant = g.GetString();
        }
        return new AppPolicy(status.GetString()!) { PaidFrom = paidFrom, TrialDays = trial,
            EarlyInstalledBefore = earlyBefore, EarlyGrant = earlyGrant, Message = messages,
            MinVersion = minVersions, BuyUrl = buyUrl, Pro = pro };
    }

    /// <summary>
    /// True only for standard base64 decoding to exactly Ed25519.PublicKeySize bytes, the same test
    /// Verify applies to its key.
    /// </summary>
    private static bool IsPublicKey(string s)
    {
        try { return Convert.FromBase64String(s).Length == Ed25519.PublicKeySize; }
        catch (FormatException) { return false; }
    }

    public static LicensingPolicy? ParsePolicy(JsonElement x)
    {
        // Format versions run from 1 up to PolicyFormat, so a policy with v of 2 is refused whole
        // rather than read in part.
        if (x.ValueKind != JsonValueKind.Object ||
            !x.TryGetProperty("v", out var v) || !IsInt(v) ||
            v.GetDouble() is < 1 or > PolicyFormat ||
            !x.TryGetProperty("apps", out var apps) ||
            apps.ValueKind != JsonValueKind.Object) return null;
        long serial = 0;
        // Serial defaults to 0 when missing and otherwise must be a non-negative whole number.
        if (!Absent(x, "serial", out var s)) { if (!IsInt(s) || s.GetDouble() < 0) return null; serial = (long)s.GetDouble(); }
        if (!OptStrings(x, "revoked", out var revoked) ||
            !OptStrings(x, "signers", out var signers)) return null;
        // One malformed signer key rejects the policy, so Signers only ever holds keys of the
        // right size.
        if (signers is not null && !signers.All(IsPublicKey)) return null;
        var outApps = new Dictionary<string, AppPolicy>();
        // Any app failing ParseApp voids the policy; if a name repeats in the JSON, the indexer
        // keeps the later entry.
        foreach (var p in apps.EnumerateObject())
        {
            var app = ParseApp(p.Name, p.Value);
            if (app is null) return null;
            outApps[p.Name] = app;
        }
        return new LicensingPolicy((int)v.GetDouble(), outApps)
            { Serial = serial, Revoked = revoked ?? [], Signers = signers ?? [] };
    }

    public static License? ParseLicense(JsonElement x)
    {
        if (x.ValueKind != JsonValueKind.Object) return null;
        // id, email, apps and issued are required; because the helpers succeed on absence, each
        // result is also checked for null.
        if (!OptString(x, "id", out var id) || id is null) return null;
        if (!OptString(x, "email", out var email) || email is null) return null;
        if (!OptStrings(x, "apps", out var apps) || apps is null) return null;
        if (!OptString(x, "issued", out var issued) || issued is null) return null;
        if (!OptString(x, "expires", out var expires)) return null;
        int? devices = null;
        if (!Absent(x, "devices", out var d)) { if (!IsInt(d)) return null; devices = (int)d.GetDouble(); }
        if (!OptString(x, "kind", out var kind)) return null;
        var renews = false;
        // renews must be a JSON boolean when given and defaults to false; a string such as "true"
        // rejects the license.
        if (!Absent(x, "renews", out var rn))
        {
            if (rn.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
            renews = rn.GetBoolean();
        }
        if (!OptStrings(x, "plans", out var plans) ||
            !OptStrings(x, "entitlements", out var entitlements)) return null;
        // Missing plans and entitlements become empty lists, while expires, devices and kind stay
        // null.
        return new License(id, email, apps, issued)
        {
            Expires = expires,
            Devices = devices,
            Kind = kind,
            Renews = renews,
            Plans = plans ?? [],
            Entitlements = entitlements ?? [],
        };
    }

}
