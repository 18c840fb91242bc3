/*
 * Wraps one connected ICardReader for a tag and reads its ATR when created. Transmit sends APDUs
 * and turns PC/SC failures into TagCommunicationException. Raw lazily creates a transport that
 * opens an ACS transparent session on first use, then sends tag commands as FF C2 transceive
 * frames through Transmit. Whether that session has started decides both the reset-on-failure
 * check in Transmit and the cleanup in Dispose.
 */
using Nfc.Core;
using Nfc.Core.Localization;
using Nfc.Core.Reader;
using PCSC;
using PCSC.Exceptions;

namespace Nfc.Reader.Pcsc;

internal sealed class PcscTagChannel : ITagChannel
{
    private readonly ICardReader _card;

    public byte[] Atr { get; }
    /// <summary>
    /// Created on first access and then reused, so session state lasts as long as the channel.
    /// </summary>
    public IRawTagTransport Raw => _raw ??= new AcsTransport(this);
    private AcsTransport? _raw;

    public PcscTagChannel(ICardReader card)
    {
        _card = card;
        Atr = card.GetStatus().GetAtr();
    }

    public byte[] Transmit(byte[] apdu)
    {
        try
        {
            var buffer = new byte[512];
            var length = _card.Transmit(apdu, buffer);
            // For example, FF B0 00 00 10 answered with 6A 82 triggers the reset below. The same
            // command answered with data ending 90 00 does not.
            var reply = buffer[..length];

            // Outside a transparent session, a failed READ / UPDATE BINARY resets the
            // card so later transmits start from a known state.
            if (_raw?.SessionStarted != true
                && apdu is [0xFF, 0xB0 or 0xD6, ..]
                && reply is not [.., 0x90, 0x00])
            {
                try
                {
                    _card.Reconnect(SCardShareMode.Shared, SCardProtocol.Any, SCardReaderDisposition.Reset);
                }
                catch
                {
                    // The reset is best effort; the original reply is returned.
                }
            }
            return reply;
        }
        catch (PCSCException ex)
        {
            throw new TagCommunicationException(Translator.T("err_comm", ex.Message), ex);
        }
    }

    private sealed class AcsTransport(PcscTagChannel owner) : IRawTagTransport
    {
        public bool SessionStarted { get; private set; }

        public byte[] Transceive(byte[] tagCommand)
        {
            // SessionStarted is set right after the start succeeds, before the protocol switch. If
            // the switch fails, later calls skip the start, but Dispose still ends the session.
            if (!SessionStarted)
            {
                AcsTransparent.ParseResponse(owner.Transmit(AcsTransparent.StartSession));
                SessionStarted = true;
                AcsTransparent.ParseResponse(owner.Transmit(AcsTransparent.SetProtocolIso14443ALayer3));
            }

            // Throws on a status word other than 9000 or on a nonzero C0 status. Otherwise returns
            // the 97 data, or an empty array when the reply has none.
            return AcsTransparent.ParseResponse(owner.Transmit(AcsTransparent.BuildTransceive(tagCommand)));
        }
    }

    public void Dispose()
    {
        if (_raw?.SessionStarted == true)
        {
            // End the transparent session and reset the card so no later connection
            // inherits it.
            try { Transmit(AcsTransparent.EndSession); } catch { }
            try { _card.Disconnect(SCardReaderDisposition.Reset); } catch { }
        }
        // Runs in every case, after any session cleanup has been attempted.
        _card.Dispose();
    }
}
