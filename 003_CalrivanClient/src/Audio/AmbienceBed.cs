using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Calrivan.Client.Audio;

/// <summary>
/// Ambience-bus zone bed: two non-positional players crossfade whenever the current zone
/// changes. One zone may declare a falloff that fades its bed out with distance from the hearth.
/// </summary>
public partial class AmbienceBed : Node
{
    /// <summary>The bed manifest; clip names in it are relative to <see cref="Folder"/>.</summary>
    public const string Path = "res://audio/ambience.json";
    public const string Folder = "res://audio/";

    public const string Bus = "Ambience";

    private readonly Func<string> _zone;
    private readonly Func<float?> _hearthM;
    private readonly string _falloffZone = "";
    private readonly float _fullM;
    private readonly float _silentM;
    private readonly float _volumeDb;
    private readonly float _fadeS;
    private readonly Dictionary<string, AudioStream> _beds = new(StringComparer.Ordinal);
    private readonly AudioStreamPlayer[] _players = new AudioStreamPlayer[2];
    private readonly float[] _lin = new float[2];
    private int _front;

    public string Playing { get; private set; } = "";

    public AmbienceBed(
        string json, Func<string, AudioStream> load, Func<string> zone, Func<float?>? hearthM = null
    )
    {
        _zone = zone;
        _hearthM = hearthM ?? (() => null);
        Name = "AmbienceBed";
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        _volumeDb = root.TryGetProperty("volume_db", out JsonElement v) ? v.GetSingle() : -18f;
        // A fade_s below 0.05 is raised to 0.05, so the per-frame step dt / _fadeS never divides
        // by zero. The default of 4 s at 60 fps gives a step of about 0.0042.
        _fadeS = root.TryGetProperty("fade_s", out JsonElement f) ? Math.Max(0.05f, f.GetSingle()) : 4f;
        if (root.TryGetProperty("falloff", out JsonElement fo))
        {
            _falloffZone = fo.GetProperty("zone").GetString() ?? "";
            _fullM = fo.GetProperty("full_m").GetSingle();
            // silent_m is kept at least 0.1 above full_m so the divisor in Falloff stays positive.
            // With full_m 10 and silent_m 30, a hearth 20 m away gives (30 - 20) / 20 = 0.5.
            _silentM = Math.Max(_fullM + 0.1f, fo.GetProperty("silent_m").GetSingle());
        }

        foreach (JsonProperty z in root.GetProperty("zones").EnumerateObject())
        {
            AudioStream? s = load(Folder + z.Value.GetString());
            if (s is null)
            {
                GD.PushWarning($"audio: ambience {z.Name}: {z.Value.GetString()} missing");
                continue;
            }
            // OggVorbis streams can be set to loop without re-importing the clip.
            if (s is AudioStreamOggVorbis ogg)
            {
                ogg.Loop = true;
            }

            _beds[z.Name] = s;
        }
        for (int i = 0; i < _players.Length; i++)
        {
            // Both players start silent, and only the front one is ever started.
            var p = new AudioStreamPlayer { Name = "Bed" + i, Bus = Bus, VolumeDb = -80f };
            _players[i] = p;
            AddChild(p);
        }
    }

    /// <summary>Every zone the manifest declared a loadable bed for.</summary>
    public IReadOnlyCollection<string> Zones => _beds.Keys;

    public override void _Process(double delta) => Tick((float)delta);

    /// <summary>Threshold attenuation for the falloff zone: 1 within full_m of the hearth, 0 from
    /// silent_m on; 1 anywhere but that zone, or while the hearth distance is unknown.</summary>
    public float Falloff(string zone, float? hearthM) =>
        zone.Length > 0 && zone == _falloffZone && hearthM is { } m
            ? Math.Clamp((_silentM - m) / (_silentM - _fullM), 0f, 1f) : 1f;

    /// <summary>One frame: start the crossfade to <c>_zone()</c> if it changed, ramp both gains.</summary>
    public void Tick(float dt)
    {
        string wanted = _zone();
        // A zone without a loaded bed maps to "", which fades the current bed out and starts
        // nothing.
        string target = _beds.ContainsKey(wanted) ? wanted : "";
        if (target != Playing)
        {
            Playing = target;
            // The other player becomes front, and the previous front now fades out from whatever
            // level it had reached.
            _front = 1 - _front;
            AudioStreamPlayer incoming = _players[_front];
            if (target.Length > 0)
            {
                incoming.Stream = _beds[target];
                // Fade in from silence.
                incoming.VolumeDb = -80f;
                incoming.Play();
            }
        }
        // Both gains move by the same step, so the crossfade takes fade_s seconds.
        float step = dt / _fadeS;
        float near = Falloff(Playing, _hearthM());
        for (int i = 0; i < _players.Length; i++)
        {
            var p = _players[i];
            bool fadingIn = i == _front && Playing.Length > 0;
            _lin[i] = Mathf.Clamp(_lin[i] + (fadingIn ? step : -step), 0f, 1f);
            // The threshold falloff only shapes the incoming bed; the outgoing one just fades.
            float near1 = _lin[i] * (fadingIn ? near : 1f);
            // Gains at or below 0.001 are pinned to -80 dB, because the dB of zero is negative
            // infinity. A gain of 0.5 plays about 6 dB below volume_db.
            p.VolumeDb = near1 <= 0.001f ? -80f :
                _volumeDb + Mathf.LinearToDb(near1);
            // Only a player that is not fading in and has reached zero gain is stopped. A bed
            // picked again later restarts its clip from the beginning.
            if (!fadingIn && _lin[i] <= 0f && p.Playing)
            {
                p.Stop();
            }
        }
    }
}
