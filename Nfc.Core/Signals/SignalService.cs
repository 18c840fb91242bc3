using System.Diagnostics;
using Nfc.Core.Reader;

namespace Nfc.Core.Signals;

/// <summary>
/// Signaling preferences: audible and visual via the reader.
/// </summary>
public readonly record struct SignalSettings(bool Sound, bool Reader);

/// <summary>
/// Triggers audible and reader signaling from a single place.
/// The reader signal runs asynchronously.
/// All failures are swallowed silently (signaling must not interfere with reader operation).
/// </summary>
public sealed class SignalService
{
    /// <summary>
    /// Minimum interval between two signals of the same kind; repeats within it
    /// are dropped, while a different kind gets through.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(150);

    private readonly Func<SignalSettings> _settings;
    private readonly ISoundPlayer _sound;
    private readonly Func<ISignalingReader?> _reader;
    private readonly Action<Action> _background;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private SignalKind? _lastKind;
    private long _lastTimestamp;

    /// <param name="background">Runs the reader signal asynchronously; the default launches a task.</param>
    public SignalService(Func<SignalSettings> settings, ISoundPlayer sound,
        Func<ISignalingReader?> reader, Action<Action>? background = null,
        TimeProvider? time = null)
    {
        _settings = settings;
        _sound = sound;
        _reader = reader;
        _background = background ?? (a => Task.Run(a));
        _time = time ?? TimeProvider.System;
    }

    public void Notify(SignalKind kind)
    {
        try
        {
            var s = _settings();
            if (!s.Sound && !s.Reader) return;
            if (IsRepeated(kind)) return; // a periodic repeat is not a new event

            try { if (s.Sound) _sound.Play(kind); }
            catch (Exception ex) { Trace.WriteLine($"Signal: sound failed: {ex.Message}"); }

            try
            {
                if (s.Reader && _reader() is { } r)
                    _background(() =>
                    {
                        try { r.Signal(kind); }
                        catch (Exception ex) { Trace.WriteLine($"Signal: reader failed: {ex.Message}"); }
                    });
            }
            catch (Exception ex) { Trace.WriteLine($"Signal: {ex.Message}"); }
        }
        catch (Exception ex) { Trace.WriteLine($"Signal: {ex.Message}"); }
    }

    /// <summary>
    /// True when this event is the same kind as the previous one within <see cref="MinInterval"/>.
    /// Records the timestamp of a new event.
    /// </summary>
    private bool IsRepeated(SignalKind kind)
    {
        using var g = _lock.EnterScope();
        var now = _time.GetTimestamp();
        var repeated = _lastKind == kind && _time.GetElapsedTime(_lastTimestamp, now) < MinInterval;
        if (!repeated)
        {
            _lastKind = kind;
            _lastTimestamp = now;
        }
        return repeated;
    }
}
