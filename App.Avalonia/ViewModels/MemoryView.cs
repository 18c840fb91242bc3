/*
 * Builds display rows from a tag memory image. MemoryRow formats one memory unit as an address,
 * spaced hex, printable ASCII, a translated kind label and a background brush. MifareSectorRow
 * summarizes one Mifare sector from its trailer block and any known keys. Both factories check the
 * image's Readable flags first and fall back to placeholders and a warning-style brush when the
 * data is missing. ReadHistoryEntry formats one line of the session's read history.
 */
using App.Avalonia.Themes;
using Avalonia.Media;
using Nfc.Core.Localization;
using Nfc.Core.Tags;

namespace App.Avalonia.ViewModels;

/// <summary>
/// Memory row with its classification color; transparent for unclassified blocks
/// so the list background stays visible.
/// </summary>
public sealed record MemoryRow(string Address, string Hex, string Ascii, string KindLabel,
    IBrush Background)
{
    /// <summary>
    /// Lock, DynamicLock and Trailer share one brush. From indexes this map directly, so a kind
    /// without an entry would throw, whereas the label switch falls back to mem_data.
    /// </summary>
    private static readonly Dictionary<MemoryKind, IBrush> Brushes = new()
    {
        [MemoryKind.Uid] = ThemeBrushes.Get("MemUid"),
        [MemoryKind.Lock] = ThemeBrushes.Get("MemLock"),
        [MemoryKind.CapabilityContainer] = ThemeBrushes.Get("MemCapabilityContainer"),
        [MemoryKind.User] = ThemeBrushes.Get("MemUser"),
        [MemoryKind.DynamicLock] = ThemeBrushes.Get("MemLock"),
        [MemoryKind.Config] = ThemeBrushes.Get("MemConfig"),
        [MemoryKind.Password] = ThemeBrushes.Get("MemPassword"),
        [MemoryKind.Mad] = ThemeBrushes.Get("MemMad"),
        [MemoryKind.Trailer] = ThemeBrushes.Get("MemLock"),
        [MemoryKind.Data] = ThemeBrushes.Transparent,
    };

    /// <summary>Unreadable blocks (not authenticated) are marked clearly.</summary>
    private static readonly IBrush Unreadable = ThemeBrushes.Get("MemUnreadable");

    /// <summary>
    /// Index i must be valid for Readable, Kinds and Unit. For 16-byte units, Sector counts four
    /// blocks per sector below block 128 and sixteen per sector after that, starting at sector 32.
    /// For example, block 130 gives S32.
    /// </summary>
    public static MemoryRow From(TagMemoryImage img, int i)
    {
        bool ok = img.Readable[i];
        var unit = img.Unit(i);
        // Unreadable units keep their width, so a 4-byte unit becomes "????????" and the grouping
        // below still yields "?? ?? ?? ??".
        string hex = ok ? Convert.ToHexString(unit) : new string('?', unit.Length * 2);
        // Splits the hex string into two-character pairs, so "0A1B" becomes "0A 1B".
        hex = string.Join(' ', Enumerable.Range(0, unit.Length)
                                   .Select(k => hex.Substring(k * 2, 2)));
        // Bytes 0x20 to 0x7E appear as characters and all others as '.'. Unreadable units become
        // spaces of the same length.
        string ascii = ok
            ? new string(unit.ToArray().Select(b => b is >= 0x20 and < 0x7F ? (char)b : '.')
                             .ToArray())
            : new string(' ', unit.Length);
        // Mifare (UnitSize 16): address in blocks with sector/trailer, not only bytes.
        string addr = img.UnitSize == 16
            ? $"{i,3}  (S{Sector(i):D2})"
            : $"{i,3}  0x{i:X2}";
        // Unknown kinds get the generic data label.
        string kind = Translator.T(img.Kinds[i] switch
        {
            MemoryKind.Uid => "mem_uid",
            MemoryKind.Lock => "mem_lock",
            MemoryKind.CapabilityContainer => "mem_cc",
            MemoryKind.User => "mem_user",
            MemoryKind.DynamicLock => "mem_dynlock",
            MemoryKind.Config => "mem_config",
            MemoryKind.Password => "mem_password",
            MemoryKind.Mad => "mem_mad",
            MemoryKind.Trailer => "mem_trailer",
            _ => "mem_data",
        });
        // Keeps the kind label and adds the unreadable note, so the row still shows what the block
        // would hold.
        if (!ok) kind += " – " + Translator.T("mem_unreadable");
        return new MemoryRow(addr, hex, ascii, kind, ok ? Brushes[img.Kinds[i]] : Unreadable);
    }

    /// Mifare sector number from the memory index .
    private static int Sector(int block)
        => block < 128
            ? block / 4
            : 32 + (block - 128) / 16;
}

/// <summary>Entry of the in-session read history.</summary>
public sealed record ReadHistoryEntry(DateTime Time, string Uid, string Type, bool Ok,
    string Summary)
{
    /// <summary>
    /// Prints time, UID, type, a check or cross mark and the summary, separated by two spaces.
    /// </summary>
    public override string ToString()
        => $"{Time:HH:mm:ss}  {Uid}  {Type}  {(Ok ? "✓" : "✗")}  {Summary}";
}

/// <summary>Mifare sector view — sector, block range, keys, AccessBits.</summary>
public sealed record MifareSectorRow(int Sector, string Header, string Keys, string Details,
    byte[] AccessBytes, IBrush Background)
{
    /// Colors: Normal = transparent, Warning = frozen trailer or unreadable sector,
    /// Error = invalid access bits.
    private static readonly IBrush Normal = ThemeBrushes.Transparent;
    private static readonly IBrush Warning = ThemeBrushes.Get("RowWarning");
    private static readonly IBrush Error = ThemeBrushes.Get("RowError");

    public static MifareSectorRow From(TagMemoryImage img, int sector)
    {
        int first = Nfc.Tags.MifareClassic.FirstBlock(sector);
        int trailer = Nfc.Tags.MifareClassic.TrailerBlock(sector);
        // SectorKeys may be null or have no entry for this sector. Either way, each missing key
        // shows the translated unknown text.
        var keys = img.SectorKeys?.FirstOrDefault(k => k.Sector == sector);
        string keysText = Translator.T("mfs_keys",
            keys?.KeyA is { } ka ? Convert.ToHexString(ka) : Translator.T("mfs_key_unknown"),
            keys?.KeyB is { } kb ? Convert.ToHexString(kb) : Translator.T("mfs_key_unknown"));

        // Without a readable trailer the access bits cannot be decoded. The header gets
        // placeholder bits, AccessBytes is null and the row uses Warning.
        if (!img.Readable[trailer])
            return new MifareSectorRow(sector,
                Translator.T("mfs_header", sector, first, trailer, "?? ?? ?? ??"), keysText,
                Translator.T("mfs_unreadable"), null, Warning);

        var a = Nfc.Tags.MifareAccess.FromTrailer(sector, img.Unit(trailer));
        string bits = string.Join(' ', a.Bytes.Select(x => x.ToString("X2")));
        // Invalid access bits take precedence over a frozen trailer, so such a row is marked Error
        // rather than Warning.
        var bg = !a.Valid ? Error : a.Trailer.Frozen ? Warning : Normal;
        return new MifareSectorRow(sector,
            Translator.T("mfs_header", sector, first, trailer, bits), keysText,
            MainViewModel.DescribeSector(a), a.Bytes, bg);
    }
}
