/*
 * Adapts one named PC/SC reader. It holds a context that the constructor opens and Dispose closes.
 * Tag presence is found by polling, where each attempt is a shared connect. WaitForTagAsync
 * returns the first connection that succeeds, wrapped in a LoggingTagChannel. WaitForRemovalAsync
 * closes each probe that succeeds and returns once a connect fails.
 */
using Nfc.Core;
using Nfc.Core.Diagnostics;
using Nfc.Core.Localization;
using Nfc.Core.Reader;
using PCSC;
using PCSC.Exceptions;

namespace Nfc.Reader.Pcsc;

/// <summary>
/// NFC reader adapter over PC/SC: polls the chosen reader for a tag and hands out a
/// logging tag channel.
/// </summary>
public sealed partial class PcscReader : INfcReader, IDisposable
{
    private readonly ISCardContext _context;

    public string Name { get; }
    private readonly ApduLog _log;

    public PcscReader(string? readerName = null, ApduLog? log = null)
    {
        _context = ContextFactory.Instance.Establish(SCardScope.System);
        _log = log ?? ApduLog.Shared;
        // When no reader is found, NoReader disposes the already-opened context before throwing,
        // because no instance is returned that could dispose it.
        Name = readerName ?? FindDefaultReaderName(_context)
            ?? throw NoReader();

        NfcException NoReader()
        {
            _context.Dispose();
            return new NfcException(Translator.T("err_no_reader"));
        }
    }

    public async Task<ITagChannel> WaitForTagAsync(CancellationToken ct = default)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (TryConnect() is { } channel)
            {
                return new LoggingTagChannel(channel, Name, _log);
            }

            // The delay also observes ct, so cancelling while waiting throws as well.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    public async Task WaitForRemovalAsync(CancellationToken ct = default)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var probe = TryConnect();
            if (probe == null)
            {
                return;
            }
            // The probe is closed before the next wait, so the tag is not held. A tag that is
            // still present keeps the loop going.
            probe.Dispose();

            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Connects to the tag on the reader; null when no tag answers.</summary>
    private ITagChannel? TryConnect()
    {
        try
        {
            return new PcscTagChannel(_context.ConnectReader(Name, SCardShareMode.Shared, SCardProtocol.Any));
        }
        catch (PCSCException)
        {
            // Any PC/SC failure counts as "no tag", not only a missing card.
            return null;
        }
    }

    public void Dispose() => _context.Dispose();
}
