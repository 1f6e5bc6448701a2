/*
 * TestKey makes a fresh Ed25519 key pair with BouncyCastle, signs bytes or UTF-8 text, and builds
 * licence keys signed by it; Temp makes a unique temporary folder on each call.
 */
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace Garvedex.Tests;

/// <summary>A throwaway Ed25519 key pair of the tests' own, to sign keys, policies and feeds.</summary>
sealed class TestKey
{
    readonly byte[] _secret = new byte[Ed25519.SecretKeySize];
    public string Public { get; }

    public TestKey()
    {
        Ed25519.GeneratePrivateKey(new SecureRandom(), _secret);
        var pub = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(_secret, 0, pub, 0);
        Public = Convert.ToBase64String(pub);
    }

    public byte[] Sign(byte[] data)
    {
        var sig = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(_secret, 0, data, 0, data.Length, sig, 0);
        return sig;
    }

    public string Sign(string text) => Convert.ToBase64String(Sign(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Base64url without padding: plus and slash become minus and underscore, and trailing equals
    /// signs are dropped.
    /// </summary>
    static string Url64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A licence key as it is pasted: ZENTANIX1.payload.signature.</summary>
    public string LicenseKey(string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        // The signature covers the raw payload bytes, not their encoded text.
        return "ZENTANIX1." + Url64(payload) + "." + Url64(Sign(payload));
    }
}

static class Temp
{
    public static string Folder()
    {
        // A new GUID per call keeps the folders of separate tests and runs apart.
        var path = Path.Combine(Path.GetTempPath(), "garvedex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
