using Nfc.Core;
using Nfc.Core.Localization;
using PCSC;

namespace Nfc.Reader.Pcsc;
public sealed partial class PcscReader
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Security keys and virtual smart cards appear as PC/SC readers but are not NFC
    /// readers; they are skipped.
    /// </summary>
    public static bool IsIgnoredReader(string? readerName) =>
        !string.IsNullOrWhiteSpace(readerName)
        && IgnoredReaderKeywords.Any(keyword => readerName.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<string> FilterReaders(IEnumerable<string> readers) =>
        readers.Where(reader => !IsIgnoredReader(reader)).ToArray();

    public static IReadOnlyList<string> ListReaders()
    {
        // The context is disposed once the reader names are read.
        using var context = ContextFactory.Instance.Establish(SCardScope.System);
        return FilterReaders(context.GetReaders());
    }

    public static string? FindDefaultReaderName(ISCardContext ctx) =>
        FindDefaultReaderName(FilterReaders(ctx.GetReaders()));

    /// <summary>Picks the contactless reader out of a filtered reader list: PICC name,
    /// then contactless keyword, then the first remaining reader.</summary>
    public static string? FindDefaultReaderName(IEnumerable<string> readers)
    {
        // Filters again so callers passing raw reader lists still skip ignored readers.
        var filtered = FilterReaders(readers);
        // Preference order is a PICC name first, then a contactless keyword, then any remaining
        // reader; null only when nothing survives filtering. The leading space in " CL" matches CL
        // only at a word start.
        return filtered.FirstOrDefault(r => ContainsIgnoreCase(r, "PICC"))
            ?? filtered.FirstOrDefault(r =>
                ContainsIgnoreCase(r, " CL")
                || ContainsIgnoreCase(r, "NFC")
                || ContainsIgnoreCase(r, "contactless"))
            ?? filtered.FirstOrDefault();
    }

    internal static bool ContainsIgnoreCase(string text, string value) =>
        text.Contains(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the reader name.
    /// </summary>
    private static readonly string[] IgnoredReaderKeywords =
    [
        "Yubico",
        "YubiKey",
        "Nitrokey",
        "SoloKey",
        "CanoKey",
        "Google Titan",
        "Feitian ePass",
        "Feitian BioPass",
        "Feitian MultiPass",
        "iePass",
        "Virtual Smart Card",
        "Windows Hello",
    ];
}
