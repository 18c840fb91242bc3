using System.Security.Cryptography;
using System.Text;

namespace Nfc.Licensing;

/// <summary>Public keys and the signed message of a license.</summary>
public static class LicenseKeys
{
    /// <summary>ECDSA key from a base64 SubjectPublicKeyInfo (as in <see cref="TrustedLicenseKeys"/>).</summary>
    public static ECDsa LoadPublicKey(string publicKey)
    {
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        return key;
    }

    /// <summary>The signed bytes: raw payload followed by the UTF-8 normalized name, so a key is bound to its holder.</summary>
    public static byte[] Message(ReadOnlySpan<byte> payload, string normalizedName) =>
        [.. payload, .. Encoding.UTF8.GetBytes(normalizedName)];
}

/// <summary>Licensee name as signed: compatibility-normalized, single spaces, upper case.</summary>
public static class LicenseName
{
    public static string Normalize(string? name) =>
        string.Join(' ', (name ?? "").Normalize(NormalizationForm.FormKC)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
