/*
 * Tag whose memory image can be read with optional progress reporting and whose user data can be
 * written.
 */
namespace Nfc.Core.Tags;

public interface IMemoryTag
{
    TagMemoryImage ReadMemory(IProgress<double>? progress = null);

    void WriteUserData(ReadOnlySpan<byte> data);
}
