using System;
using Godot;
using Calrivan.Client.Audio;
using Calrivan.Client.Audio.Model;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Perf;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Sound;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>Audio checks that need the running engine.</summary>
public partial class AudioProbe : Node
{
    /// <summary>
    /// Set only by a successful Attach, to the audio part whose Sfx was non-null at that moment.
    /// </summary>
    private GameAudioPart? _audio;

    public bool Attach(Node shell)
    {
        // Only Sfx is required here, so methods that use Music or Ambience can still fail after
        // Attach returns true.
        if (shell is ClientShell clientShell && clientShell.Context.Service<GameAudioPart>() is { Sfx: not null } audio)
        {
            _audio = audio;
            return true;
        }
        return false;
    }

    public int SfxLoaded() => _audio!.Sfx!.Loaded;

    public int MusicZones() => _audio!.Music!.Zones.Count;

    public string MusicState() => _audio!.Music!.StateText();

    /// <summary>A telegraph plays and ducks the music bus.</summary>
    public string Telegraph()
    {
        var sfx = _audio!.Sfx!;
        var before = sfx.PlayedCount("monster_telegraph");
        // Falls back to the world origin when there is no viewport or 3D camera, so the cue still
        // gets a position.
        sfx.Play("monster_telegraph", GetViewport()?.GetCamera3D()?.GlobalPosition ?? Vector3.Zero);
        // Exactly one new play is required: a dropped cue or a double play both fail.
        if (sfx.PlayedCount("monster_telegraph") != before + 1)
        {
            return "telegraph did not play";
        }
        // Checked right after Play, so the duck must already be running by the time Play returns.
        if (sfx.TelegraphDuck.Running is null)
        {
            return "telegraph did not duck the music";
        }
        // A running duck is not enough; the Music bus must also carry the duck effect.
        return MusicDuck.EffectOn("Music") is null ? "no duck effect on the Music bus" : "";
    }

    /// <summary>How far the music bus is ducked right now.</summary>
    public float MusicDuckDb() => MusicDuck.EffectOn("Music")?.VolumeDb ?? 999f;

    /// <summary>Menu clicks play a 2D stream, not the world cue.</summary>
    public string UiClick()
    {
        var ui = _audio!.Ui;
        var before = ui.Sounded;
        ui.Play("ui_click");
        // Passes only when Sounded rose by exactly one, which shows the click reached a stream.
        return ui.Sounded == before + 1 ? "" : "ui_click has no stream";
    }

    /// <summary>The mix file and catalog are self-consistent.</summary>
    public string Mix()
    {
        var settings = MusicSettings.Parse(FileAccess.GetFileAsString("res://audio/music/music.json"));
        var bus = AudioServer.GetBusIndex("Music");
        var linked = false;
        // GetBusIndex returns -1 when no bus is named Music, so the loop never runs and linked
        // stays false.
        for (var i = 0; bus >= 0 && i < AudioServer.GetBusEffectCount(bus); i++)
        {
            // One compressor is enough, but it must be named sfx_sidechain and take its side-chain
            // from the bus given in music.json.
            if (AudioServer.GetBusEffect(bus, i) is AudioEffectCompressor c
                && c.ResourceName == "sfx_sidechain" && c.Sidechain == settings.Sidechain.FromBus)
            {
                linked = true;
            }
        }
        if (!linked)
        {
            return "no side-chain compressor on the Music bus";
        }
        var catalog = SfxCatalog.Parse(FileAccess.GetFileAsString("res://audio/sfx.json"));
        if (catalog.Find("footstep") is not null)
        {
            return "footsteps should be mapped to nothing";
        }
        if (catalog.Find("monster_bite") is null)
        {
            return "no monster_bite event";
        }
        var tele = catalog.Find("monster_telegraph");
        if (tele is null || !tele.DucksMusic)
        {
            return "telegraph missing or not ducking";
        }
        // The negated comparison fails on equal levels. For example, a telegraph at -6 dB over
        // music at -12 dB passes, while -12 over -12 fails.
        if (!(tele.VolumeDb > settings.VolumeDb))
        {
            return "telegraph is not above the music level";
        }
        return "";
    }

    public string Director()
    {
        var dir = _audio!.Music!;
        // Nothing to fight: stand still for seconds and the mix must not move.
        for (var i = 0; i < 180; i++)
        {
            // 180 ticks of 1/60 s simulate three seconds with no combat input.
            dir.Tick(1f / 60f);
        }
        // An exact comparison, so any drift away from zero fails.
        return dir.Intensity.Value == 0f ? "" : "intensity moved without a fight";
    }

    /// <summary>Plays each event once and checks it played. Every event
    /// first has to name a level category that exists.</summary>
    public string EveryEvent()
    {
        var sfx = _audio!.Sfx!;
        var pos = GetViewport()?.GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
        foreach (var ev in SfxCatalog.Parse(FileAccess.GetFileAsString("res://audio/sfx.json")).Events)
        {
            var levels = sfx.Levels;
            // When Levels is null the category check is skipped, and only playback is tested.
            if (levels is not null && !levels.Categories.ContainsKey(levels.CategoryOf(ev.Id)))
            {
                return ev.Id + " has no level category";
            }
            var before = sfx.PlayedCount(ev.Id);
            sfx.Play(ev.Id, pos);
            if (sfx.PlayedCount(ev.Id) != before + 1)
            {
                return ev.Id + " did not play";
            }
            // Runs Sweep with a predicate that is true for every argument before the next event
            // plays, so voices started by one event are handed to the budget's sweep first.
            sfx.Budget.Sweep(static _ => true);
        }
        return "";
    }

    public string VoiceReport()
    {
        var sfx = _audio!.Sfx!;
        // Every event that actually played: the report must name each with
        // its cap, so the metric points at the event that needs it.
        var catalog = SfxCatalog.Parse(FileAccess.GetFileAsString("res://audio/sfx.json"));
        var played = new System.Collections.Generic.List<string>();
        foreach (var ev in catalog.Events)
        {
            // A peak above zero selects only events that reached a voice during this run.
            if (sfx.Budget.PeakOf(ev.Id) > 0)
            {
                played.Add(ev.Id);
            }
        }
        // The result reads as the sfx report, then " caps", then " id:cap" for each id. For
        // example, an event with MaxVoices 3 adds " monster_bite:3".
        var report = new System.Text.StringBuilder(sfx.VoiceReport([.. played])).Append(" caps");
        foreach (var id in played)
        {
            // Never null, because each id in played came from this same catalog.
            report.Append(' ').Append(id).Append(':').Append(catalog.Find(id)!.Voice.MaxVoices);
        }
        return report.ToString();
    }

    public int ActiveVoices() => _audio!.Sfx!.ActiveVoices();

    public int Started()
    {
        var budget = _audio!.Sfx!.Budget;
        // Sums starts across the three tiers the budget tracks.
        return budget.StartedAt(SfxTier.Combat) + budget.StartedAt(SfxTier.Others) + budget.StartedAt(SfxTier.World);
    }

    public int FarSkipped() => _audio!.Sfx!.Far;

    public string Ambience()
    {
        if (_audio!.Ambience is not { } live || !System.Linq.Enumerable.Contains(live.Zones, "town"))
        {
            return "no town ambience bed";
        }
        // A separate bed built from the same JSON with its zone fixed to town, so this check does
        // not drive the live bed; missing paths load as null.
        var probe = new AmbienceBed(
            FileAccess.GetFileAsString("res://audio/ambience.json"),
            static p => ResourceLoader.Exists(p) ? ResourceLoader.Load<AudioStream>(p, cacheMode: ResourceLoader.CacheMode.Reuse) : null,
            static () => "town");
        // Added to the tree before ticking, and its players are read back as its children.
        AddChild(probe);
        // 30 ticks of 0.1 s give the bed three seconds to start.
        for (var i = 0; i < 30; i++)
        {
            probe.Tick(0.1f);
        }
        var bed = probe.GetNode<AudioStreamPlayer>("Bed1");
        // The first failing condition in the chain gives the message.
        var verdict = probe.Playing != "town"
            ? "bed not playing town"
            : !bed.Playing ? "bed player stopped"
            : bed.Bus != "Ambience" ? "bed not on the Ambience bus"
            : bed.Stream is not AudioStreamOggVorbis { Loop: true } ? "bed does not loop"
            : "";
        // Freed after the verdict is taken, because QueueFree only removes the node later.
        probe.QueueFree();
        return verdict;
    }

    /// <summary>Open-world camp fires play the <c>wilds</c> bed, each from its
    /// frame position, and go quiet inside an instance.</summary>
    public string Camp()
    {
        if (_audio!.Ambience is not { } live)
        {
            return "no ambience";
        }
        foreach (var wanted in new[] { "wilds", "rootcellar" })
        {
            if (!System.Linq.Enumerable.Contains(live.Zones, wanted))
            {
                return "no " + wanted + " ambience bed";
            }
        }

        // The lambda captures this local, so setting it to false later moves the probe out of the
        // open world.
        var inOpenWorld = true;
        // A single test village with no kilns at fixed frame coordinates.
        var village = new VillageDef(
            Id: "test:camp", Name: "village.test", Zone: "pilot",
            FrameX: 968000, FrameY: 1057000, Kilns: [], LitMinutes: 1);
        var probe = new CampAmbience(
            FileAccess.GetFileAsString("res://audio/ambience.json"),
            static p => ResourceLoader.Exists(p) ? ResourceLoader.Load<AudioStream>(p, cacheMode: ResourceLoader.CacheMode.Reuse) : null,
            [village],
            () => inOpenWorld);
        AddChild(probe);
        // Calls _Process directly instead of waiting for an engine frame.
        probe._Process(0.1);

        // Expects the first child to be the camp's player.
        var placed = probe.GetChild<AudioStreamPlayer3D>(0);
        var verdict = probe.Count != 1
            ? "camp bed not placed"
            : !placed.Playing
                ? "camp bed not playing"
                : placed.Bus != "Ambience"
                    ? "camp bed not on the Ambience bus"
                    : placed.Stream is not AudioStreamOggVorbis { Loop: true }
                        ? "camp bed does not loop"
                        : placed.Position.DistanceTo(WorldSpace.ToScene(village.FrameX, village.FrameY)) > 0.01f
                            ? "camp bed not at the frame"
                            : "";

        // Simulates entering an instance, after which the next process call must leave nothing
        // playing.
        inOpenWorld = false;
        probe._Process(0.1);
        // Overwrites only a passing verdict, so an earlier failure is still reported.
        if (verdict == "" && probe.Playing != 0)
        {
            verdict = "camp bed plays inside an instance";
        }
        probe.QueueFree();
        return verdict;
    }

    public string ReadoutText() => string.Join("\n", _audio!.ReadoutLines());

    /// <summary>The readout speaks director and bus state.</summary>
    public string Readout()
    {
        var lines = _audio!.ReadoutLines();
        var text = string.Join("\n", lines);
        // Each label includes its trailing space, so a label must be followed by a space in the
        // text.
        foreach (var want in new[] { "music ", "intensity raw ", "danger floor ", "next ", "music bus ", "sfx ", "levels sfx ", "limiter ceiling " })
        {
            if (!text.Contains(want, StringComparison.Ordinal))
            {
                return "readout lacks \"" + want + "\": " + text;
            }
        }
        // Takes the first line that starts with "sfx ", or an empty string when none does.
        var lastSfx = System.Linq.Enumerable.FirstOrDefault(lines, static l => l.StartsWith("sfx ", StringComparison.Ordinal)) ?? "";
        if (!lastSfx.Contains("monster_telegraph", StringComparison.Ordinal))
        {
            return "last sfx not listed: " + lastSfx;
        }
        // The same lines carry into the F10 overlay.
        if (GetTree().Root.FindChild("PerfOverlay", true, false) is not PerfOverlay overlay)
        {
            return "no perf overlay";
        }
        // Only "music bus " is looked for in the overlay text.
        return overlay.SectionsText().Contains("music bus ", StringComparison.Ordinal) ? "" : "audio section not in the F10 overlay";
    }
}
