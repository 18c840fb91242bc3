using Nfc.Core.Signals;

namespace App.Avalonia.Signals;

/// <summary>The sound player the app shares: a player program found in $PATH, else the silent one.</summary>
public static class SoundPlayers
{
    public static ISoundPlayer Shared { get; } = ProcessSoundPlayer.Create(["paplay", "pw-play", "aplay -q", "afplay"]);
}

/// <summary>Plays nothing: no player program on this machine.</summary>
internal sealed class NullSoundPlayer : ISoundPlayer
{
    public void Play(SignalKind kind) { }
}
