/*
 * Plays world sound effects defined by an SfxCatalog through a child AudioEvents node. The
 * constructor builds one randomized stream per catalog event from its loadable files, registers
 * it, and records its longest file length. Play and Loop both go through Start. Start resolves the
 * species variant, then drops the sound if it is out of earshot, merged by RepeatGate or refused
 * by VoiceBudget. If admitted, it fades out any voices the budget stole, plays the sound, applies
 * level, trim and pitch, and may duck music. _Process keeps the CombatFx pointed at this instance
 * and ticks WorldCues each frame.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Audio.Model;
using Calrivan.Client.EngineContract.Contracts;
using Calrivan.Client.EngineContract.Services;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Sound;
using Calrivan.Client.UiShell.Sound.Model;

namespace Calrivan.Client.Audio;

public partial class GameSfx : Node, IWorldSfx
{
    /// <summary>
    /// Music ducking triggers only when the listener is within this many metres of the sound, or
    /// when no listener position is found.
    /// </summary>
    public const float DuckRadiusMetres = 25f;
    /// <summary>
    /// Fade used when stopping voices that VoiceBudget chose to steal for a new sound.
    /// </summary>
    public const float StealFadeSeconds = 0.03f;
    private readonly SfxCatalog _catalog;

    /// <summary>
    /// Read once when the type initializes; only the exact value "1" turns on the SFX_* prints.
    /// </summary>
    public static readonly bool LogEvents = System.Environment.GetEnvironmentVariable("HG_SFX_LOG") == "1";
    public const int RecentCount = 5;
    /// <summary>
    /// Passed to Budget.Sweep; true once AudioEvents no longer reports the handle id as playing, so
    /// the sweep can release that voice.
    /// </summary>
    private readonly Predicate<long> _ended;
    private readonly AudioEvents _events = new() { Name = "AudioEvents" };
    /// <summary>
    /// Longest file length in seconds per registered event. Start treats a missing key as "event
    /// not loaded", and uses the value as the duck duration.
    /// </summary>
    private readonly Dictionary<string, float> _lengths = new(StringComparer.Ordinal);
    public Dictionary<string, int> Played { get; } = new(StringComparer.Ordinal);
    public RepeatGate Repeats { get; } = new();
    /// <summary>
    /// Newest id first, trimmed to RecentCount entries.
    /// </summary>
    private readonly List<string> _recent = new();
    /// <summary>
    /// Scratch list that Budget.Admit fills with the handle ids to stop; it is reused on every
    /// Start.
    /// </summary>
    private readonly List<long> _steal = new();
    public GameSfx(SfxCatalog catalog, Func<string, AudioStream> load, float duckDb, SfxLevels? levels = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        Levels = levels;
        ArgumentNullException.ThrowIfNull(load);
        Name = nameof(GameSfx);
        Budget = new VoiceBudget(catalog.TotalVoices);
        _ended = id => !_events.IsPlaying(new AudioHandle(id));
        TelegraphDuck = new MusicDuck(new SoundDuck(duckDb,
                TimeSpan.FromMilliseconds(80), TimeSpan.FromMilliseconds(900),
                new[] { AudioChannel.Music }))
        { Name = "TelegraphDuck" };
        foreach (var e in catalog.Events)
        {
            var rand = new AudioStreamRandomizer
            {
                PlaybackMode = AudioStreamRandomizer.PlaybackModeEnum.RandomNoRepeats,
                RandomPitchSemitones = e.PitchSemitones,
                RandomVolumeOffsetDb = e.Voice.VolumeSpreadDb
            };
            // Keeps the longest variant, e.g. files of 0.4 s and 1.2 s give 1.2 s.
            var length = 0f;
            foreach (var file in e.Files)
            {
                var stream = load("res://audio/sfx/" + file);
                // A null from the loader only logs a warning, and the event keeps whatever other
                // files did load.
                if (stream is null)
                {
                    GD.PushWarning($"audio: sfx {e.Id}: {file} missing");
                    continue;
                }

                if (e.Loop) stream = Looping(stream);
                rand.AddStream(rand.StreamsCount, stream);
                length = Mathf.Max(length, (float)stream.GetLength());
            }

            // Events with no loaded file are neither registered nor counted in Loaded, so Start
            // rejects them.
            if (rand.StreamsCount == 0) continue;
            _events.Register(e.Id, new AudioEventDefinition(rand, e.Bus)
            {
                UnitSizeM = e.Range.UnitM,
                MaxDistanceM = e.Range.MaxM
            });
            _lengths[e.Id] = length;
            Loaded++;
        }
    }
    public int Loaded { get; }
    public SfxLevels? Levels { get; }
    public MusicDuck TelegraphDuck { get; }
    public override void _EnterTree()
    {
        if (_events.GetParent() is null) AddChild(_events);
        if (TelegraphDuck.GetParent() is null) AddChild(TelegraphDuck);
    }

    public Func<CombatFx?>? Fx { get; set; }
    public WorldCues? Cues { get; set; }
    public override void _Process(double delta)
    {
        var fx = Fx?.Invoke();
        // Reassigns only when Sound points elsewhere, which rebinds the current CombatFx every
        // frame.
        if (fx is not null && !ReferenceEquals(fx.Sound, this)) fx.Sound = this;
        Cues?.Tick();
    }

    public void Play(string id, Vector3 at, string? species = null, bool others = false) => Start(id, at, species, others);

    public long Loop(string id, Vector3 at, bool others = false)
    {
        var e = _catalog.Find(id);
        // Unknown or non-looping ids return 0 without calling Start.
        return e is not { Loop: true } ? 0L : Start(id, at, null, others).Id;
    }

    public void MoveLoop(long loop, Vector3 at) => _events.SetPosition(new AudioHandle(loop), at);

    public void StopLoop(long loop, float fadeSeconds = 0.06f) => _events.Stop(new AudioHandle(loop), fadeSeconds);

    private static AudioStream Looping(AudioStream stream)
    {
        var copy = (AudioStream)stream.Duplicate();
        switch (copy)
        {
            case AudioStreamOggVorbis ogg: ogg.Loop = true; return ogg;
            case AudioStreamMP3 mp3: mp3.Loop = true; return mp3;
            case AudioStreamWav wav:
                wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
                // LoopEnd is in sample frames, e.g. 1.5 s at 44100 Hz gives 66150.
                wav.LoopEnd = (int)Math.Round(wav.GetLength() * wav.MixRate);
                return wav;
            // Any other stream type is returned as the original, not the duplicate, and is not set
            // to loop.
            default: return stream;
        }
    }

    private AudioHandle Start(string id, Vector3 at, string? species, bool others)
    {
        // The id is resolved before anything else, so the catalog, length, repeat, budget and
        // level lookups all use the variant id.
        id = _catalog.Voices.Resolve(id, species);
        var e = _catalog.Find(id);
        if (e is null || !_lengths.TryGetValue(id, out var seconds)) return default;
        var listener = Ear();
        // Only one-shots are culled by distance, and only when a listener position exists.
        if (!e.Loop && listener is { } heard && !e.Range.InEarshot(heard.DistanceTo(at)))
        {
            Far++;
            if (LogEvents) GD.Print("SFX_FAR " + id);
            return default;
        }

        var tier = e.Voice.TierFor(others);
        if (!e.Loop && !Repeats.Admit(id, tier, e.Voice.MinGapMs, (long)Time.GetTicksMsec()))
        {
            if (LogEvents) GD.Print($"SFX_MERGE {id} {tier}");
            return default;
        }

        // Sweeping before Admit lets voices that have finished free their slots for this request.
        Budget.Sweep(_ended);
        if (!Budget.Admit(id, e.Voice, tier, _steal))
        {
            if (LogEvents) GD.Print($"SFX_DROP {id} {tier}");
            return default;
        }

        foreach (var old in _steal) _events.Stop(new AudioHandle(old), StealFadeSeconds);
        // Counts every admitted request, even if PlayAt then returns an invalid handle, which the
        // budget never tracks.
        Played[id] = Played.GetValueOrDefault(id) + 1;
        if (LogEvents) GD.Print("SFX " + id);
        var handle = _events.PlayAt(id, at, false);
        if (handle.IsValid) Budget.Started(handle.Id, id, tier);
        _recent.Insert(0, id);
        if (_recent.Count > RecentCount) _recent.RemoveAt(RecentCount);
        var level = Levels is null ? 0f : others ? Levels.OthersDb(id) : Levels.EventDb(id);
        // Distance trim applies only when the catalog defines OwnDb.
        var trim = _catalog.OwnDb is { } own ? e.Range.TrimDb(_catalog.EarM, own) : 0f;
        _events.SetLevel(handle, e.VolumeDb + level + trim);
        if (e.PitchScale != 1f) _events.SetPitch(handle, e.PitchScale);
        // The duck lasts as long as the event's longest file.
        if (e.DucksMusic && (listener is null || listener.Value.DistanceTo(at) <= DuckRadiusMetres))
            TelegraphDuck.Start(System.TimeSpan.FromSeconds(seconds));
        return handle;
    }

    /// <summary>
    /// Uses the active AudioListener3D position, otherwise the current Camera3D position, and null
    /// when neither exists.
    /// </summary>
    private Vector3? Ear()
    {
        var viewport = GetViewport();
        return viewport is null ? null
            : viewport.GetAudioListener3D() is { } listener ? listener.GlobalPosition
            : viewport.GetCamera3D()?.GlobalPosition;
    }

    public IReadOnlyList<string> Recent => _recent;
    /// <summary>
    /// Sweeps first so the count leaves out voices that have already finished.
    /// </summary>
    public int ActiveVoices()
    {
        Budget.Sweep(_ended);
        return Budget.Count;
    }

    public VoiceBudget Budget { get; }

    public string VoiceReport(string[] ids)
    {
        Budget.Sweep(_ended);
        var report = new System.Text.StringBuilder(Budget.Report())
            .Append(" merged=").Append(Repeats.Merged).Append(" far=").Append(Far);
        // Each requested id is appended as id=peak from the budget.
        foreach (var id in ids) report.Append(' ').Append(id).Append('=').Append(Budget.PeakOf(id));
        return report.ToString();
    }

    /// <summary>
    /// Counts one-shots dropped as out of earshot.
    /// </summary>
    public int Far { get; private set; }

    public int PlayedCount(string id) => Played.GetValueOrDefault(id);
}
