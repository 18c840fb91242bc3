/*
 * Disposable tag connection exposing its ATR, a raw transport and APDU transmission.
 */
namespace Nfc.Core.Reader;

public interface ITagChannel : IDisposable
{
    byte[] Atr { get; }

    IRawTagTransport Raw { get; }

    byte[] Transmit(byte[] apdu);
}
