using System.Security.Cryptography;

namespace Nfc.Tags;

/// <summary>NXP originality signature (READ_SIG): ECDSA over secp128r1 of the UID, r and s of 16 bytes each.</summary>
public static class NxpSignature
{
    /// <summary>NXP's published public keys: NTAG21x, MIFARE Ultralight EV1.</summary>
    private static readonly string[] PublicKeys =
    [
        "04494E1A386D3D3CFE3DC10E5DE68A499B1C202DB5B132393E89ED19FE5BE8BC61",
        "0490933BDCD6E99B4E255E3DA55389A827564E11718E017292FAF23226A96614B8",
    ];

    private static readonly ECCurve Secp128r1 = new()
    {
        CurveType = ECCurve.ECCurveType.PrimeShortWeierstrass,
        Prime = Convert.FromHexString("FFFFFFFDFFFFFFFFFFFFFFFFFFFFFFFF"),
        A = Convert.FromHexString("FFFFFFFDFFFFFFFFFFFFFFFFFFFFFFFC"),
        B = Convert.FromHexString("E87579C11079F43DD824993C2CEE5ED3"),
        G = new ECPoint { X = Convert.FromHexString("161FF7528B899B2D0C28607CA52C5B86"), Y = Convert.FromHexString("CF5AC8395BAFEB13C02DA292DDED7A83") },
        Order = Convert.FromHexString("FFFFFFFE0000000075A30D1B9038A115"),
        Cofactor = [1],
    };

    /// <summary>True when the 32-byte signature is NXP's over this UID.</summary>
    public static bool Verify(byte[] uid, byte[] signature) => signature.Length == 32 && PublicKeys.Any(hex =>
    {
        var q = Convert.FromHexString(hex);
        using var ecdsa = ECDsa.Create(new ECParameters { Curve = Secp128r1, Q = new ECPoint { X = q[1..17], Y = q[17..] } });
        return ecdsa.VerifyHash(uid, signature);
    });
}
