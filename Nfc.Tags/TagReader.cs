using Nfc.Core.Reader;
using Nfc.Core.Tags;

namespace Nfc.Tags;

/// <summary>Reads a whole tag's memory for the inspector.</summary>
public static class TagReader
{
    /// <summary>
    /// Waits for a tag, opens it through <see cref="TagFactory"/> and reads its memory, the sectors of a
    /// MIFARE Classic with the dictionary's keys.
    /// </summary>
    public static async Task<(TagMemoryImage Image, TagInfo Info)> ReadProtectedAsync(INfcReader reader, IProgress<double>? progress,
        CancellationToken ct, MifareKeyDictionary? keyDictionary = null)
    {
        using var channel = await reader.WaitForTagAsync(ct).ConfigureAwait(false);
        var tag = TagFactory.Open(channel);
        var image = tag is MifareClassicTag mifare ? mifare.ReadMemory(progress, keyDictionary) : ((IMemoryTag)tag).ReadMemory(progress);
        return (image, tag.Info);
    }
}
