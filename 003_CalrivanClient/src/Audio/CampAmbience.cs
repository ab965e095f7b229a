/*
 * Builds one looping 3D camp bed per village from the manifest's optional "camp" entry and places
 * each player at its village's frame position converted to scene space. If the entry is absent or
 * its clip fails to load, no players exist, so Count and Playing stay 0 and _Process does nothing.
 * Every player shares one stream, volume and range, and each frame they are started or stopped
 * together to follow the active callback.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Calrivan.World.Ports;

namespace Calrivan.Client.Audio;

/// <summary>
/// One looping 3D player per village camp on the Ambience bus, playing only while
/// <c>active</c> holds. Each player sits at its own camp, so the engine attenuates it by
/// distance to the listener.
/// </summary>
public partial class CampAmbience : Node3D
{
    private readonly Func<bool> _active;
    private readonly List<AudioStreamPlayer3D> _players = new();

    public CampAmbience(
        string json, Func<string, AudioStream> load, IReadOnlyList<VillageDef> villages,
        Func<bool> active
    )
    {
        _active = active;
        Name = "CampAmbience";
        using JsonDocument doc = JsonDocument.Parse(json);
        // Once "camp" is present, file, volume_db, max_m and unit_m are all required; GetProperty
        // throws if any is missing.
        if (!doc.RootElement.TryGetProperty("camp", out JsonElement camp))
        {
            return;
        }
        string file = camp.GetProperty("file").GetString() ?? "";
        AudioStream? stream = load("res://audio/" + file);
        if (stream is null)
        {
            GD.PushWarning("audio: camp bed " + file + " missing");
            return;
        }
        // The stream is shared, so setting Loop here makes every camp player loop.
        if (stream is AudioStreamOggVorbis ogg)
        {
            ogg.Loop = true;
        }
        float volumeDb = camp.GetProperty("volume_db").GetSingle();
        float maxM = camp.GetProperty("max_m").GetSingle();
        float unitM = camp.GetProperty("unit_m").GetSingle();
        foreach (VillageDef v in villages)
        {
            var p = new AudioStreamPlayer3D
            {
                Name = "Camp_" + v.Id.Replace(':', '_'),
                Stream = stream,
                Bus = "Ambience",
                VolumeDb = volumeDb,
                MaxDistance = maxM,
                UnitSize = unitM,
                Position = Net.WorldSpace.ToScene(v.FrameX, v.FrameY),
            };
            _players.Add(p);
            AddChild(p);
        }
    }

    public int Count => _players.Count;
    /// <summary>
    /// Scans every player, so each read costs one pass over the list.
    /// </summary>
    public int Playing
    {
        get
        {
            int n = 0;
            foreach (AudioStreamPlayer3D p in _players)
            {
                if (p.Playing)
                {
                    n++;
                }
            }
            return n;
        }
    }

    public override void _Process(double delta)
    {
        bool awake = _active();
        foreach (AudioStreamPlayer3D p in _players)
        {
            // Play is called only on stopped players, so a running loop is not restarted from its
            // beginning each frame.
            if (awake && !p.Playing)
            {
                p.Play();
            }
            else if (!awake && p.Playing)
            {
                p.Stop();
            }
        }
    }
}
