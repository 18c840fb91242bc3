using Nfc.Core;
using Nfc.Core.Localization;

namespace Nfc.Reader.Pcsc;

/// <summary>
/// ACS transparent exchange (FF C2 pseudo-APDUs): start a session, switch to
/// ISO 14443-A layer 3, transceive raw tag commands, end the session.
/// </summary>
public static class AcsTransparent
{
    public const uint TimeoutMicroseconds = 100000u;

    public static readonly byte[] StartSession = [0xFF, 0xC2, 0x00, 0x00, 0x02, 0x81, 0x00];

    public static readonly byte[] SetProtocolIso14443ALayer3 = [0xFF, 0xC2, 0x00, 0x02, 0x04, 0x8F, 0x02, 0x00, 0x03];

    /// <summary>End transparent session.</summary>
    public static readonly byte[] EndSession = [0xFF, 0xC2, 0x00, 0x00, 0x02, 0x82, 0x00];

    /// <summary>Wraps a tag command into the transceive frame:
    /// timer tag (5F 46) [4-byte timeout μs] || transceive tag (95) [tag command].</summary>
    public static byte[] BuildTransceive(byte[] tagCommand)
    {
        var timeout = TimeoutMicroseconds;
        List<byte> body = [0x5F, 0x46, 0x04, (byte)timeout, (byte)(timeout >> 8), (byte)(timeout >> 16), (byte)(timeout >> 24), 0x95, (byte)tagCommand.Length];
        body.AddRange(tagCommand);
        var bodyBytes = body.ToArray();

        List<byte> command = [0xFF, 0xC2, 0x00, 0x01, (byte)bodyBytes.Length];
        command.AddRange(bodyBytes);
        return command.ToArray();
    }

    /// <summary>Unwraps the reader's transparent-mode reply: checks SW 9000, throws on a
    /// nonzero C0 status object and returns the 97 response data (empty when absent).</summary>
    public static byte[] ParseResponse(byte[] rx)
    {
        if (rx.Length < 2)
        {
            throw new TagCommunicationException(Translator.T("err_short_reply"));
        }

        var sw = rx[^2] << 8 | rx[^1];
        if (sw != 0x9000)
        {
            throw new TagCommunicationException(Translator.T("err_reader_sw", sw.ToString("X4")));
        }

        var cardData = Array.Empty<byte>();
        var offset = 0;
        var end = rx.Length - 2;
        while (offset + 2 <= end)
        {
            var tag = rx[offset];
            var length = rx[offset + 1];
            if (offset + 2 + length > end)
            {
                throw new TagCommunicationException(Translator.T("err_reader_corrupt"));
            }

            var value = rx.AsSpan(offset + 2, length);
            // C0 carries the exchange status; a nonzero first byte means the tag did not answer.
            if (tag == 0xC0 && length >= 1 && value[0] != 0x00)
            {
                throw new TagCommunicationException(Translator.T("err_tag_no_reply", Convert.ToHexString(value)));
            }

            if (tag == 0x97)
            {
                cardData = value.ToArray();
            }
            offset += 2 + length;
        }

        return cardData;
    }
}
