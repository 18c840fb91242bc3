using Nfc.Core;
using Nfc.Core.Localization;
using Nfc.Core.Signals;

namespace Nfc.Reader.Pcsc;

/// <summary>ACS escape commands for the reader's buzzer.</summary>
public static class AcsSignals
{
    /// <summary>Buzzer escape (E0 00 00 28 03): on and off times in 10 ms units, then
    /// the repeat count.</summary>
    public static byte[] Buzzer(byte on10Ms, byte off10Ms, byte repeat) =>
        [0xE0, 0x00, 0x00, 0x28, 0x03, on10Ms, off10Ms, repeat];

    /// <summary>The escape command for a signal, or null when the signal is silent.</summary>
    public static byte[]? CommandFor(SignalKind kind) => kind switch
    {
        SignalKind.None => null,
        SignalKind.Success => Buzzer(8, 8, 2),
        _ => Buzzer(8, 8, 3),
    };

    /// <summary>Checks the E1 reply header and returns the reply's data bytes.</summary>
    public static byte[] ParseResponse(ReadOnlySpan<byte> response)
    {
        if (response.Length < 5 || response[0] != 0xE1 || response.Length < 5 + response[4])
        {
            throw new NfcException(Translator.T("err_reader_signal", Convert.ToHexString(response)));
        }
        return response.Slice(5, response[4]).ToArray();
    }
}
