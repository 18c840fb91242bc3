/*
 * Lets a reader emit a signal of a given SignalKind.
 */
using Nfc.Core.Signals;

namespace Nfc.Core.Reader;

public interface ISignalingReader
{
    void Signal(SignalKind kind);
}
