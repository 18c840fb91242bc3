using System;
using System.Diagnostics;
using Nfc.Core.Reader;

namespace Nfc.Core.Diagnostics;

/// <summary>
/// Decorator over <see cref="ITagChannel"/> that records every APDU sent
/// (plus the ATR and its response) to an <see cref="ApduLog"/>.
/// </summary>
/// <remarks>
/// Masks Mifare key bytes and Ultralight passwords (see <see cref="ApduSanitizer.MaskTx"/>).
/// The raw transport (if any) is decorated too, so raw tag commands
/// are logged as well.
/// </remarks>
public sealed class LoggingTagChannel : ITagChannel
{
    private readonly ITagChannel _inner;
    private readonly string _readerName;
    private readonly ApduLog _log;
    private readonly IRawTagTransport? _raw;
    private bool _disposed;

    /// <summary>
    /// Creates the logging decorator.
    /// </summary>
    /// <param name="inner">Channel to wrap (not null).</param>
    /// <param name="readerName">Reader display name placed on each entry.</param>
    /// <param name="log">Log to record into (defaults to <see cref="ApduLog.Shared"/>).</param>
    public LoggingTagChannel(ITagChannel inner, string readerName, ApduLog? log = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _readerName = readerName;
        _log = log ?? ApduLog.Shared;
        // The raw transport is wrapped once here, so Raw always returns the same decorator, which
        // logs to this log under this reader name.
        _raw = inner.Raw is null ? null : new LoggingRawTransport(inner.Raw, readerName, _log);

        // Creating the decorator records the connect entry straight away. The ATR goes in RxHex
        // and TxHex stays empty.
        _log.Record(new ApduLogEntry(
            DateTime.Now, _readerName, ApduKind.Connect,
            "", Convert.ToHexString(_inner.Atr), null, 0,
            "Tag connected"));
    }

    #region ITagChannel

    /// <inheritdoc />
    public byte[] Atr => _inner.Atr;

    /// <inheritdoc />
    public IRawTagTransport? Raw => _raw;

    /// <inheritdoc />
    public byte[] Transmit(byte[] apdu)
    {
        // Masking and description happen before sending, so the error entry can use them too. Only
        // the masked hex reaches the log.
        string tx = ApduSanitizer.MaskTx(apdu);
        string desc = ApduSanitizer.DescribeApdu(apdu);

        // The timing covers only the inner Transmit, not sanitizing or recording.
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            byte[] rx = _inner.Transmit(apdu);
            sw.Stop();

            _log.Record(new ApduLogEntry(
                DateTime.Now, _readerName, ApduKind.Apdu,
                tx, Convert.ToHexString(rx),
                ApduSanitizer.ExtractStatusWord(rx), sw.Elapsed.TotalMilliseconds, desc));

            return rx;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // A failure is logged as Error with empty RX and no status word. "throw;" then
            // rethrows the same exception with its stack intact.
            _log.Record(new ApduLogEntry(
                DateTime.Now, _readerName, ApduKind.Error,
                tx, "", null, sw.Elapsed.TotalMilliseconds, desc + " – " + ex.Message));
            throw;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated Dispose calls return here, so only one Disconnect entry is ever recorded.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        try
        {
            _inner.Dispose();
        }
        finally
        {
            // The Disconnect entry is written even if the inner Dispose throws, and that exception
            // still propagates afterwards.
            _log.Record(new ApduLogEntry(
                DateTime.Now, _readerName, ApduKind.Disconnect, "", "", null, 0,
                "Tag channel closed"));
        }
    }

    #endregion

    /// <summary>Raw transport decorator that records raw tag commands.</summary>
    private sealed class LoggingRawTransport : IRawTagTransport
    {
        private readonly IRawTagTransport _inner;
        private readonly string _readerName;
        private readonly ApduLog _log;

        public LoggingRawTransport(IRawTagTransport inner, string readerName, ApduLog log)
        {
            _inner = inner;
            _readerName = readerName;
            _log = log;
        }

        /// <inheritdoc />
        public byte[] Transceive(byte[] tagCommand)
        {
            string tx = ApduSanitizer.MaskTx(tagCommand, isRaw: true);
            string desc = ApduSanitizer.DescribeRaw(tagCommand);

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                byte[] rx = _inner.Transceive(tagCommand);
                sw.Stop();

                // Raw exchanges never get a status word.
                _log.Record(new ApduLogEntry(
                    DateTime.Now, _readerName, ApduKind.Raw,
                    tx, Convert.ToHexString(rx), null, sw.Elapsed.TotalMilliseconds, desc));

                return rx;
            }
            catch (Exception ex)
            {
                sw.Stop();
                // A failure is recorded and rethrown, the same as in Transmit.
                _log.Record(new ApduLogEntry(
                    DateTime.Now, _readerName, ApduKind.Error,
                    tx, "", null, sw.Elapsed.TotalMilliseconds, desc + " – " + ex.Message));
                throw;
            }
        }
    }
}
