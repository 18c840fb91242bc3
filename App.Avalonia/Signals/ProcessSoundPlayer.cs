using System.Diagnostics;
using Nfc.Core.Signals;

namespace App.Avalonia.Signals;

/// <summary>
/// Плеер на внешнем процессе без нативных биндингов: первый найденный в $PATH проигрыватель
/// (paplay, pw-play, aplay, afplay и т. п.), которому последним аргументом передаётся WAV-файл.
/// Звуки готовятся в виде коротких WAV-файлов во временной папке при создании плеера.
/// </summary>
internal sealed class ProcessSoundPlayer : ISoundPlayer
{
    private readonly string _program;
    private readonly string[] _args;
    private readonly Dictionary<SignalKind, string> _files = new();

    private ProcessSoundPlayer(string program, string[] args)
    {
        _program = program;
        _args = args;

        var dir = Directory.CreateTempSubdirectory("NfcTagCreatorStudio-sounds-").FullName;
        foreach (var kind in Enum.GetValues<SignalKind>())
        {
            var path = Path.Combine(dir, kind.ToString().ToLowerInvariant() + ".wav");
            File.WriteAllBytes(path, ToneGenerator.Wav(kind));
            _files[kind] = path;
        }
    }

    /// <summary> Первый кандидат, чей исполняемый файл найдётся в $PATH. </summary>
    public static ISoundPlayer Create(IEnumerable<string> candidates)
    {
        try
        {
            foreach (var cmd in candidates)
            {
                var parts = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var program = FindInPath(parts[0]);
                if (program != null) return new ProcessSoundPlayer(program, parts[1..]);
            }
            Trace.WriteLine("Signal: no sound player found (paplay / pw-play / aplay / afplay)");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Signal: sound player init failed: " + ex.Message);
        }
        return new NullSoundPlayer();
    }

    public void Play(SignalKind kind)
    {
        try
        {
            var psi = new ProcessStartInfo(_program) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in _args) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(_files[kind]);
            using var _ = Process.Start(psi);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Signal: " + _program + " failed: " + ex.Message);
        }
    }

    private static string? FindInPath(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
        .Select(dir => Path.Combine(dir, program))
        .FirstOrDefault(File.Exists);
}
