using System.Linq;
using System.Security.Cryptography;

namespace Nfc.Licensing;

/// <summary>
/// License validation (v2 key format): verifies key signatures against the given public-key ring,
/// checks the payload (format, product, version range) and the revocation list — everything except
/// reading the license, which the caller passes in as strings. Keys the codec cannot parse but
/// recognises as legacy are reported as <see cref="LicenseStatus.LegacyKey"/>. No expiry.
/// </summary>
public sealed class LicenseVerifier : IDisposable
{
    private readonly List<ECDsa> _keys;
    private readonly HashSet<uint> _revoked;

    /// <summary>
    /// <paramref name="publicKeys"/>: one or more PEMs; at least one is required.
    /// <paramref name="revokedSerials"/>: serials whose otherwise authentic licenses are refused.
    /// </summary>
    public LicenseVerifier(IEnumerable<string> publicKeys, IEnumerable<uint>? revokedSerials = null)
    {
        // Each PEM is loaded once, here. The verifier owns these instances and disposes them.
        _keys = [.. publicKeys.Select(LicenseKeys.LoadPublicKey)];
        // With an empty ring, every key would end as InvalidSignature.
        if (_keys.Count == 0)
            throw new ArgumentException("At least one public key is required.", nameof(publicKeys));
        var revoked = new HashSet<uint>();
        foreach (var s in revokedSerials ?? [])
            revoked.Add(s);
        _revoked = revoked;
    }

    public LicenseVerifier(string publicKey) : this([publicKey]) { }

    /// <summary>
    /// Full validation of key + name against THIS app instance (receives <paramref name="appMajor"/>).
    /// Checks in this order: missing → malformed (or legacy) → unsupported format → wrong product →
    /// invalid signature → version too new → revoked → valid. Malformed = key contents cannot be
    /// parsed; invalid signature = cryptographically not authentic for our keys.
    /// </summary>
    public LicenseCheck Verify(string name, string key, int appMajor)
    {
        // The normalized name is what gets signed. Emptiness is tested after normalization, so a
        // name that normalizes to nothing counts as Missing.
        var n = LicenseName.Normalize(name);
        if (n.Length == 0 || string.IsNullOrWhiteSpace(key))
            return new(LicenseStatus.Missing);

        // LegacyKey is only considered for keys the current codec rejects.
        if (!LicenseKeyCodec.TryParse(key, out var data))
            return new(LicenseKeyCodec.IsLegacyKey(key) ? LicenseStatus.LegacyKey : LicenseStatus.Malformed);

        // Payload version first (ordering policy): a future format with a longer payload must be
        // reported as "app too old" (UnsupportedFormat) rather than "signature broken".
        var payload = LicensePayload.FromBytes(data.AsSpan(0, LicensePayload.Size));
        if (payload.Format != LicensePayload.CurrentFormat)
            return new(LicenseStatus.UnsupportedFormat);

        // Checked before the signature, so a key for another product reports WrongProduct even
        // when no ring key verifies it.
        if (payload.Product != LicensePayload.ProductId)
            return new(LicenseStatus.WrongProduct);

        var message = LicenseKeys.Message(data.AsSpan(0, LicensePayload.Size), n);
        // The signature is everything after the 14-byte payload.
        var signature = data[LicensePayload.Size..];

        // Every public key in the ring gets a chance — a rotated key must not
        // invalidate licenses that were issued before the swap.
        var authentic = _keys.Any(k => k.VerifyData(message, signature, HashAlgorithmName.SHA256,
                                                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        if (!authentic)
            return new(LicenseStatus.InvalidSignature);

        // Built before the range and revocation checks, so VersionTooNew and Revoked can still
        // report whose license and which serial.
        var info = new LicenseInfo(name.Trim(), payload.Serial, payload.MaxMajor, payload.Type, payload.Issued,
                                   payload.Features);

        // The limit is inclusive. Example: MaxMajor 3 accepts app majors up to 3 and refuses 4.
        if (appMajor > payload.MaxMajor)
            return new(LicenseStatus.VersionTooNew, info);

        // Revocation is checked only for authentic keys within range. A forged key with a revoked
        // serial reports InvalidSignature or VersionTooNew instead.
        if (_revoked.Contains(payload.Serial))
            return new(LicenseStatus.Revoked, info);

        return new(LicenseStatus.Valid, info);
    }

    public void Dispose()
    {
        // Releases the ring keys. Verify must not be called afterwards.
        foreach (var k in _keys) k.Dispose();
    }
}
