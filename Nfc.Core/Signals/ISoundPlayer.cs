/*
 * Plays the sound for a given signal kind.
 */
namespace Nfc.Core.Signals;

public interface ISoundPlayer
{
    void Play(SignalKind kind);
}
