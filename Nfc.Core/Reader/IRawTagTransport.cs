/*
 * Sends one raw tag command and synchronously returns the response bytes.
 */
namespace Nfc.Core.Reader;

public interface IRawTagTransport
{
    byte[] Transceive(byte[] tagCommand);
}
