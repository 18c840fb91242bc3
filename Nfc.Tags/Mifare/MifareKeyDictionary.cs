namespace Nfc.Tags;

/// <summary>The keys tried on each MIFARE Classic sector: the built-in ones, then a user's.</summary>
public sealed class MifareKeyDictionary(IEnumerable<byte[]> userKeys)
{
    public static readonly MifareKeyDictionary BuiltIn = new([]);

    public IReadOnlyList<byte[]> Keys { get; } =
        [.. new[] { MifareClassic.DefaultKey, MifareClassic.MadKeyA, MifareClassic.NdefKeyA }.Concat(userKeys)
            .DistinctBy(Convert.ToHexString)];

    /// <summary>The keys of a .dic/.keys/.txt file: one key of 12 hex digits a line; '#' starts a comment.</summary>
    public static List<byte[]> Parse(string text) =>
        [.. text.Split('\n').Select(line => line.Split('#')[0].Trim())
            .Where(line => line.Length == 12 && line.All(Uri.IsHexDigit)).Select(Convert.FromHexString)];
}
