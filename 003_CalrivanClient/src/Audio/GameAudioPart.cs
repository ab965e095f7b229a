using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Audio.Model;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Perf;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Settings.Store;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Sound;
using Calrivan.Client.UiShell.Sound.Model;
using Calrivan.Client.Village;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Audio;

/// <summary>Sound, client-side (v12 contract G.0.10). The slice owns its cues: Play(id) only.</summary>
public sealed class GameAudioPart : ILaunchPart
{
    public string Id => "audio.game";
    public int Order => 950;

    public const string LimiterName = "master_limiter";
    const string MusicFolder = "res://audio/music/";

    PerfOverlay? _perf;
    Func<IReadOnlyList<string>>? _readout;

    public GameSfx? Sfx { get; private set; }
    public MusicDirector? Music { get; private set; }
    public AmbienceBed? Ambience { get; private set; }
    public CampAmbience? Camps { get; private set; }
    public UiSoundPlayer? Ui { get; private set; }

    public void Attach(ClientContext context)
    {
        // An unplayed session sets nothing up. Detach then has nothing to free, and ReadoutLines
        // reports "music -".
        if (!context.Played) return;
        SettingsApplier.EnsureBuses();

        var music = MusicSettings.Parse(FileAccess.GetFileAsString($"{MusicFolder}music.json"));
        var mixes = new List<PieceMix>();
        foreach (var id in music.Pieces)
        {
            var path = $"{MusicFolder}{id}/mix.json";
            // A piece without a mix file is skipped with a warning, and the others still load.
            if (FileAccess.FileExists(path)) mixes.Add(PieceMix.Parse(FileAccess.GetFileAsString(path), id));
            else GD.PushWarning($"audio: {path} missing");
        }
        MusicDirector.EnsureSidechain(music.Sidechain);

        // v13 listener-lens (D7): the bus limiter is created here, deterministically, before the
        // first sound plays — not waited for to be "lost". One explicit named instance on Master.
        var levels = SfxLevels.Parse(FileAccess.GetFileAsString("res://audio/sfx_levels.json"));
        EnsureLimiter(levels);

        // v13 near-field (D1.2 / C.7): a NET-backed event's POSITION is one iff the projection
        // has a sample for that entity/telegraph/effect — AOI already bounds what a client holds,
        // so "project through the context it holds" and default-mono are the same rule, not two.
        var host = context.Service<NetSimHost>();
        var camps = context.Service<NetSessionPart>()?.Camps ?? Array.Empty<ZoneCamp>();
        var view = context.Service<NetWorldView>(); // an owned child of WorldRoot, nulls cleanly
        var catalog = SfxCatalog.Parse(FileAccess.GetFileAsString("res://audio/sfx.json"));
        Sfx = new GameSfx(catalog, Load, music.TelegraphDuckDb, levels)
        {
            Fx = () => view?.GetNodeOrNull<Calrivan.Client.Net.Views.CombatFx>("CombatFx"),
        };
        Add(context.World, Sfx);
        Add(context.World, new EarListener(catalog.EarM));

        Music = new MusicDirector(music, mixes, Load, () => Read(host, camps, music.NearPoints));
        Add(context.ScreenRoot, Music);

        // The lambdas capture this non-null local rather than the nullable Music property.
        var director = Music;
        Ambience = new AmbienceBed(
            FileAccess.GetFileAsString("res://audio/ambience.json"),
            Load,
            () => director.Zone,
            () => director.HearthDistanceM); // v13 listener-lens D5: same reading the music layers on
        Add(context.ScreenRoot, Ambience);

        // v12.1 G.5: village work voices at only HEARD camps, silent indoors — Part-local wiring.
        Camps = new CampAmbience(
            FileAccess.GetFileAsString("res://audio/ambience.json"),
            Load,
            CampsOf(context),
            () => host?.Client is not { InInstance: true });
        Add(context.World, Camps);

        // v13.5 V4: a crafted ping is a world cue like the other event cues here — the part that
        // plays sounds owns the binding to the v13.6 registry (the Village Part only routes packets).
        var zones = context.Service<Calrivan.Client.Instance.InstanceZones>();
        Sfx.Cues = new WorldCues(() => host?.Client, () => zones, Sfx);
        if (context.Service<VillageLifeView>() is { } life) life.Sound = Sfx;

        // v12 G.6: the presentation seam only Plays — this part owns the player (shell never knows a sound id).
        Ui = new UiSoundPlayer(new SoundCueRules(SoundCueTable.Default), SoundStreams.FromResources(SoundCueTable.Default, Load))
        {
            LevelDb = levels.UiDb, // the front-end level (Master/Music/Sfx still apply)
        };
        Add(context.ScreenRoot, Ui);
        Add(context.ScreenRoot, new ButtonClickCues(Ui, context.ScreenRoot));
        if (context.Service<IWindowController>() is IUiCueSeam ws) ws.Cues = Ui;
        if (context.Service<IOverlayLayers>() is IUiCueSeam os) os.Cues = Ui;

        // Provided only after every player and cue seam is wired, so a consumer never sees a
        // half-built part.
        context.Provide<GameAudioPart>(this);

        _perf = context.Service<PerfOverlay>();
        _perf?.AddSection(_readout = ReadoutLines);

        GD.Print($"audio: {Sfx.Loaded} sfx events, music zones [{string.Join(",", Music.Zones)}]");
    }

    /// <summary>The zone's village camps: a zero huts = a CAMP (wayfarers' fire etc.); villages as
    /// before. EMPTY in the metropolis — that is what makes ITS ambient bed play there (C.4).</summary>
    static List<VillageDef> CampsOf(ClientContext context)
    {
        // A missing or empty zone value falls back to "pilot".
        var zone = context.LaunchValues.TryGetValue("zone", out var z) && z.Length > 0 ? z : "pilot";
        var result = new List<VillageDef>();
        foreach (var v in KilnsPart.Villages() ?? [])
            if (v.Zone == zone) result.Add(v);
        return result;
    }

    /// <summary>The audio section of the v12 readout — strictly the sound's own state (C.2(14)).</summary>
    public IReadOnlyList<string> ReadoutLines()
    {
        // This holds before Attach and for unplayed sessions.
        if (Music is null || Sfx is null) return ["music -"];
        // D7: the report shows the live gains and the build values of record, and whether the
        // limiter found ITS bus — lost is the loud failure (there is then nothing standing between
        // a stack and the bed), never a quiet one.
        var measured = Music.Readout(Sfx.ActiveVoices(), Sfx.Recent) with
        {
            SfxLevels = Sfx.Levels?.Summary() ?? "",
            Limiter = ReadLimiter(Sfx.Levels?.LimiterCeilingDb ?? 0f),
        };
        return AudioReadout.Lines(measured);
    }

    /// <summary>Put ONE explicit limiter on Master (or re-tune the one already there) — the cap on
    /// every stack (C.8). Same build-at-startup discipline as the sidechain sources: a bus effect
    /// appears as a node in the editor's bus view, so there is never a silent direct send.</summary>
    static void EnsureLimiter(SfxLevels levels)
    {
        var master = AudioServer.GetBusIndex("Master");
        if (master < 0) return;
        AudioEffectHardLimiter? found = null;
        for (var i = 0; i < AudioServer.GetBusEffectCount(master); i++)
        {
            var effect = AudioServer.GetBusEffect(master, i);
            // The limiter is matched by name, so a second Attach re-tunes the same instance
            // instead of stacking another one. If several match, the last one wins.
            if (effect is AudioEffectHardLimiter limiter && effect.ResourceName == LimiterName) found = limiter;
        }
        if (found is null)
        {
            found = new AudioEffectHardLimiter { ResourceName = LimiterName };
            // Index -1 appends the limiter after any effects already on Master.
            AudioServer.AddBusEffect(master, found, -1);
        }
        found.CeilingDb = levels.LimiterCeilingDb;
        found.Release = levels.LimiterReleaseS;
    }

    /// <summary>Post-limiter truth, both honestly named (D7.4): the true sum of the non-Master
    /// buses before the limiter (recomputed — never peak-on-peak), the limiter's own output, and
    /// what it removed.</summary>
    static LimiterReadout ReadLimiter(float ceilingDb)
    {
        // An independent recomputation of the headroom accumulator's own sum (AmbienceBed /
        // GameSfx): Master excluded by NAME, only buses that send to Master counted,
        // never peak-on-peak.
        double linear = 0;
        for (var bi = 0; bi < AudioServer.BusCount; bi++)
        {
            if (AudioServer.GetBusName(bi) == "Master") continue;
            if (AudioServer.GetBusSend(bi) != "Master") continue;
            linear += Mathf.DbToLinear(Math.Max(
                AudioServer.GetBusPeakVolumeLeftDb(bi, 0),
                AudioServer.GetBusPeakVolumeRightDb(bi, 0)));
        }
        // A zero sum would make Log10 return -infinity, so silence is floored at -80 dB. For
        // example, two buses peaking at -6 dB sum to about 1.0 linear, which is about 0 dB.
        var sum = linear <= 0 ? -80f : (float)(20 * Math.Log10(linear));
        var master = AudioServer.GetBusIndex("Master");
        var post = master < 0 ? -80f : AudioServer.GetBusPeakVolumeLeftDb(master, 0);
        // The amount removed is the sum's excess over the ceiling, never negative. The post value
        // reads only Master's left channel.
        return new LimiterReadout(ceilingDb, sum, post, Math.Max(0f, sum - ceilingDb));
    }

    public void Detach()
    {
        if (_readout is not null) _perf?.RemoveSection(_readout);
        _perf = null;
        // Frees the nodes in the reverse order they were added, so ButtonClickCues goes before the
        // Ui player it was built with.
        for (var i = _nodes.Count - 1; i >= 0; i--) LaunchNodes.Free(_nodes[i]);
        _nodes.Clear();
    }

    static AudioStream? Load(string path) =>
        ResourceLoader.Exists(path) ? ResourceLoader.Load<AudioStream>(path, cacheMode: ResourceLoader.CacheMode.Reuse) : null;
    // CacheMode is STRICT on a cache entry: asking IGNORE for a stream the catalog demands with
    // REUSE reads as a contradiction and the load fails (error + null, not the resource). The
    // catalog's choice is the sensible one either way — REUSE.

    void Add(Node parent, Node node)
    {
        parent.AddChild(node);
        _nodes.Add(node);
    }

    /// <summary>
    /// -1 means no own sample has been seen yet, so the first sample only records hp and never
    /// counts as a hit.
    /// </summary>
    int _lastHp = -1;

    /// <summary>The music's (and the dynamic mixer's) per-frame READING, projected through the
    /// client's own view: the player + a capped set of its own newest samples, the player's hp
    /// drops (hit-taken intensity shaping), and the NEAREST camp (hearth if none) as the fire
    /// distance — the same reading the fire ambience uses (C.4/C.5). One predicate, no new query.</summary>
    MusicDirector.MusicInput Read(NetSimHost? host, IReadOnlyList<ZoneCamp> camps, IReadOnlyDictionary<string, IReadOnlyList<(float X, float Y)>> nearPoints)
    {
        // The four buffers are reused every frame, and the returned MusicInput holds these same
        // lists, so its contents last only until the next call. A missing, unwelcomed or
        // unpredicted client yields empty threat lists, no distances and hurt 0.
        _distances.Clear();
        _aware.Clear();
        _near.Clear();
        var client = host?.Client;
        if (client is null || !client.Welcomed || !client.HasPrediction)
            return new MusicDirector.MusicInput(new IntensityInput(_distances, false, "", 0), null, null, _aware);

        var config = host!.Config;
        var px = client.Predicted.X;
        var py = client.Predicted.Y;
        // Positions are in fp milli, so the fallback hearth is 1024 m on each axis. A 3000/4000
        // offset gives a 5 m distance.
        var dx = px - (config.Zone?.HearthX ?? 1024_000);
        var dy = py - (config.Zone?.HearthY ?? 1024_000);
        var hearth = MathF.Sqrt(dx * dx + dy * dy) / 1000f;

        client.NewestIds(_ids);
        var hurt = 0;
        foreach (var id in _ids)
        {
            if (!client.TryLatest(id, out var s, out _)) continue;
            if (id == client.Self)
            {
                // Counts drops of the player's own hp between readings. A heal only moves the
                // baseline, and the first reading after a re-welcome compares against the last hp
                // kept from before.
                if (_lastHp >= 0 && s.Hp < _lastHp) hurt++;
                _lastHp = s.Hp;
                continue;
            }
            // Dead monsters (hp 0) and every non-monster sample are left out of both lists.
            if (s.Kind != (byte)BodyKind.Monster || s.Hp == 0) continue;
            var mx = s.X - px;
            var my = s.Y - py;
            var distance = MathF.Sqrt(mx * mx + my * my) / 1000f;
            // Only a monster that knows the player and targets it counts as a threat. Every other
            // live monster is only "aware" and goes to the second list.
            if ((s.Flags2 & EntityFlags2.HasTarget) != 0 && s.TargetId == client.Self) _distances.Add(distance);
            else _aware.Add(distance);
        }

        // Stays null when the zone has no camps, which the director receives as no fire distance.
        float? camp = null;
        foreach (var c in camps)
        {
            var cx = px - c.X;
            var cy = py - c.Y;
            var d = MathF.Sqrt(cx * cx + cy * cy) / 1000f;
            if (camp is null || d < camp) camp = d;
        }

        // v13.3 C.6/D4: the whole map. Hearth as the generic nearest-point reading (its position
        // is the metres constant); a camp in an indoor zone is not a distance the overworld asks about.
        if (!client.InInstance)
        {
            // The hearth is seeded first, so a "hearth" kind in nearPoints only replaces it when
            // one of its points is closer.
            _near["hearth"] = hearth;
            var px01 = px / 1000f; // fp_milli → authored metres (v12.14.1): no 1024 assumption
            var py01 = py / 1000f;
            foreach (var (kind, wells) in nearPoints)
                foreach (var well in wells)
                {
                    var d = MathF.Sqrt((well.X - px01) * (well.X - px01) + (well.Y - py01) * (well.Y - py01));
                    // Keeps the smallest distance per kind. nearPoints are already in metres,
                    // which is why the position is scaled down first.
                    if (!_near.TryGetValue(kind, out var b) || d < b) _near[kind] = d;
                }
        }

        // A negative day value reads as full night (0). Otherwise the permille weight becomes
        // 0..1, so 750 gives 0.75.
        var daylight = host!.DayPermille() >= 0 ? host.DayLightWeights().Z / 1000f : 0f;
        return new MusicDirector.MusicInput(
            new IntensityInput(_distances, false, "", hurt),
            hearth,
            client.InInstance ? null : camp,
            _aware,
            client.InInstance ? "rootcellar" : null,
            daylight,
            _near);
    }

    readonly List<Node> _nodes = [];
    readonly List<uint> _ids = [];
    readonly List<float> _distances = [];
    readonly List<float> _aware = [];
    readonly Dictionary<string, float> _near = new(StringComparer.Ordinal);
}
