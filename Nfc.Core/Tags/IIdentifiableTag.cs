/*
 * Tag that can report its chip information through Identify.
 */
namespace Nfc.Core.Tags;

public interface IIdentifiableTag
{
    ChipInfo Identify();
}
