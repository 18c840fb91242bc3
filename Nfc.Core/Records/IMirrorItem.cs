/*
 * Exposes the mirror mode chosen for an item.
 */
namespace Nfc.Core.Records;

public interface IMirrorItem
{
    Nfc.Core.Tags.MirrorMode Mirror { get; }
}
