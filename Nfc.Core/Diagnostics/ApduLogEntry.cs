using System;
using System.Globalization;

namespace Nfc.Core.Diagnostics;

/// <summary>
/// One logged interaction with the reader / tag
/// (connect, an APDU sent to the card, ...).
/// </summary>
public sealed record ApduLogEntry(
    DateTime Time,
    string ReaderName,
    ApduKind Kind,
    string TxHex,
    string RxHex,
    string? StatusWord,
    double DurationMs,
    string Description)
{
    /// <summary><see cref="Time"/> formatted as HH:MM:SS.mmm.</summary>
    public string TimeText => Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>Human-readable entry kind.</summary>
    public string KindText => Kind switch
    {
        ApduKind.Connect => "CONNECT",
        ApduKind.Apdu => "APDU",
        ApduKind.Raw => "RAW",
        ApduKind.Escape => "ESCAPE",
        ApduKind.Disconnect => "DISCONNECT",
        ApduKind.Error => "ERROR",
        _ => Kind.ToString().ToUpperInvariant(),
    };

    /// <summary>Duration formatted as "f ms" or empty when not measured.</summary>
    public string DurationText => DurationMs > 0
        ? string.Create(CultureInfo.InvariantCulture, $"{DurationMs:F1} ms")
        : "";

    /// <summary>TX → RX string for the log row, e.g. "FFB001000F → 90001E".</summary>
    public string ExchangeText => Kind switch
    {
        ApduKind.Connect => "ATR: " + RxHex,
        ApduKind.Disconnect => "—",
        _ => string.IsNullOrEmpty(RxHex) ? TxHex + " → (brak odpowiedzi)" : TxHex + " → " + RxHex,
    };

    /// <summary>Single formatted log line.</summary>
    public string FormatLine()
    {
        // The status word is omitted when null or empty, as for connect, disconnect, error and raw
        // entries.
        string sw = string.IsNullOrEmpty(StatusWord) ? "" : " [SW=" + StatusWord + "]";
        // Zero or negative durations are left out, so connect and disconnect entries show none.
        // Invariant culture keeps a dot separator, e.g. 12.345 becomes " (12.3 ms)".
        string dur = DurationMs > 0 ? string.Create(
            CultureInfo.InvariantCulture, $" ({DurationMs:F1} ms)") : "";
        string desc = string.IsNullOrEmpty(Description) ? "" : "  # " + Description;

        // The kind is padded to 10 characters, the length of "DISCONNECT", so the columns after it
        // line up.
        return $"{Time:yyyy-MM-dd HH:mm:ss.fff} [{KindText,-10}] [{ReaderName}] {ExchangeText}{sw}{dur}{desc}";
    }
}
