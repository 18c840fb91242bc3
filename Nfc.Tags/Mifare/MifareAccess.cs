namespace Nfc.Tags;

/// <summary>
/// Sector access conditions. The trailer's access bits decide, per sector, who may use which key and what each key may do.
/// </summary>
public static class MifareAccess
{
    /// <summary>Condition <c>0b000</c>: plain transport mode; both keys may do everything.</summary>
    public const int DataTransport = 0;

    /// <summary>A data block's access decoded into per-action key conditions.</summary>
    public static DataBlockAccess Data(int condition) => condition switch
    {
        0b000 => new(condition, KeyAccess.KeyAB, KeyAccess.KeyAB, KeyAccess.KeyAB, KeyAccess.KeyAB),
        0b010 => new(condition, KeyAccess.KeyAB, KeyAccess.Never, KeyAccess.Never, KeyAccess.Never),
        0b100 => new(condition, KeyAccess.KeyAB, KeyAccess.KeyB, KeyAccess.Never, KeyAccess.Never),
        0b110 => new(condition, KeyAccess.KeyAB, KeyAccess.KeyB, KeyAccess.KeyB, KeyAccess.KeyAB),
        0b001 => new(condition, KeyAccess.KeyAB, KeyAccess.Never, KeyAccess.Never, KeyAccess.KeyAB),
        0b011 => new(condition, KeyAccess.KeyB, KeyAccess.KeyB, KeyAccess.Never, KeyAccess.Never),
        0b101 => new(condition, KeyAccess.KeyB, KeyAccess.Never, KeyAccess.Never, KeyAccess.Never),
        0b111 => new(condition, KeyAccess.Never, KeyAccess.Never, KeyAccess.Never, KeyAccess.Never),
        _ => throw new ArgumentOutOfRangeException(nameof(condition), "Access condition must be 3 bits."),
    };

    /// <summary>A sector trailer's access, the access of the trailer bytes themselves.</summary>
    public static TrailerAccess Trailer(int condition) => condition switch
    {
        0b000 => new(condition, KeyAccess.KeyA, KeyAccess.KeyA, KeyAccess.Never, KeyAccess.KeyA, KeyAccess.KeyA),
        0b010 => new(condition, KeyAccess.Never, KeyAccess.KeyA, KeyAccess.Never, KeyAccess.KeyA, KeyAccess.Never),
        0b100 => new(condition, KeyAccess.KeyB, KeyAccess.KeyAB, KeyAccess.Never, KeyAccess.Never, KeyAccess.KeyB),
        0b110 => new(condition, KeyAccess.Never, KeyAccess.KeyAB, KeyAccess.Never, KeyAccess.Never, KeyAccess.Never),
        0b001 => new(condition, KeyAccess.KeyA, KeyAccess.KeyA, KeyAccess.KeyA, KeyAccess.KeyA, KeyAccess.KeyA),
        0b011 => new(condition, KeyAccess.KeyB, KeyAccess.KeyAB, KeyAccess.KeyB, KeyAccess.Never, KeyAccess.KeyB),
        0b101 => new(condition, KeyAccess.Never, KeyAccess.KeyAB, KeyAccess.KeyB, KeyAccess.Never, KeyAccess.Never),
        0b111 => new(condition, KeyAccess.Never, KeyAccess.KeyAB, KeyAccess.Never, KeyAccess.Never, KeyAccess.Never),
        _ => throw new ArgumentOutOfRangeException(nameof(condition), "Access condition must be 3 bits."),
    };

    /// <summary>The rights a block's access really grants, as the reader enforces them.</summary>
    /// <remarks>
    /// When the trailer leaves key B readable, key B cannot be used to authenticate: grants to key B alone are dropped
    /// and grants to either key become key A only.
    /// </remarks>
    public static DataBlockAccess Effective(DataBlockAccess data, TrailerAccess trailer)
    {
        KeyAccess Strip(KeyAccess k) => k switch
        {
            KeyAccess.KeyB => KeyAccess.Never,
            KeyAccess.KeyAB => KeyAccess.KeyA,
            _ => k,
        };

        return !trailer.KeyBReadable ? data : data with
        {
            Read = Strip(data.Read),
            Write = Strip(data.Write),
            Increment = Strip(data.Increment),
            Decrement = Strip(data.Decrement),
        };
    }

    /// <summary>The access of one sector, from its 3 access bytes and an optional GPB.</summary>
    /// <remarks>When only 3 bytes are given, the GPB is taken as <c>0x69</c>.</remarks>
    public static SectorAccess Decode(int sector, ReadOnlySpan<byte> accessBytes)
    {
        if (accessBytes.Length is not 3 and not 4)
            throw new ArgumentException("Access bytes must be 3 or 4 bytes.", nameof(accessBytes));
        var bytes = new byte[4];
        accessBytes[..3].CopyTo(bytes);
        bytes[3] = accessBytes.Length == 4 ? accessBytes[3] : (byte)0x69;
        return new(sector, bytes, MifareClassic.DecodeAccess(bytes));
    }

    /// <summary>A sector's access straight from its trailer block: bytes 6-9.</summary>
    public static SectorAccess FromTrailer(int sector, ReadOnlySpan<byte> trailer)
    {
        if (trailer.Length != 16) throw new ArgumentException("Trailer must be 16 bytes.", nameof(trailer));
        return Decode(sector, trailer[6..10]);
    }

    /// <summary>The 3 access bytes for four group conditions, followed by the GPB. Feeds <see cref="Decode"/>.</summary>
    public static byte[] Encode(int group0, int group1, int group2, int trailer, byte gpb = 0x69)
    {
        var access = MifareClassic.EncodeAccess(group0, group1, group2, trailer);
        var bytes = new byte[4];
        access.CopyTo(bytes, 0);
        bytes[3] = gpb;
        return bytes;
    }

    /// <summary>The range a sector's group covers, in absolute block numbers. Group 3 is the sector trailer.</summary>
    /// <remarks>In a 4-block sector each group is a single block; in a 16-block sector groups 0-2 cover 5 blocks each.</remarks>
    public static (int First, int Last) GroupBlocks(int sector, int group)
    {
        if (group is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(group));
        int first = MifareClassic.FirstBlock(sector);
        if (MifareClassic.BlockCount(sector) == 4) return (first + group, first + group);
        return group == 3 ? (first + 15, first + 15) : (first + group * 5, first + group * 5 + 4);
    }

    /// <summary>The sector count a scanned data length implies, when it is one of the three MIFARE Classic sizes.</summary>
    public static int? SectorCountFromBlocks(int blocks)
    {
        if (MifareClassic.TypeFromSize(blocks * 16) is not { } type) return null;
        return MifareClassic.SectorCount(type);
    }
}

/// <summary>Which key may read, write, increment and decrement a data block.</summary>
public sealed record DataBlockAccess(int Condition, KeyAccess Read, KeyAccess Write, KeyAccess Increment, KeyAccess Decrement);

/// <summary>Which key may write key A, read and write the access bits, read and write key B.</summary>
public sealed record TrailerAccess(int Condition, KeyAccess WriteKeyA, KeyAccess ReadAccess, KeyAccess WriteAccess, KeyAccess ReadKeyB, KeyAccess WriteKeyB)
{
    /// <summary>Key B can be read, so it serves as data rather than as a key.</summary>
    public bool KeyBReadable => ReadKeyB != KeyAccess.Never;

    /// <summary>No key may change the keys or the access bits any more.</summary>
    public bool Frozen => WriteKeyA == KeyAccess.Never && WriteAccess == KeyAccess.Never && WriteKeyB == KeyAccess.Never;
}

/// <summary>A sector's access bytes (3 access bytes and the GPB) and the four group conditions they encode, null when invalid.</summary>
public sealed record SectorAccess(int Sector, byte[] Bytes, int[]? Conditions)
{
    public bool Valid => Conditions is not null;
    public byte Gpb => Bytes[3];
    public TrailerAccess Trailer => MifareAccess.Trailer(Conditions![3]);

    /// <summary>The rights data group 0-2 really grants.</summary>
    public DataBlockAccess Data(int group) => MifareAccess.Effective(MifareAccess.Data(Conditions![group]), Trailer);
}
