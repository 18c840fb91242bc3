using System.Buffers.Binary;

namespace Nfc.Core.Signals;

/// <summary>
/// One note of an earcon: a tone of <paramref name="FrequencyHz"/> for <paramref name="DurationMs"/>
/// followed by <paramref name="PauseMs"/> of silence. A frequency of 0 is a pause.
/// </summary>
public readonly record struct Tone(int FrequencyHz, int DurationMs, int PauseMs = 0);

/// <summary>
/// Synthesises the short navigation earcons as 16-bit mono PCM WAVs.
/// </summary>
public static class ToneGenerator
{
    /// <summary>The sample rate of the WAVs <see cref="Wav(SignalKind)"/> returns.</summary>
    public const int SampleRate = 22050;

    const int FadeMs = 5;
    const double Amplitude = short.MaxValue * 0.35;

    /// <summary>The tone sequence an earcon is made of. Empty for a kind with no signal.</summary>
    public static IReadOnlyList<Tone> Pattern(SignalKind kind) => kind switch
    {
        SignalKind.Success => [new Tone(880, 90, 40), new Tone(1320, 140)],
        SignalKind.Warning => [new Tone(660, 220)],
        SignalKind.Error => [new Tone(220, 260, 90), new Tone(220, 260)],
        _ => [],
    };

    /// <summary>A 16-bit mono PCM WAV of the earcon, at <see cref="SampleRate"/>.</summary>
    public static byte[] Wav(SignalKind kind) => Wav(Pattern(kind));

    public static byte[] Wav(IEnumerable<Tone> tones)
    {
        var samples = new List<short>();

        foreach (var tone in tones)
        {
            var toneSamples = Samples(tone.DurationMs);
            var fade = Math.Min(Samples(FadeMs), toneSamples / 2);

            for (var i = 0; i < toneSamples; i++)
            {
                if (tone.FrequencyHz <= 0)
                {
                    samples.Add(0);
                    continue;
                }

                var envelope = i < fade ? (double)i / fade
                    : i >= toneSamples - fade ? (double)(toneSamples - 1 - i) / fade
                    : 1.0;
                samples.Add((short)Math.Round(Amplitude * envelope *
                    Math.Sin(2 * Math.PI * tone.FrequencyHz * i / SampleRate)));
            }

            samples.AddRange(Enumerable.Repeat((short)0, Samples(tone.PauseMs)));
        }

        return Encode(samples);
    }

    static int Samples(int ms) => ms * SampleRate / 1000;

    static byte[] Encode(List<short> samples)
    {
        var dataBytes = samples.Count * 2;
        var wav = new byte[44 + dataBytes];
        var span = wav.AsSpan();

        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + dataBytes);
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);             // PCM
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);             // mono
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);             // block align
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);            // bits per sample
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], dataBytes);

        for (var i = 0; i < samples.Count; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], samples[i]);
        }

        return wav;
    }
}
