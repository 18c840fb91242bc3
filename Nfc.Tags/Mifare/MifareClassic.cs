using System.Collections.Generic;
using System.Linq;
using Nfc.Core.Tags;

namespace Nfc.Tags;

/// <summary>MIFARE Classic 1K / Mini / 4K: constants and pure math.</summary>
public static class MifareClassic
{
    // ------------------------------------------------------------------ layout

    /// <summary>Application id in the MAD, 0x03E1.</summary>
    public const ushort NdefAid = 0x03E1;

    /// <summary>GPB of a MAD1 sector.</summary>
    public const byte GpbMadV1 = 0xC1;

    /// <summary>GPB of a MAD2 sector.</summary>
    public const byte GpbMadV2 = 0xC2;

    /// <summary>GPB: NDEF data sector, data area writable.</summary>
    public const byte GpbNdefRw = 0x40;

    /// <summary>GPB: NDEF data sector, data area read-only.</summary>
    public const byte GpbNdefRo = 0x43;

    // Data sector conditions
    public const int DataRwAB = 0b000;
    public const int DataWriteB = 0b100;
    public const int DataRwB = 0b011;
    public const int DataReadOnly = 0b010;
    public const int DataReadOnlyB = 0b101;

    // Trailer conditions
    public const int TrailerKeyB = 0b011;
    public const int TrailerFrozen = 0b110;
    public const int TrailerTransport = 0b001;

    /// <summary>Sector count of a tag variant.</summary>
    public static int SectorCount(MifareClassicType type) => type switch
    {
        MifareClassicType.Mini => 5,
        MifareClassicType.Classic4K => 40,
        _ => 16,
    };

    /// <summary>First absolute block of a sector: 4 blocks per sector below 32, 16 per sector from 32 up.</summary>
    public static int FirstBlock(int sector) => sector < 32 ? sector * 4 : 128 + (sector - 32) * 16;

    /// <summary>Blocks in a sector: the small sectors are 4 wide, the big ones 16.</summary>
    public static int BlockCount(int sector) => sector < 32 ? 4 : 16;

    /// <summary>Block number of a sector's trailer.</summary>
    public static int TrailerBlock(int sector) => FirstBlock(sector) + BlockCount(sector) - 1;

    /// <summary>Data bytes of a sector: three 16-byte blocks, or fifteen.</summary>
    public static int DataBytes(int sector) => (BlockCount(sector) - 1) * 16;

    /// <summary>Sector 0 and sector 16 hold the Mad.</summary>
    public static bool IsMadSector(int sector) => sector is 0 or 16;

    // ------------------------------------------------------------ access conditions

    /// <summary>
    /// Encodes four 3-bit sector access conditions into the 3 access bytes of a trailer.
    /// Byte 0 holds inverted C2 (high nibble) and inverted C1 (low nibble), byte 1 C1 and inverted C3,
    /// byte 2 C3 and C2; bit g of each nibble belongs to group g.
    /// </summary>
    public static byte[] EncodeAccess(int block0, int block1, int block2, int trailer)
    {
        int[] groups = [block0, block1, block2, trailer];
        byte c1 = 0, c2 = 0, c3 = 0;            // bit g = that group's C1, C2, C3
        for (int g = 0; g < 4; g++)
        {
            if ((groups[g] & ~7) != 0) throw new ArgumentOutOfRangeException(nameof(block0), "Access condition must be 3 bits.");
            c1 |= (byte)((((groups[g] >> 2) & 1) << g));   // C1 bit
            c2 |= (byte)((((groups[g] >> 1) & 1) << g));   // C2 bit
            c3 |= (byte)(((groups[g] & 1) << g));          // C3 bit
        }
        byte byte0 = (byte)(((~c2 & 0x0F) << 4) | (~c1 & 0x0F));
        byte byte1 = (byte)((c1 << 4) | (~c3 & 0x0F));
        byte byte2 = (byte)((c3 << 4) | c2);
        return [byte0, byte1, byte2];
    }

    /// <summary>
    /// Decodes the 3 access bytes of a trailer back into four 3-bit conditions. Returns <see langword="null"/> when fewer than
    /// 3 bytes are given or the inverted copies do not match.
    /// </summary>
    public static int[]? DecodeAccess(ReadOnlySpan<byte> b)
    {
        if (b.Length < 3) return null;
        int nc1 = b[0] & 0x0F, nc2 = b[0] >> 4;
        int c1 = b[1] >> 4, nc3 = b[1] & 0x0F;
        int c3 = b[2] >> 4, c2 = b[2] & 0x0F;
        if ((c1 ^ nc1) != 0x0F || (c2 ^ nc2) != 0x0F || (c3 ^ nc3) != 0x0F) return null;
        var result = new int[4];
        for (int g = 0; g < 4; g++)
            result[g] = (((c1 >> g) & 1) << 2) | (((c2 >> g) & 1) << 1) | ((c3 >> g) & 1);
        return result;
    }

    /// <summary>
    /// A full 16-byte trailer: key A, access bits, the given GPB, key B.
    /// The encoded access bits are decoded again and checked before the trailer is built.
    /// </summary>
    public static byte[] BuildTrailer(byte[] keyA, int data, int trailer, byte gpb, byte[] keyB)
    {
        if (keyA.Length != 6 || keyB.Length != 6) throw new ArgumentException("Keys must be 6 bytes.");
        var access = EncodeAccess(data, data, data, trailer);
        var back = DecodeAccess(access);
        // A decoder and an encoder that ever disagree must not ship a wrong trailer.
        if (back is null || back[0] != data || back[1] != data || back[2] != data || back[3] != trailer)
            throw new InvalidOperationException("Access bits self-check failed.");
        var trailerBytes = new List<byte>();
        trailerBytes.AddRange(keyA);
        trailerBytes.AddRange(access);
        trailerBytes.Add(gpb);
        trailerBytes.AddRange(keyB);
        return [.. trailerBytes];
    }

    // ------------------------------------------------------------------ MADs

    /// <summary>The MAD CRC-8 (init 0xC7, poly 0x1D, no final xor).</summary>
    public static byte MadCrc(ReadOnlySpan<byte> data)
    {
        byte crc = 0xC7;
        foreach (byte item in data)
        {
            crc ^= item;
            for (int bit = 0; bit < 8; bit++)
                crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x1D : crc << 1);
        }
        return crc;
    }

    /// <summary>MAD1: 32 bytes, sectors 1-15, two bytes each, high byte first; an absent sector is 0000.</summary>
    public static byte[] BuildMad1(IEnumerable<int> ndefSectors, byte info = 0x01)
    {
        var mad = new byte[32];
        mad[1] = info;
        foreach (int sector in ndefSectors.Where(s => s >= 1 && s <= 15))
        {
            mad[sector * 2] = (NdefAid >> 8) & 0xFF;
            mad[sector * 2 + 1] = NdefAid & 0xFF;
        }
        mad[0] = MadCrc(mad.AsSpan(1));
        return mad;
    }

    /// <summary>MAD2 (sectors 17-39): 48 bytes, the CRC first, the info byte second.</summary>
    public static byte[] BuildMad2(IEnumerable<int> ndefSectors, byte info = 0x00)
    {
        var mad = new byte[48];
        mad[1] = info;
        foreach (int sector in ndefSectors.Where(s => s >= 17 && s <= 39))
        {
            mad[(sector - 16) * 2] = (NdefAid >> 8) & 0xFF;
            mad[(sector - 16) * 2 + 1] = NdefAid & 0xFF;
        }
        mad[0] = MadCrc(mad.AsSpan(1));
        return mad;
    }

    /// <summary>
    /// The NDEF sectors a MAD advertises. The CRC covers everything after itself; a mismatch throws.
    /// MAD2 is read only when 48 bytes are given.
    /// </summary>
    public static List<int> ParseMad(ReadOnlySpan<byte> mad1, ReadOnlySpan<byte> mad2 = default)
    {
        if (mad1.Length != 32 || MadCrc(mad1[1..]) != mad1[0]) throw new FormatException("MAD1 CRC mismatch.");
        var sectors = new List<int>();
        for (int s = 1; s <= 15; s++)
            if ((mad1[s * 2] << 8 | mad1[s * 2 + 1]) == NdefAid) sectors.Add(s);
        if (mad2.Length == 48)
        {
            if (MadCrc(mad2[1..]) != mad2[0]) throw new FormatException("MAD2 CRC mismatch.");
            for (int s = 17; s <= 39; s++)
                if ((mad2[(s - 16) * 2] << 8 | mad2[(s - 16) * 2 + 1]) == NdefAid) sectors.Add(s);
        }
        return sectors;
    }

    // ----------------------------------------------------------- keys

    /// <summary>The default key, FF FF FF FF FF FF.</summary>
    public static readonly byte[] DefaultKey = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];

    /// <summary>MIFARE Application Directory key A.</summary>
    public static readonly byte[] MadKeyA = [0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5];

    /// <summary>Key A of NDEF sectors.</summary>
    public static readonly byte[] NdefKeyA = [0xD3, 0xF7, 0xD3, 0xF7, 0xD3, 0xF7];

    /// <summary>
    /// Derives a key from a 4-byte password: the password as bytes 0-3 and the ASCII letters N, F at 4-5.
    /// </summary>
    public static byte[] KeyFromPassword(byte[] password)
    {
        if (password is not { Length: 4 })
            throw new ArgumentException("The password must be exactly 4 bytes.", nameof(password));
        return [.. password, 0x4E, 0x46];
    }

    // --------------------------------------------------------------- type detection

    /// <summary>The variant announced in an ATR, when it carries one.</summary>
    /// <remarks>
    /// The ATR is searched for <c>A0 00 00 03 06</c>; the two bytes at offsets 6 and 7 from there name the card:
    /// 0001 for 1K, 0002 for 4K, 0026 for Mini. Anything else gives <see langword="null"/>.
    /// </remarks>
    public static MifareClassicType? TypeFromAtr(ReadOnlySpan<byte> atr)
    {
        ReadOnlySpan<byte> rid = [0xA0, 0x00, 0x00, 0x03, 0x06];
        int at = atr.IndexOf(rid);
        if (at < 0 || at + rid.Length + 3 > atr.Length) return null;
        return (atr[at + 6] << 8 | atr[at + 7]) switch
        {
            0x0001 => MifareClassicType.Classic1K,
            0x0002 => MifareClassicType.Classic4K,
            0x0026 => MifareClassicType.Mini,
            _ => null,
        };
    }

    /// <summary>Total 16-byte blocks across all sectors, trailers included.</summary>
    public static int TotalBlocks(MifareClassicType type)
        => Enumerable.Range(0, SectorCount(type)).Sum(BlockCount);

    /// <summary>The variant for a total memory size in bytes.</summary>
    public static MifareClassicType? TypeFromSize(int bytes) => bytes switch
    {
        320 => MifareClassicType.Mini,
        1024 => MifareClassicType.Classic1K,
        4096 => MifareClassicType.Classic4K,
        _ => null,
    };

    /// <summary>The name a technology list should show.</summary>
    public static string DisplayName(MifareClassicType type) => type switch
    {
        MifareClassicType.Mini => "MIFARE Classic Mini",
        MifareClassicType.Classic4K => "MIFARE Classic 4K",
        _ => "MIFARE Classic 1K",
    };

    // ---------------------------------------------------------------- memory map

    /// <summary>Per-block roles: UID block, trailers, MAD sectors, NDEF sectors and the rest.</summary>
    public static MemoryKind[] MemoryKinds(MifareClassicType type, IReadOnlyCollection<int> ndefSectors)
    {
        int sectors = SectorCount(type);
        var kinds = new List<MemoryKind>();
        for (int sector = 0; sector < sectors; sector++)
        {
            bool mad = IsMadSector(sector) && !(sector == 16 && type != MifareClassicType.Classic4K);
            for (int block = 0; block < BlockCount(sector); block++)
            {
                int absolute = FirstBlock(sector) + block;
                kinds.Add(absolute == 0 ? MemoryKind.Uid
                    : absolute == TrailerBlock(sector) ? MemoryKind.Trailer
                    : mad ? MemoryKind.Mad
                    : ndefSectors.Contains(sector) ? MemoryKind.User
                    : MemoryKind.Data);
            }
        }
        return kinds.ToArray();
    }
}
