using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Nfc.Core.Diagnostics;

/// <summary>
/// Thread-safe ring buffer of <see cref="ApduLogEntry"/>.
/// </summary>
public sealed class ApduLog
{
    /// <summary>Default ring-buffer capacity.</summary>
    public const int DefaultMaxEntries = 2000;

    private readonly int _maxEntries;
    private readonly bool _forwardToAppLog;
    private readonly Lock _lock = new();
    private readonly Queue<ApduLogEntry> _entries = new();

    /// <summary>
    /// Creates a log with the given ring-buffer capacity.
    /// </summary>
    /// <param name="maxEntries">
    /// Maximum number of retained entries (the oldest are dropped).
    /// </param>
    /// <param name="forwardToAppLog">
    /// When true, every recorded entry is also forwarded to <see cref="AppLog"/>.
    /// </param>
    public ApduLog(int maxEntries = DefaultMaxEntries, bool forwardToAppLog = false)
    {
        _maxEntries = Math.Max(10, maxEntries);
        _forwardToAppLog = forwardToAppLog;
    }

    /// <summary>Raised (on the calling thread) after an entry is recorded.</summary>
    public event Action<ApduLogEntry>? EntryAdded;

    /// <summary>Raised (on the calling thread) after the log is cleared.</summary>
    public event Action? Cleared;

    /// <summary>Records one entry, dropping the oldest when over capacity.</summary>
    public void Record(ApduLogEntry entry)
    {
        lock (_lock)
        {
            while (_entries.Count >= _maxEntries)
            {
                _entries.Dequeue();
            }
            _entries.Enqueue(entry);
        }

        if (_forwardToAppLog)
        {
            AppLog.Shared.Apdu(entry);
        }

        EntryAdded?.Invoke(entry);
    }

    /// <summary>Clears all entries.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
        }
        Cleared?.Invoke();
    }

    /// <summary>Returns a snapshot copy of all entries (oldest first).</summary>
    public IReadOnlyList<ApduLogEntry> Snapshot()
    {
        lock (_lock)
        {
            return _entries.ToArray();
        }
    }

    /// <summary>Returns all entries as a multi-line string.</summary>
    public string FormatAll()
    {
        StringBuilder sb = new();
        foreach (ApduLogEntry e in Snapshot())
        {
            sb.AppendLine(e.FormatLine());
        }
        return sb.ToString();
    }

    /// <summary>Process-wide shared log (forwards to <see cref="AppLog"/>).</summary>
    public static ApduLog Shared { get; } = new(DefaultMaxEntries, forwardToAppLog: true);
}
