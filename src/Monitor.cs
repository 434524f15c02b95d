/*
 * Sounds an alert when an enemy inside the configured range moves closer while it is behind the
 * local player's view direction. Every 0.15 s of unscaled time, Update asks ForgeCore.Enemies.Near
 * for nearby enemies and stores their positions keyed by Il2Cpp pointer. It then compares each
 * position with the one from the previous scan. Sound goes through SirenPlayer when the MP3
 * opened, otherwise through an AudioSource playing a generated two-note tone.
 */
using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace RearAlert;

public sealed class Monitor : MonoBehaviour
{
    private AudioSource _audio = null!;
    private AudioClip _clip = null!;
    private SirenPlayer _siren = null!;
    private float _nextScan;
    private float _nextAlert;

    /// <summary>
    /// Hold the last and the current scan's positions; they are swapped after each scan so neither
    /// is allocated again.
    /// </summary>
    private Dictionary<nint, Vector3> _previous = [];
    private Dictionary<nint, Vector3> _current = [];
    /// <summary>
    /// Enemies that have already triggered an alert. An id leaves this set when its enemy is seen
    /// in front or drops out of the scan, which lets it alert again.
    /// </summary>
    private readonly HashSet<nint> _warned = [];

    public Monitor(IntPtr pointer) : base(pointer) {}

    public void Awake()
    {
        _audio = gameObject.AddComponent<AudioSource>();
        _audio.playOnAwake = false;
        // A spatial blend of zero plays the fallback tone as flat 2D sound, wherever this object
        // sits.
        _audio.spatialBlend = 0f;
        _siren = SirenPlayer.Open(Plugin.ResolveAudioPath());
        // The tone is generated only when the MP3 could not be opened.
        if (_siren == null) _clip = MakeTone();
    }

    private bool IsPlaying => _siren?.IsPlaying ?? _audio.isPlaying;

    private void StopAlert()
    {
        if (_siren != null) _siren.Stop();
        else if (_audio.isPlaying) _audio.Stop();
    }

    public void Update()
    {
        // Volume is applied every frame so slider changes take effect at once; SirenPlayer ignores
        // a repeated value.
        _audio.volume = Plugin.Volume.Value;
        _siren?.SetVolume(Plugin.Volume.Value);

        if (!Plugin.Enabled.Value)
        {
            // Clearing the history means an enemy must appear in two scans after re-enabling
            // before it can trigger.
            _previous.Clear();
            _warned.Clear();
            StopAlert();
            return;
        }

        float now = Time.unscaledTime;
        if (now < _nextScan) return;
        // Throttles scans to about seven per second, and unscaledTime keeps that rate when the
        // game's time scale changes.
        _nextScan = now + 0.15f;

        PlayerAgent? player = GameStateManager.CurrentStateName == eGameStateName.InLevel
            ? PlayerManager.GetLocalPlayerAgent() : null;
        if (player == null || !player.Alive || player.FPSCamera == null)
        {
            _previous.Clear();
            _warned.Clear();
            StopAlert();
            return;
        }

        var center = player.Position;
        var forward = player.FPSCamera.Forward;
        forward.y = 0f;
        // Looking almost straight up or down leaves no usable horizontal direction, so the scan is
        // skipped and the history kept.
        if (forward.sqrMagnitude < 0.001f) return;

        float range = Plugin.Radius.Value;
        // The 2 m margin records enemies just outside range so they have a previous position when
        // they cross in. With range 12, an enemy seen at 13 m and then at 11.8 m compares 169 with
        // 139.24 and triggers.
        float scan = range + 2f;
        _current.Clear();
        bool danger = false;
        // Query the nearest cached enemies instead of scanning the entire wavespawn list.
        foreach (var enemy in ForgeCore.Enemies.Near(center, scan))
        {
            if (enemy == null || enemy.DimensionIndex != player.DimensionIndex) continue;
            var position = enemy.Position;
            var offset = position - center;
            float distanceSq = offset.sqrMagnitude;
            if (distanceSq > scan * scan) continue;

            nint id = enemy.Pointer;
            _current[id] = position;
            // Forward has no vertical part, so only the horizontal offset decides; a negative dot
            // product puts the enemy in the rear half.
            bool behind = Vector3.Dot(offset, forward) < 0f;
            if (!behind)
            {
                _warned.Remove(id);
                continue;
            }
            if (_clip == null && _siren == null) continue;
            // An alert needs silence, an expired 1.5 s cooldown, an enemy not yet warned, a
            // distance inside range and a position from the previous scan.
            if (!IsPlaying && now >= _nextAlert && !_warned.Contains(id) &&
                distanceSq <= range * range && _previous.TryGetValue(id, out Vector3 old))
            {
                // Alert only for an enemy that moved closer since the previous scan.
                if ((old - center).sqrMagnitude > distanceSq + 0.05f)
                {
                    // The 0.05 margin on squared distance requires a measurable approach.
                    // Recording the id makes this enemy trigger only once while it stays behind.
                    _warned.Add(id);
                    danger = true;
                }
            }
        }
        // The game can destroy an enemy it no longer simulates.
        // Never retain or Il2Cpp-touch a destroyed object from the previous scan.
        _warned.RemoveWhere(id => !_current.ContainsKey(id));
        (_previous, _current) = (_current, _previous);
        // At most one sound plays per scan, however many enemies qualified.
        if (!danger) return;
        if (_siren != null) _siren.Play();
        else _audio.PlayOneShot(_clip);
        _nextAlert = now + 1.5f;
    }

    private static AudioClip MakeTone()
    {
        const int rate = 22050;
        // 22050 / 4 gives 5512 samples, about a quarter of a second at this rate.
        var data = new float[rate / 4];
        for (int i = 0; i < data.Length; i++)
        {
            // Ramps the amplitude over 180 samples at each end to avoid clicks; at i = 90 the fade
            // is 0.5.
            float fade = MathF.Min(1f, MathF.Min(i, data.Length - 1 - i) / 180f);
            // The first half sounds at 740 Hz and the second at 990 Hz.
            float freq = i < data.Length / 2 ? 740f : 990f;
            data[i] = 0.32f * fade * MathF.Sin(2f * MathF.PI * freq * i / rate);
        }
        var clip = AudioClip.Create("Rear Alert", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    public void OnDestroy()
    {
        // Closes the MCI device and frees the generated clip when the component is destroyed.
        _siren?.Dispose();
        if (_clip != null) Destroy(_clip);
    }
}
