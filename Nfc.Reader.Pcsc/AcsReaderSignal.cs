/*
 * Sends buzzer signals to an ACS PC/SC reader chosen by name. TryCreate builds an instance only
 * for names that Supports accepts. Send maps a SignalKind to a buzzer command through AcsSignals
 * and passes it to the private Escape. Each Escape opens its own context and reader connection,
 * sends the command under the platform's escape control code, logs the exchange to the shared APDU
 * log and can check the E1 reply. PC/SC failures are logged as errors and rethrown as
 * NfcException.
 */
using Nfc.Core;
using Nfc.Core.Diagnostics;
using Nfc.Core.Localization;
using Nfc.Core.Reader;
using Nfc.Core.Signals;
using PCSC;
using PCSC.Exceptions;

namespace Nfc.Reader.Pcsc;

/// <summary>
/// Sends buzzer signals to an ACS reader through the PC/SC reader escape command
/// (SCARD_CTL_CODE(3500)).
/// </summary>
public sealed class AcsReaderSignal : ISignalingReader
{
    /// <summary>
    /// Static, so escapes from every instance run one at a time, whichever reader they target.
    /// </summary>
    private static readonly System.Threading.Lock SendLock = new();
    public string ReaderName { get; }

    private AcsReaderSignal(string readerName)
    {
        ReaderName = readerName;
    }

    /// <summary>True when this factory can serve the reader by name.</summary>
    public static bool Supports(string? readerName) =>
        readerName != null
        && (readerName.Contains("ACS", StringComparison.OrdinalIgnoreCase)
            || readerName.Contains("ACR", StringComparison.OrdinalIgnoreCase))
        && !readerName.Contains("122", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives null instead of throwing for a null name or a name containing "122". The
    /// null-forgiving operator holds because Supports rejects null.
    /// </summary>
    public static AcsReaderSignal? TryCreate(string? readerName) =>
        Supports(readerName) ? new AcsReaderSignal(readerName!) : null;

    /// <summary>
    /// SCARD_CTL_CODE(3500), platform dependent: on Windows (0x31 &lt;&lt; 16) | (3500 &lt;&lt; 2)
    /// = 0x003136B0; on Unix 0x42000000 + 3500 = 0x42000DAC.
    /// </summary>
    public static nint EscapeControlCode =>
        OperatingSystem.IsWindows() ? 0x003136B0 : 0x42000DAC;

    /// <summary>
    /// SignalKind.None maps to no command, so nothing is sent.
    /// </summary>
    public void Signal(SignalKind kind) => Send(kind);

    public void Send(SignalKind kind)
    {
        var command = AcsSignals.CommandFor(kind);
        if (command is null)
        {
            return;
        }
        // For Success this sends E0 00 00 28 03 08 08 02, which is 80 ms on, 80 ms off, repeated
        // twice. Other kinds repeat three times. A reply without the E1 header throws
        // NfcException.
        Escape(command, checkResponse: true);
    }

    /// <summary>Raw escape; returns the reader's reply bytes without checking them.</summary>
    public byte[] Escape(byte[] command) => Escape(command, checkResponse: false);

    private byte[] Escape(byte[] command, bool checkResponse)
    {
        lock (SendLock)
        {
            var hexSent = Convert.ToHexString(command);
            var label = ApduSanitizer.DescribeEscape(command);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The context and connection are disposed at the end of this block, so no PC/SC
                // handle outlives a single escape.
                using var context = ContextFactory.Instance.Establish(SCardScope.System);
                using var card = Connect(context);
                try
                {
                    // The reply is read into a 64-byte buffer and trimmed to the length that
                    // Control reports.
                    var receive = new byte[64];
                    var length = card.Control(EscapeControlCode, command, receive);
                    var reply = new byte[length];
                    Array.Copy(receive, reply, length);
                    sw.Stop();
                    // This is recorded before ParseResponse runs, so a reply that is later
                    // rejected still appears in the log with its bytes.
                    ApduLog.Shared.Record(new ApduLogEntry(
                        DateTime.Now, ReaderName, ApduKind.Escape, hexSent,
                        Convert.ToHexString(reply), null, sw.Elapsed.TotalMilliseconds, label));
                    if (checkResponse)
                    {
                        AcsSignals.ParseResponse(reply);
                    }
                    return reply;
                }
                finally
                {
                    // Leave keeps the card's state. Errors are swallowed so a failed disconnect
                    // cannot replace the returned reply or an exception already in flight.
                    try { card.Disconnect(SCardReaderDisposition.Leave); } catch { }
                }
            }
            catch (PCSCException ex)
            {
                sw.Stop();
                ApduLog.Shared.Record(new ApduLogEntry(
                    DateTime.Now, ReaderName, ApduKind.Error, hexSent,
                    "", null, sw.Elapsed.TotalMilliseconds, label + " – " + ex.Message));
                // Only PCSCException reaches this handler. An NfcException from ParseResponse
                // passes through unchanged.
                throw new NfcException(Translator.T("err_reader_signal", ex.Message));
            }
        }
    }

    private ICardReader Connect(ISCardContext context)
    {
        // Shared first; some drivers reject a shared connect without a card, so fall
        // back to direct mode.
        try
        {
            return context.ConnectReader(ReaderName, SCardShareMode.Shared, SCardProtocol.Any);
        }
        catch (PCSCException)
        {
            // Direct mode with Unset protocol addresses the reader itself and needs no card. If
            // this also fails, the PCSCException goes to Escape's handler.
            return context.ConnectReader(ReaderName, SCardShareMode.Direct, SCardProtocol.Unset);
        }
    }
}
