/*
 * Plays one MP3 through the Windows MCI string interface in winmm.dll, addressed by a fixed alias.
 * Open loads the file and reads its length, and SetVolume and Play drive the device. IsPlaying is
 * estimated from the clock instead of being asked of MCI, and Dispose closes the alias.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RearAlert;

// MPEGVideo is Windows' long-standing MP3 decoder. GTFO already runs on Windows,
// so this adds no MP3 library and does not depend on BepInEx's Unity audio backend.
internal sealed class SirenPlayer : IDisposable
{
    /// <summary>
    /// Every command in this class addresses this one alias.
    /// </summary>
    private const string Alias = "gtfo_rear_alert_mp3";
    private double _until;
    private double _duration;
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendStringW(string command, StringBuilder? result, int length, nint callback);

    internal static SirenPlayer? Open(string file)
    {
        var player = new SirenPlayer();
        // Each step runs only if the previous one returned 0, which is MCI's success code. The
        // format set here makes the length query answer in milliseconds.
        int result = Command($"open \"{file}\" type mpegvideo alias {Alias}");
        if (result == 0) result = Command($"set {Alias} time format milliseconds");
        var length = new StringBuilder(32);
        if (result == 0) result = mciSendStringW($"status {Alias} length", length, length.Capacity, 0);
        // A failed step, or a length that cannot be parsed or is zero, closes the alias and
        // returns null, and Monitor then falls back to its tone.
        if (result != 0 || !int.TryParse(length.ToString(), out int milliseconds) || milliseconds <= 0)
        {
            player.Dispose();
            Plugin.Logger.LogWarning("Cannot open alert.mp3, using built-in tone. Windows MCI result: " + result);
            return null;
        }
        player._duration = milliseconds / 1000d;
        Plugin.Logger.LogInfo("Custom MP3 loaded: " + file);
        return player;
    }

    /// <summary>
    /// TickCount64 counts milliseconds and only increases, so dividing by 1000 gives seconds.
    /// </summary>
    private static double Now => Environment.TickCount64 / 1000d;
    internal bool IsPlaying => Now < _until;
    private int _volume = -1;
    internal void SetVolume(float volume)
    {
        // MCI volume runs from 0 to 1000, so 0.65 becomes 650. The cached value starts at -1, so
        // the first call always sends.
        int value = (int)Math.Round(volume * 1000f);
        if (value == _volume) return;
        _volume = value;
        Command($"setaudio {Alias} volume to {value}");
    }

    internal void Play()
    {
        // Restarts from the beginning. The end time is set only when play succeeds, so a failed
        // play leaves IsPlaying as it was.
        if (Command($"play {Alias} from 0") == 0) _until = Now + _duration;
    }

    internal void Stop()
    {
        // _until is 0 before the first play and after a stop, and then no command is sent.
        if (_until == 0) return;
        Command($"stop {Alias}");
        _until = 0;
    }

    public void Dispose() => Command($"close {Alias}");
    private static int Command(string command) => mciSendStringW(command, null, 0, nint.Zero);
}
