/*
 * Defines four signal kinds; None is first, so it is the default.
 */
namespace Nfc.Core.Signals;

public enum SignalKind
{
    None,

    Success,

    Warning,

    Error,
}
