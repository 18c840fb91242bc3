namespace Nfc.Core.Signals;

public enum SignalKind
{
    Success,

    Warning,

    Error,
}
