using Nfc.Core;
using Nfc.Core.Reader;
using Nfc.Core.Tags;

namespace Nfc.Tags;

/// <summary>Picks the right tag-specific engine for a card.</summary>
public static class TagFactory
{
    /// <summary>
    /// Identify the tag: a MIFARE Classic gets its own engine; a card whose ATR marks it as
    /// something other than ISO 14443 A is rejected; everything else is opened as NFC Forum Type 2.
    /// </summary>
    public static INfcTag Open(ITagChannel channel)
    {
        if (MifareClassicTag.IsMifareClassic(channel))
            return MifareClassicTag.Open(channel);

        // Type 2 fallback only for cards not known to be of another kind; Type 2
        // commands would fail on those, so reject them cleanly instead.
        if (IsKnownNonType2(channel.Atr))
            throw new TagFormatException(Core.Localization.Translator.T("err_unsupported_tag", Convert.ToHexString(channel.Atr)));

        return Type2Tag.Open(channel);
    }

    /// <summary>True when a PC/SC ATR carries the registered application provider ID (A0 00 00 03 06) followed by a card standard other than ISO 14443 A part 3 (03h).</summary>
    public static bool IsKnownNonType2(ReadOnlySpan<byte> atr)
    {
        byte[] rid = [0xA0, 0x00, 0x00, 0x03, 0x06];
        var at = atr.IndexOf(rid);
        return at >= 0 && at + 5 < atr.Length && atr[at + 5] != 0x03;
    }
}
