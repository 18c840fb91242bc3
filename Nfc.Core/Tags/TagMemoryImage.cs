using System.Linq;

namespace Nfc.Core.Tags;

/// <summary>
/// Byte model of a memory map for memory tags (NTAG, MIFARE Ultralight/Classic):
/// a contiguous sequence of units of equal size (page 4 B, MIFARE block 16 B),
/// plus per-unit readability and its kind (user memory, configuration or reserved).
/// </summary>
public sealed class TagMemoryImage
{
    public required string TagType { get; init; }
    public byte[] Uid { get; init; } = Array.Empty<byte>();
    public byte[] Atr { get; init; } = Array.Empty<byte>();
    public string? ChipVersion { get; init; }
    /// <summary>NTAG: 32-byte signature; set only when read.</summary>
    public byte[]? Signature { get; init; }
    /// <summary>NTAG 21x: value of the one-way 24-bit NFC counter (null = not supported/not read).</summary>
    public int? Counter { get; init; }
    public required int UnitSize { get; init; }
    public required byte[] Data { get; init; }
    public required MemoryKind[] Kinds { get; init; }
    public required bool[] Readable { get; init; }
    /// <summary>
    /// MIFARE Classic: known/recovered sector keys.
    /// </summary>
    public IReadOnlyList<MifareSectorKeys>? SectorKeys { get; init; }

    /// <summary>
    /// The count comes from Kinds, not Data, so Unit, UserData and UserDataComplete index Kinds and
    /// Readable by the same positions.
    /// </summary>
    public int UnitCount => Kinds.Length;
    public string UidHex => Convert.ToHexString(Uid);

    /// <summary>
    /// No bounds check here; Data must hold UnitCount × UnitSize bytes, which Validate enforces.
    /// For example, unit 5 of 4-byte pages covers bytes 20–23.
    /// </summary>
    public ReadOnlySpan<byte> Unit(int index) => Data.AsSpan(index * UnitSize, UnitSize);

    /// <summary>User memory: concatenation of blocks whose type is user memory.</summary>
    public byte[] UserData()
    {
        var result = new List<byte>();
        for (var i = 0; i < UnitCount; i++)
            if (Kinds[i] == MemoryKind.User) result.AddRange(Unit(i).ToArray());
        return result.ToArray();
    }

    /// <summary>
    /// True when every user-memory block was read correctly; otherwise
    /// <see cref="UserData"/> contains gaps with unread blocks.
    /// </summary>
    public bool UserDataComplete => Enumerable.Range(0, UnitCount).All(i => Kinds[i] != MemoryKind.User || Readable[i]);

    /// <summary>
    /// NDEF data stream for the clone writer: user memory truncated to its TLV stream,
    /// or an empty NDEF message with terminator 0xFE when no stream is found.
    /// </summary>
    public byte[] CloneStream()
    {
        var raw = UserData();
        var n = Ndef.NdefTlv.StreamLength(raw);
        // A zero length counts as no stream found. The fallback is an NDEF TLV (type 0x03) of
        // length 0, followed by the terminator TLV.
        return n != 0 ? raw[..n] : new byte[] { 0x03, 0x00, 0xFE };
    }

    public void Validate()
    {
        if (UnitSize is not (4 or 16)) throw new FormatException("Unit size must be 4 or 16.");
        // For example, 45 pages of 4 bytes need 180 data bytes and 45 entries each in Kinds and
        // Readable.
        if (Data.Length != Kinds.Length * UnitSize || Readable.Length != Kinds.Length)
            throw new FormatException("Inconsistent memory image.");
        // A null or empty signature is accepted; only a non-empty one must be 32 bytes.
        if (Signature is { Length: > 0 and not 32 }) throw new FormatException("Signature must be 32 bytes.");
        // The upper bound 0xFFFFFF is 16,777,215.
        if (Counter is < 0 or > 0xFFFFFF) throw new FormatException("Counter must be a 24-bit non-negative integer.");
        // Null keys pass. A negative sector number fails with the same message.
        if (SectorKeys is { } sk && sk.Any(k => k.Sector < 0 || k.KeyA is { Length: not 6 } || k.KeyB is { Length: not 6 }))
            throw new FormatException("MIFARE keys must be 6 bytes.");
    }

    /// <summary>
    /// Same image with replaced counter; all other values are taken over by reference.
    /// </summary>
    public TagMemoryImage WithCounter(int? counter) => new()
    {
        TagType = TagType, Uid = Uid, Atr = Atr, ChipVersion = ChipVersion, Signature = Signature,
        Counter = counter, UnitSize = UnitSize, Data = Data, Kinds = Kinds,
        Readable = Readable, SectorKeys = SectorKeys
    };
}

/// <summary>
/// Known/recovered MIFARE Classic sector keys (Key A / Key B).
/// </summary>
public sealed record MifareSectorKeys(int Sector, byte[]? KeyA, byte[]? KeyB);
