/*
 * Tag exposing its current mirror setting, possibly null, and accepting a new one.
 */
namespace Nfc.Core.Tags;

public interface IMirrorTag
{
    TagMirror? CurrentMirror { get; }

    void ConfigureMirror(TagMirror mirror);
}
