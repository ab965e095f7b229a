/*
 * Chooses a music piece for the zone the player is in and keeps its stem layers mixed to the
 * current intensity and danger. The constructor loads each zone's stems into a synchronized stream
 * and drops any piece with a missing stem. It registers the remaining pieces as clips of one
 * interactive stream and wires a cross-fading switch between any two of them. Each Tick reads the
 * world and resolves the zone, with an instance zone overriding the hearth-distance tracker. It
 * then updates the intensity and danger models, starts, stops or switches the piece on its bar,
 * and pushes the indoor filter and per-stem gains. Readout, NextTransition and StateText only read
 * this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Audio.Model;
using Calrivan.Client.UiShell.Sound;

namespace Calrivan.Client.Audio;

public partial class MusicDirector
{
    // der Komponist: die Stücke der Zonen, das Hochziehen der Gefahr. Reine Regel in Calrivan.Client.Audio.Model.

    /// <summary>Die Musikstücke, je Zone ein Ordner, die Schichten synchron; der Director spielt nach der Welt
    /// und mischt nach der Gefahr.</summary>
    public const string MusicFolder = "res://audio/music/";
    public const string RootcellarZone = "rootcellar";
    private readonly MusicSettings _settings;
    private readonly Func<(IntensityInput Intensity, DangerInput Danger, MusicInput In)> _read;
    private readonly IndoorFilter? _indoor;
    private AudioEffectLowPassFilter? _lowPass;
    private readonly AudioStreamPlayer _player = new() { Name = "Music", Bus = "Music" };
    /// <summary>
    /// Keyed by zone name and filled only with pieces whose stems all loaded, so a zone without an
    /// entry plays silence.
    /// </summary>
    private readonly Dictionary<string, Piece> _pieces = new(StringComparer.Ordinal);
    private readonly ZoneTracker _zone;
    /// <summary>
    /// Zone of the piece the director last started; empty while stopped, which makes the next
    /// playable tick start fresh rather than switch.
    /// </summary>
    private string _playing = "";
    private string _switchFrom = "";
    /// <summary>
    /// Seconds since the current piece's switch boundary; negative while a switch waits for the old
    /// piece's next boundary.
    /// </summary>
    private float _pieceTime;
    /// <summary>
    /// Crossfade length in seconds for the pending or running switch; zero means no compensation is
    /// applied.
    /// </summary>
    private float _switchFadeS;

    public MusicDirector(MusicSettings settings, IReadOnlyList<PieceMix> mixes,
        Func<string, AudioStream?> load, Func<MusicInput> read, Func<double>? random = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ArgumentNullException.ThrowIfNull(mixes);
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(read);
        Name = "MusicDirector";
        Intensity = new IntensityModel(settings.Intensity);
        Danger = new DangerFloor(settings.Danger);
        // The fallback is the first configured zone that is neither town nor rootcellar, or
        // "wilds" when every mix is one of those two.
        string fallback = mixes.Select(m => m.Zone).FirstOrDefault(z => z != settings.TownZone
            && z != RootcellarZone) ?? "wilds";
        _zone = new ZoneTracker(settings.TownZone, fallback, settings.TownRadiusM, settings.HysteresisM);
        Func<double> rng = random ?? (static () => GD.Randf());
        _read = () =>
        {
            MusicInput i = read();
            // An instance zone wins outright, and then the tracker is not updated, so hearth
            // distance is ignored inside instances.
            string zone = i.InstanceZone ?? _zone.Update(i.HearthDistanceM);

            return (i.Intensity with { Zone = zone },
                new DangerInput(zone, i.CampDistanceM, i.AwareDistancesM), i);
        };
        if (settings.Indoor is { } indoorCfg)
        {
            _indoor = new IndoorFilter(indoorCfg);
        }
        Stream = new AudioStreamInteractive();
        // Build returns null for a piece with a missing stem, and OfType drops it, so clip indices
        // stay contiguous over loaded pieces only.
        List<Piece> active = mixes.Select(mix => Build(mix, load, rng)).OfType<Piece>().ToList();
        Stream.ClipCount = active.Count;
        for (int i = 0; i < active.Count; i++)
        {
            active[i].Clip = i;
            Stream.SetClipName(i, active[i].Mix.Zone);
            Stream.SetClipStream(i, active[i].Sync);
            _pieces[active[i].Mix.Zone] = active[i];
        }
        if (active.Count > 1)
        {
            // Clip -1 to -1 applies this transition between every pair of clips; "bar" here is the
            // span set as BarBeats in Build, so the switch lands on the piece's switch boundary.
            Stream.AddTransition(-1, -1, AudioStreamInteractive.TransitionFromTime.NextBar,
                AudioStreamInteractive.TransitionToTime.Start,
                AudioStreamInteractive.FadeMode.Cross, settings.SwitchFadeBeats);
        }
        _player.Stream = Stream;
        _player.VolumeDb = settings.VolumeDb;
    }

    public IntensityModel Intensity { get; }
    public DangerFloor Danger { get; }

    /// <summary>Das Höhere aus Intensität und Gefahr — was die Mischung trägt.</summary>
    public float MixIntensity => Math.Max(Intensity.Value, Danger.Level);

    public AudioStreamInteractive Stream { get; }

    public IReadOnlyCollection<string> Zones => _pieces.Keys;

    /// <summary>Die Herd-Distanz des letzten Ticks; null in einer Instanz-Zone.</summary>
    public float? HearthDistanceM { get; private set; }

    public string Zone { get; private set; } = "";

    /// <summary>Zeile für den Abgleich.</summary>
    public string StateText()
    {
        // Reads the tracker's zone, not the Zone property, so inside an instance this can name a
        // different piece than the one playing.
        PhraseVariation? variation = _pieces.TryGetValue(_zone.Zone, out Piece? piece)
            ? piece.Mixer.Variation : null;

        return string.Join("|", _zone.Zone,
            MixIntensity.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            variation?.MotifOn ?? false, variation?.Silent ?? false, _pieces.Count);
    }

    public override void _EnterTree()
    {
        // Guards against adding the player twice when the node re-enters the tree.
        if (_player.GetParent() == null)
        {
            AddChild(_player);
        }
    }

    public override void _Process(double delta)
    {
        Tick((float)delta);
    }

    /// <summary>Welt lesen, Stücke wechseln und mischen (docs/audio/music.md).</summary>
    public void Tick(float dt)
    {
        (IntensityInput input, DangerInput danger, MusicInput nearby) = _read();
        Zone = input.Zone;
        // Null inside an instance zone, matching the way the zone was resolved in _read.
        HearthDistanceM = nearby.InstanceZone == null ? nearby.HearthDistanceM : null;
        Intensity.Update(dt, input);
        Danger.Update(dt, danger);
        float mix = MixIntensity;
        // An unconfigured zone stops playback and clears _playing, so returning to a known zone
        // goes through the fresh-start branch.
        if (!_pieces.TryGetValue(input.Zone, out Piece? piece))
        {
            if (_player.Playing)
            {
                _player.Stop();
            }
            _playing = "";
            return;
        }
        if (!_player.Playing)
        {
            // InitialClip must be set before Play so the stream opens on this zone's clip instead
            // of the previous one.
            Stream.InitialClip = piece.Clip;
            _player.Play(0);
            _switchFadeS = 0f;
            Start(piece);
        }
        else if (_playing != piece.Mix.Zone && _player.GetStreamPlayback() is AudioStreamPlaybackInteractive playback)
        {
            // Wechsel auf den Takt: bis zur nächsten Wechselgrenze des alten Stücks läuft die Zeit negativ
            float toBar = _pieces.TryGetValue(_playing, out Piece? from)
                ? from.Mix.SwitchSeconds - Mod(_pieceTime, from.Mix.SwitchSeconds) : 0f;
            // The old piece plays on until its next boundary; e.g. SwitchSeconds 8 and _pieceTime
            // 13 give 8 − 5 = 3 s, so _pieceTime becomes −3.
            playback.SwitchToClipByName(piece.Mix.Zone);
            _switchFrom = _playing;
            // The crossfade in seconds is beats × 60 / Bpm; e.g. 4 beats at 120 bpm gives 2 s. It
            // is zero if the previous zone has no piece.
            _switchFadeS = from is null ? 0f : _settings.SwitchFadeBeats * 60f / from.Mix.Bpm;
            Start(piece);
            // Must follow Start, which resets _pieceTime to 0.
            _pieceTime = -toBar;
        }
        _pieceTime += dt;
        if (_pieceTime >= 0f)
        {
            // Once the boundary is crossed, the switch is no longer pending; _switchFrom feeds
            // only the NextTransition text.
            _switchFrom = "";
        }
        // der Fortschritt der Überblendung ab dem Wechsel auf dem Takt
        float fade = _switchFadeS > 0f ? Math.Max(0f, _pieceTime) / _switchFadeS : 1f;
        // Fade stays 0 until the boundary, then rises linearly; at 1 the crossfade is finished and
        // compensation stops.
        if (fade >= 1f)
        {
            _switchFadeS = 0f;
        }
        float indoorDb = 0f;
        if (_indoor is not null)
        {
            // The third argument is one bar in seconds, e.g. 4 beats at 120 bpm = 2 s.
            _indoor.Step(dt, _indoor.IsIndoorZone(input.Zone), piece.Mix.BarBeats * 60f / piece.Mix.Bpm);
            // While the Music bus is missing this stays null and the lookup is retried on the next
            // tick.
            _lowPass ??= EnsureIndoorFilter();
            if (_lowPass is not null)
            {
                _lowPass.CutoffHz = _indoor.CutoffHz;
            }
            indoorDb = _indoor.GainDb;
        }
        _player.VolumeDb = _settings.VolumeDb + PieceMixer.CrossfadeCompensationDb(fade) + indoorDb;
        // The near-distance lookup returns null for names without an entry, and the whole lookup
        // is null when no map was supplied.
        piece.Mixer.Step(dt, _pieceTime, mix, nearby.NightWeight,
            nearby.NearDistancesM is { } near
                ? (string to) => near.TryGetValue(to, out float m) ? m : (float?)null : null);
        // Copies the mixer's gains onto the synchronized stream each tick; stem i maps to sync
        // stream i.
        for (int i = 0; i < piece.Mix.Stems.Count; i++)
        {
            piece.Sync.SetSyncStreamVolume(i, piece.Mixer.Gains[i]);
        }
    }

    private static float Mod(float x, float m)
    {
        // Floored modulo, so a negative x still gives a value in [0, m): Mod(−1, 4) = 3. A
        // non-positive m yields 0.
        return m <= 0f ? 0f : x - MathF.Floor(x / m) * m;
    }

    private void Start(Piece piece)
    {
        // Also resets the piece's mixer, so a re-entered piece starts its variation state anew.
        _playing = piece.Mix.Zone;
        _pieceTime = 0f;
        piece.Mixer.Reset();
    }

    /// <summary>Die Sicht des Hörens für den Abgleich: Bus-Pegel, Spitze und Ducking, die Schicht-Pegel des
    /// laufenden Stücks, die leeren Plätze, Intensität und Gefahr. Nur Lesen.</summary>
    public AudioReadoutState Readout(int sfxVoices, IReadOnlyList<string> lastSfx)
    {
        int bus = AudioServer.GetBusIndex("Music");
        float busDb = _player.VolumeDb + (bus < 0 ? 0f : AudioServer.GetBusVolumeDb(bus));
        // −80 dB stands in for the peak when the Music bus is missing.
        float peak = bus < 0 ? -80f : AudioServer.GetBusPeakVolumeLeftDb(bus, 0);
        float duckDb = MusicDuck.EffectOn("Music")?.VolumeDb ?? 0f;
        List<StemReadout> stems = [];
        List<string> empty = [];
        string track = _zone.Zone;
        var danger = new DangerReadout(Danger.Area, Danger.Floor, Danger.Awareness, Danger.Level, Danger.LeaveLeftS);
        // When nothing is playing, the readout carries only the model values and the tracker's
        // zone, with empty stems and transition text.
        if (!_player.Playing || !_pieces.TryGetValue(_playing, out Piece? piece))
        {
            return new AudioReadoutState("", track, 0f, 0, 0, 0, Intensity.Raw,
                MixIntensity, Intensity.Phase, Intensity.HoldLeftS, stems, empty, "", busDb, peak, duckDb,
                sfxVoices, lastSfx, danger);
        }
        PieceMix mix = piece.Mix;
        for (int i = 0; i < mix.Stems.Count; i++)
        {
            stems.Add(new StemReadout(mix.Stems[i].Name, mix.Stems[i].Role, mix.Stems[i].Curve.DbAt(MixIntensity),
                piece.Mixer.Gains[i], piece.Mixer.Muted(mix.Stems[i], Math.Max(0f, _pieceTime))));
        }
        foreach (StemMix slot in mix.EmptySlots)
        {
            empty.Add(slot.Role == slot.Name ? slot.Name : $"{slot.Name} [{slot.Role}]");
        }
        // Takt und Schlag des laufenden Stücks
        double beats = Math.Max(0f, _pieceTime) * mix.Bpm / 60.0;
        // E.g. _pieceTime 5 s at 120 bpm gives 10 beats; with 4-beat bars that is bar 10 / 4 = 2,
        // plus 1 = 3 (wrapped by Bars), and beat 10 % 4 + 1 = 3.
        int bar = (int)(beats / mix.BarBeats) % Math.Max(1, mix.Bars) + 1;
        int beat = (int)beats % mix.BarBeats + 1;
        string next = NextTransition(piece);

        return new AudioReadoutState(mix.Dir, mix.Zone, mix.Bpm, bar, mix.Bars, beat,
            Intensity.Raw, MixIntensity, Intensity.Phase, Intensity.HoldLeftS, stems, empty,
            next, busDb, peak, duckDb, sfxVoices, lastSfx, danger);
    }

    /// <summary>Was als Nächstes ansteht: der Wechsel auf dem Takt oder die nächste Phrasengrenze.</summary>
    private string NextTransition(Piece piece)
    {
        System.Globalization.CultureInfo cul = System.Globalization.CultureInfo.InvariantCulture;
        // A negative _pieceTime means a switch is still waiting for the bar.
        if (_pieceTime < 0f)
        {
            return string.Format(cul, "switch {0} -> {1} on the bar in {2:0.0} s, crossfade {3:0.#} beats",
                _switchFrom, piece.Mix.Dir, -_pieceTime, _settings.SwitchFadeBeats);
        }
        float phraseS = piece.Mix.PhraseSeconds;
        // Seconds to the next phrase boundary; e.g. 16 s phrases at _pieceTime 20 leave 12 s.
        float left = phraseS - Mod(_pieceTime, phraseS);
        string motif = piece.Mixer.Variation.Silent ? "after a silent bar"
            : MixIntensity <= piece.Mixer.Variation.CalmMax ? "variation may change"
            : "no variation (above calm)";

        return string.Format(cul, "phrase boundary in {0:0.0} s ({1}-bar phrases): {2}", left,
            piece.Mix.PhraseBars, motif);
    }

    private Piece? Build(PieceMix mix, Func<string, AudioStream?> load, Func<double> random)
    {
        var sync = new AudioStreamSynchronized { StreamCount = mix.Stems.Count };
        // der Takt des Stücks auf jede Datei, damit Wechsel und Phrase auf dem Takt liegen
        for (int i = 0; i < mix.Stems.Count; i++)
        {
            StemMix stem = mix.Stems[i];
            // A stem that is missing, or is not Ogg Vorbis, drops the whole piece rather than
            // playing it with a gap.
            if (load(MusicFolder + mix.Dir + "/" + stem.File) is not AudioStreamOggVorbis ogg)
            {
                GD.Print($"audio: music {mix.Dir}: {stem.File} ({stem.Name}) not there; the piece is silent " +
                    "(docs/audio/music.md)");
                return null;
            }
            ogg.Loop = true;
            ogg.Bpm = mix.Bpm;
            // Each "bar" of the stream spans SwitchBars bars, which puts the interactive stream's
            // NextBar transitions on switch boundaries.
            ogg.BarBeats = mix.BarBeats * mix.SwitchBars;
            // Sets the loop length to the piece's full bar count.
            ogg.BeatCount = mix.Bars * mix.BarBeats;
            sync.SetSyncStream(i, ogg);
        }
        var mixer = new PieceMixer(mix, new PhraseVariation(mix.CalmMax, mix.MotifChance, mix.SilenceChance,
            random, mix.SilenceMax, mix.SilenceBars, mix.QuietPhrases));
        // Applies the mixer's starting gains before the first tick so playback does not open at
        // default volumes.
        for (int i = 0; i < mix.Stems.Count; i++)
        {
            sync.SetSyncStreamVolume(i, mixer.Gains[i]);
        }

        return new Piece(mix, sync, mixer);
    }
}
