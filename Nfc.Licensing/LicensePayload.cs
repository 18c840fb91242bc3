using System.Buffers.Binary;

namespace Nfc.Licensing;

/// <summary>
/// v2 license payload — exactly 14 bytes, big-endian:
/// [0] format version (2), [1] product id, [2] max major version, [3] edition (LicenseType),
/// [4–7] feature bits (LicenseFeature; bit 0 is Base), [8–11] serial, [12–13] days since the Epoch.
/// After the payload comes the signature (the key format's business, not the payload's).
/// Any other format version is rejected.
/// </summary>
public sealed record LicensePayload(byte Format, byte Product, byte MaxMajor, byte Edition,
    uint FeatureBits, uint Serial, ushort IssuedDays)
{
    /// <summary>
    /// FromBytes accepts exactly this many bytes, and the verifier treats every byte after them as
    /// the signature.
    /// </summary>
    public const int Size = 14;
    public const byte CurrentFormat = 2;
    /// <summary>Product id of the NFC Database Reader, hard-bound.</summary>
    public const byte ProductId = 1;

    /// <summary>Reference point for the 16 bits of days in <see cref="IssuedDays"/>.</summary>
    public static readonly DateOnly Epoch = new(2024, 1, 1);

    /// <summary>
    /// Example: IssuedDays 366 gives 2025-01-01, because 2024 has 366 days.
    /// </summary>
    public DateOnly Issued => Epoch.AddDays(IssuedDays);

    /// <summary>
    /// This is only a cast. Create checks the edition, but FromBytes does not.
    /// </summary>
    public LicenseType Type => (LicenseType)Edition;

    // Base is implicit: it is reported whatever the stored bits say.
    public LicenseFeature Features => (LicenseFeature)FeatureBits | LicenseFeature.Base;

    /// <summary>
    /// Factory for v2 payloads with validation. Pure logic (no file access, no ECDSA), testable in
    /// isolation, with the issuance rules applied (maxMajor ≥ 1, known edition, <paramref name="issued"/>
    /// converted via <see cref="Epoch"/>).
    /// </summary>
    public static LicensePayload Create(byte maxMajor, uint serial, LicenseType type, DateOnly issued,
        LicenseFeature? features = null)
    {
        if (maxMajor == 0)
            throw new ArgumentOutOfRangeException(nameof(maxMajor), "Major version must be 1–255.");
        if (!LicenseEditions.IsKnown(type))
            throw new ArgumentOutOfRangeException(nameof(type), "Unknown license type.");
        // Example: issued 2024-03-01 gives 60 days (31 in January plus 29 in February).
        var days = issued.DayNumber - Epoch.DayNumber;
        // Keeps days within 0–65535, so the ushort cast below cannot wrap.
        if (days is < 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(issued), "Issue date out of range.");
        // Base is implicit in every payload (bit 0) — edition defaults can add more.
        var f = (features ?? LicenseEditions.DefaultFeatures(type)) | LicenseFeature.Base;
        return new LicensePayload(CurrentFormat, ProductId, maxMajor, (byte)type, (uint)f, serial, (ushort)days);
    }

    /// <summary>Canonical 14-byte big-endian representation (input to signing/verification).</summary>
    public byte[] ToBytes()
    {
        var b = new byte[Size];
        b[0] = Format;
        b[1] = Product;
        b[2] = MaxMajor;
        b[3] = Edition;
        // These offsets must stay in step with FromBytes. These bytes are what gets signed, so
        // moving a field breaks every issued key.
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4, 4), FeatureBits);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8, 4), Serial);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(12, 2), IssuedDays);
        return b;
    }

    public static LicensePayload FromBytes(ReadOnlySpan<byte> b)
    {
        if (b.Length != Size)
            throw new ArgumentException($"Payload must be {Size} bytes.", nameof(b));
        return new LicensePayload(b[0], b[1], b[2], b[3],
            BinaryPrimitives.ReadUInt32BigEndian(b.Slice(4, 4)),
            BinaryPrimitives.ReadUInt32BigEndian(b.Slice(8, 4)),
            BinaryPrimitives.ReadUInt16BigEndian(b.Slice(12, 2)));
    }
}
