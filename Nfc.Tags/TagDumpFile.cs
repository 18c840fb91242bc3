/*
 * Converts tag memory images to and from two file forms. The first is indented camel-case JSON
 * that carries every image field, with byte arrays written as hex strings. The second is a raw
 * .bin holding only the concatenated unit data. ToJson builds a private DumpDto tree and FromJson
 * reverses it, validating the image at both ends and turning JSON or hex errors into a localized
 * TagFormatException. FromBin has no header to read, so it infers the chip from the byte count,
 * trying MIFARE Classic sizes before Type 2 page counts, and takes kinds and UID from fixed
 * offsets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Nfc.Core;
using Nfc.Core.Localization;
using Nfc.Core.Tags;

namespace Nfc.Tags;

/// <summary>Persistence for chip dumps: the native <b>.json</b> format and raw <b>.bin</b>.</summary>
public static class TagDumpFile
{
    /// <summary>
    /// Used for both writing and reading so that property names, null omission and enum spelling
    /// match; enums are written as camel-case strings, not numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// FromJson accepts a document only when its format field equals this value; the version is
    /// written but never checked on read.
    /// </summary>
    public const string FormatId = "nfc-tag-dump";
    public const int FormatVersion = 1;

    /// <summary>Native lossless JSON — the full <see cref="TagMemoryImage"/>.</summary>
    public static string ToJson(TagMemoryImage image, DateTimeOffset? created = null)
    {
        image.Validate();
        // An empty ATR or a null or empty signature becomes null and is omitted by
        // WhenWritingNull. The key list is written only when some sector has key A or B, and then
        // it lists every sector.
        var dto = new DumpDto
        {
            Format = FormatId,
            Version = FormatVersion,
            Created = created ?? DateTimeOffset.Now,
            TagType = image.TagType,
            Uid = Convert.ToHexString(image.Uid),
            Atr = image.Atr.Length > 0 ? Convert.ToHexString(image.Atr) : null,
            ChipVersion = image.ChipVersion,
            Signature = image.Signature is { Length: > 0 } s ? Convert.ToHexString(s) : null,
            Counter = image.Counter,
            UnitSize = image.UnitSize,
            Units = Enumerable.Range(0, image.UnitCount).Select(i => new UnitDto
            {
                Index = i,
                Kind = image.Kinds[i],
                Data = Convert.ToHexString(image.Unit(i)),
                Readable = image.Readable[i]
            }).ToList(),
            Keys = image.SectorKeys is { } keys && keys.Any(k => k.KeyA != null || k.KeyB != null)
                ? keys.Select(k => new KeyDto { Sector = k.Sector, KeyA = k.KeyA != null ? Convert.ToHexString(k.KeyA) : null, KeyB = k.KeyB != null ? Convert.ToHexString(k.KeyB) : null }).ToList()
                : null
        };
        return JsonSerializer.Serialize(dto, Json);
    }

    /// <summary>Reads a native <b>.json</b> dump back: the reverse of <see cref="ToJson"/>.</summary>
    public static TagMemoryImage FromJson(string json)
    {
        // Null passes through as null; malformed hex raises FormatException, which the catch below
        // translates.
        static byte[]? Hex(string? s) => s is null ? null : Convert.FromHexString(s);
        try
        {
            // The pattern rejects a null result (such as the JSON literal null), a wrong format id
            // and a missing units list.
            if (JsonSerializer.Deserialize<DumpDto>(json, Json) is not { Format: FormatId, Units: { } units } dto)
                throw new FormatException();
            // Unit data is concatenated in list order and each Index field is ignored, so units
            // must appear in order. A missing UID or ATR becomes an empty array, and a missing tag
            // type becomes an empty string.
            var image = new TagMemoryImage
            {
                TagType = dto.TagType ?? "",
                Uid = Hex(dto.Uid) ?? [],
                Atr = Hex(dto.Atr) ?? [],
                ChipVersion = dto.ChipVersion,
                Signature = Hex(dto.Signature),
                Counter = dto.Counter,
                UnitSize = dto.UnitSize,
                Data = [.. units.SelectMany(u => Hex(u.Data) ?? [])],
                Kinds = [.. units.Select(u => u.Kind)],
                Readable = [.. units.Select(u => u.Readable)],
                SectorKeys = dto.Keys?.Select(k => new MifareSectorKeys(k.Sector, Hex(k.KeyA), Hex(k.KeyB))).ToList()
            };
            // Only JsonException and FormatException are translated; any other exception from
            // Validate propagates unchanged.
            image.Validate();
            return image;
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new TagFormatException(Translator.T("err_dump_format"));
        }
    }

    /// <summary>
    /// Normalized raw <b>.bin</b>: the concatenation of every unit.
    /// </summary>
    public static byte[] ToBin(TagMemoryImage image) => image.Data.ToArray();

    /// <summary>
    /// Import raw data. Sizes of a MIFARE Classic dump are recognized as such; any other
    /// whole number of 4-byte pages from 16 to 1024 bytes as an NFC Forum Type 2 dump.
    /// No card or data validation is possible.
    /// </summary>
    public static TagMemoryImage FromBin(byte[] data)
    {
        // A size that TypeFromSize recognizes is imported as MIFARE Classic even when it also fits
        // the Type 2 rule below.
        if (MifareClassic.TypeFromSize(data.Length) is { } type)
            return MifareFromBin(data, type);

        // For example, 540 bytes (135 pages) passes, while 1028 bytes or 18 bytes is rejected.
        if (data.Length >= 16 && data.Length % 4 == 0 && data.Length <= 1024)
            return Type2FromBin(data);

        throw new TagFormatException(Translator.T("err_dump_format"));
    }

    private static TagMemoryImage MifareFromBin(byte[] data, MifareClassicType type)
    {
        List<int> formatted;
        try
        {
            // A MAD2 directory on 4K cards resides in sector 16, which starts at byte 1024.
            ReadOnlySpan<byte> mad2 = type == MifareClassicType.Classic4K ? data.AsSpan(1024, 48) : [];
            // The sector-0 MAD occupies blocks 1 and 2 (bytes 16–47); a malformed MAD yields no
            // formatted sectors instead of failing the import.
            formatted = MifareClassic.ParseMad(data.AsSpan(16, 32), mad2);
        }
        catch (FormatException) { formatted = []; }
        // Drops directory entries beyond the card's sector count, so MemoryKinds only receives
        // valid sectors.
        formatted.RemoveAll(s => s >= MifareClassic.SectorCount(type));

        // Each unit is a 16-byte block, and every block is marked readable; the UID is taken as
        // the first four bytes of block 0.
        var blocks = data.Length / 16;
        return new TagMemoryImage
        {
            TagType = MifareClassic.DisplayName(type),
            Uid = data[..4],
            UnitSize = 16,
            Data = data.ToArray(),
            Kinds = MifareClassic.MemoryKinds(type, formatted),
            Readable = [.. Enumerable.Repeat(true, blocks)]
        };
    }

    private static TagMemoryImage Type2FromBin(byte[] data)
    {
        var pages = data.Length / 4;
        var layout = Type2Chips.FromPageCount(pages);
        // A .bin dump of a clone chip (page count matching no chip, but the Type-2 header CC
        // magic E1 present) must still import — with a generic layout sized from the CC.
        if (layout is null && data[12] == 0xE1)
        {
            // CC byte 2 gives the data area in 8-byte steps, two pages each, after four header
            // pages. For example, 12h (18) gives 4 + 36 = 40, capped at the dump's page count.
            var user = Math.Min(pages, 4 + data[14] * 2);
            layout = new Type2Layout("Type 2", data[14], user, null, null, 0);
        }
        // The UID skips byte 3, the check byte between UID bytes 0–2 and 3–6. Layouts without a
        // config or dynamic-lock page are named generically.
        return new TagMemoryImage
        {
            TagType = layout is { CfgPage: not null } or { DynLockPage: not null } ? layout.Name : "NFC Forum Type 2",
            Uid = [data[0], data[1], data[2], data[4], data[5], data[6], data[7]],
            UnitSize = 4,
            Data = data.ToArray(),
            Kinds = Type2Chips.MemoryKinds(pages, layout),
            Readable = [.. Enumerable.Repeat(true, pages)]
        };
    }

    /// <summary>
    /// Created and Version are written for readers of the file but are ignored by FromJson.
    /// </summary>
    private sealed class DumpDto
    {
        public string? Format { get; set; }
        public int Version { get; set; }
        public DateTimeOffset Created { get; set; }
        public string? TagType { get; set; }
        public string? Uid { get; set; }
        public string? Atr { get; set; }
        public string? ChipVersion { get; set; }
        public string? Signature { get; set; }
        public int? Counter { get; set; }
        public int UnitSize { get; set; }
        public List<UnitDto>? Units { get; set; }
        public List<KeyDto>? Keys { get; set; }
    }

    private sealed class KeyDto
    {
        public int Sector { get; set; }
        public string? KeyA { get; set; }
        public string? KeyB { get; set; }
    }

    /// <summary>
    /// Index is written out but not read back; position in the list decides placement.
    /// </summary>
    private sealed class UnitDto
    {
        public int Index { get; set; }
        public MemoryKind Kind { get; set; }
        public string? Data { get; set; }
        public bool Readable { get; set; }
    }
}
