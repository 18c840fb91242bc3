using Nfc.Core.Tags;

namespace Nfc.Tags;

/// <summary>Known NFC Forum Type 2 chips and derivation of their geometry.</summary>
public static class Type2Chips
{
    private const TagFeatures Ntag21x = TagFeatures.PermanentLock | TagFeatures.Capability | TagFeatures.Counter | TagFeatures.FastRead | TagFeatures.UidMirror | TagFeatures.ImplicitLock | TagFeatures.Password | TagFeatures.AdvancedPassword | TagFeatures.ConfigLock | TagFeatures.OriginalitySignature;
    private const TagFeatures Ntag21xBasic = TagFeatures.PermanentLock | TagFeatures.Capability | TagFeatures.FastRead | TagFeatures.ImplicitLock | TagFeatures.Password | TagFeatures.AdvancedPassword | TagFeatures.ConfigLock | TagFeatures.OriginalitySignature;
    private const TagFeatures UltralightEv1 = TagFeatures.PermanentLock | TagFeatures.Capability | TagFeatures.Counter | TagFeatures.FastRead | TagFeatures.ImplicitLock | TagFeatures.Password | TagFeatures.AdvancedPassword | TagFeatures.ConfigLock | TagFeatures.OriginalitySignature;

    /// <summary>Layouts of the known chips.</summary>
    public static readonly Type2Layout Ntag210 = new("NTAG210", 0x06, UserEndPage: 16, DynLockPage: null, CfgPage: 16, Ntag21xBasic);
    public static readonly Type2Layout Ntag212 = new("NTAG212", 0x10, 36, 36, 37, Ntag21xBasic);       // DynLock page, 128-byte user area.
    public static readonly Type2Layout Ntag213 = new("NTAG213", 0x12, 40, 40, 41, Ntag21x);
    public static readonly Type2Layout Ntag215 = new("NTAG215", 0x3E, 130, 130, 131, Ntag21x);
    public static readonly Type2Layout Ntag216 = new("NTAG216", 0x6D, 226, 226, 227, Ntag21x);
    /// <summary>MF0UL11: 48-byte user memory.</summary>
    public static readonly Type2Layout UltralightEv1_48 = new("MIFARE Ultralight EV1 (48 B)", 0x06, 16, null, 16, UltralightEv1);
    /// <summary>MF0UL21: 128-byte user memory.</summary>
    public static readonly Type2Layout UltralightEv1_128 = new("MIFARE Ultralight EV1 (128 B)", 0x10, 36, 36, 37, UltralightEv1);
    /// <summary>NTAG I2C with a 1k-byte user area, no configuration page in the layout.</summary>
    public static readonly Type2Layout NtagI2c1k = new("NTAG I2C 1k", 0x6D, 226, 226, null, TagFeatures.Capability | TagFeatures.FastRead);
    /// <summary>NTAG I2C plus with a 1k-byte user area: same geometry and features as <see cref="NtagI2c1k"/>.</summary>
    public static readonly Type2Layout NtagI2cPlus1k = NtagI2c1k with { Name = "NTAG I2C plus 1k" };
    /// <summary>NTAG I2C with a 2k-byte user area.</summary>
    public static readonly Type2Layout NtagI2c2k = new("NTAG I2C 2k", 0xEA, 256, null, null, TagFeatures.FastRead);
    /// <summary>NTAG I2C plus with a 2k-byte user area: same geometry and features as <see cref="NtagI2c2k"/>.</summary>
    public static readonly Type2Layout NtagI2cPlus2k = NtagI2c2k with { Name = "NTAG I2C plus 2k" };

    public static IReadOnlyList<Type2Layout> All { get; } = [Ntag210, Ntag212, Ntag213, Ntag215, Ntag216, UltralightEv1_48, UltralightEv1_128, NtagI2c1k, NtagI2cPlus1k, NtagI2c2k, NtagI2cPlus2k];

    /// <summary>The NXP IC manufacturer ID.</summary>
    public const byte NxpManufacturer = 0x04;

    /// <summary>True when the UID's first byte is the NXP manufacturer ID (04h).</summary>
    public static bool IsNxpUid(ReadOnlySpan<byte> uid) => uid.Length > 0 && uid[0] == NxpManufacturer;

    /// <summary>"Type 2 compatible" flavor of a known chip: same memory geometry, minus the NXP-
    /// only commands (fast read, counters, mirror, password protection).</summary>
    public static Type2Layout Compatible(Type2Layout ntag) => ntag with
    {
        Name = ntag.Name + " (compatible)",
        Features = TagFeatures.PermanentLock | TagFeatures.Capability | TagFeatures.ImplicitLock
    };

    /// <summary>Layout for a GET_VERSION response, or null if unknown.</summary>
    public static Type2Layout? FromVersion(ReadOnlySpan<byte> v)
    {
        if (!IsValidVersion(v) || v[1] != NxpManufacturer) return null;
        return (v[2], v[3], v[4], v[5], v[6]) switch
        {
            (0x03, 0x01 or 0x02, 0x01, _, 0x0B) => UltralightEv1_48,  // MF0UL11: 48-byte memory.
            (0x03, 0x01 or 0x02, 0x01, _, 0x0E) => UltralightEv1_128, // MF0UL21: 128-byte memory.
            (0x04, 0x01, 0x01, _, 0x0B) => Ntag210,
            (0x04, 0x01, 0x01, _, 0x0E) => Ntag212,
            (0x04, 0x02, 0x01, _, 0x0F) => Ntag213,
            (0x04, 0x02, 0x01, _, 0x11) => Ntag215,
            (0x04, 0x02, 0x01, _, 0x13) => Ntag216,
            (0x04, 0x05, 0x01 or 0x02, 0x02, 0x13) => NtagI2cPlus1k, // Minor version 02h marks the plus variant.
            (0x04, 0x05, 0x01 or 0x02, _, 0x13) => NtagI2c1k,
            (0x04, 0x05, 0x01 or 0x02, 0x02, 0x15) => NtagI2cPlus2k,
            (0x04, 0x05, 0x01 or 0x02, _, 0x15) => NtagI2c2k,
            _ => null
        };
    }

    /// <summary>A GET_VERSION response is at least 8 bytes, beginning 0x00 and with protocol type 03h in byte 7.</summary>
    public static bool IsValidVersion(ReadOnlySpan<byte> v) => v.Length >= 8 && v[0] == 0x00 && v[7] == 0x03;

    /// <summary>Descriptive name for a GET_VERSION response no layout is known for: the vendor
    /// and the raw response bytes.</summary>
    public static string UnknownName(ReadOnlySpan<byte> v)
    {
        var chip = v.Length > 1 && v[1] == NxpManufacturer ? "NXP" : $"vendor 0x{(v.Length > 1 ? v[1] : 0):X2}";
        return $"Type 2 ({chip}, {Convert.ToHexString(v)})";
    }

    /// <summary>Layout guess from the CC magic byte alone — the fallback when GET_VERSION is unsupported.</summary>
    public static Type2Layout? GuessFromCc(byte ccSize) => ccSize switch
    {
        0x12 => Ntag213,
        0x3E => Ntag215,
        0x6D => Ntag216,
        _ => null
    };

    /// <summary>Whole-chip guess from the number of pages: the first known layout whose total
    /// page count matches, as needed for a headless <c>.bin</c> dump.</summary>
    public static Type2Layout? FromPageCount(int pages) => All.FirstOrDefault(l => l.TotalPages == pages);

    /// <summary>Memory semantics of every page of a formatted Type 2 tag, for dumps.</summary>
    public static MemoryKind[] MemoryKinds(int totalPages, Type2Layout? layout)
    {
        var user = Math.Min(layout?.UserEndPage ?? totalPages, totalPages);
        var kinds = new MemoryKind[totalPages];
        for (var i = 0; i < totalPages; i++)
            kinds[i] = i switch
            {
                0 or 1 => MemoryKind.Uid,
                2 => MemoryKind.Lock,
                3 => MemoryKind.CapabilityContainer,
                _ when i < user => MemoryKind.User,
                _ when i == layout?.DynLockPage => MemoryKind.DynamicLock,
                _ when layout?.CfgPage is int cfg && (i == cfg || i == cfg + 1) => MemoryKind.Config,
                // PWD and PACK follow the two configuration pages.
                _ when layout?.CfgPage is int cfg && (i == cfg + 2 || i == cfg + 3) => MemoryKind.Password,
                _ => MemoryKind.Data
            };
        return kinds;
    }
}
