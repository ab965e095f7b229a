using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Sound.Model;

namespace Calrivan.Client.UiShell.Sound;

/// <summary>
/// Plays the UI cue vocabulary on the taxonomy's buses (ADR 0043) — one
/// player per bus that carries a cue, each a polyphonic stream whose voice
/// count is the cue voice table's <c>polyphony</c> on that bus. Console owns
/// it as a plain node (ADR 0035's split) and forwards the shell's cues to
/// it; volume arrives on the bus, so its slider moves it too.
/// </summary>
public partial class UiSoundPlayer : Node, IUiCueSink
{
    /// <summary>What a bus routes to when the running settings file predates the bus.</summary>
    private const string FallbackBus = "Master";

    private readonly SoundCueRules _rules;
    private readonly SoundStreams _streams;
    private readonly System.Func<double> _clock;
    private readonly Dictionary<AudioChannel, AudioStreamPlayer> _players = new();

    public UiSoundPlayer(SoundCueRules rules, SoundStreams streams, System.Func<double>? clock = null,
        SoundDuck? duck = null)
    {
        _rules = rules ?? throw new System.ArgumentNullException(nameof(rules));
        _streams = streams ?? throw new System.ArgumentNullException(nameof(streams));
        // A null clock makes Now read engine real time, so tests can pass their own clock.
        _clock = clock;
        Name = "UiSound";
        // Always keeps _Process, and with it the per-frame input flush, running while the tree is
        // paused.
        ProcessMode = ProcessModeEnum.Always;

        // Playback looks players up with the dictionary indexer, so a cue whose bus is not among
        // the table's buses throws KeyNotFoundException.
        foreach (AudioChannel bus in rules.Table.Buses())
            AddBusPlayer(bus);

        Duck = new MusicDuck(duck ?? SoundDuck.Default);
        AddChild(Duck);
    }

    public SoundCueRules Rules => _rules;

    /// <summary>The music duck this player triggers (ADR 0043 D5).</summary>
    public MusicDuck Duck { get; }
    public int Sounded { get; private set; }

    /// <summary>
    /// The channel's volume as an extra dB (0 = unchanged): the settings
    /// window's Preview ramp sets it so a preview is audible at slider zero
    /// without moving the volume setting (ADR 0043).
    /// </summary>
    public float LevelDb { get; set; }

    /// <summary>Today's real time.</summary>
    private double Now => _clock?.Invoke() ?? RealTimeSeconds();

    /// <summary>
    /// Plays a cue by id (the console's cue bridge hands these over, and the
    /// input cues below flow here per tick) — cooldown, voice cap, duck, on
    /// the cue's bus.
    /// </summary>
    public bool Play(string cueId) => Sound(_rules.Offer(cueId, Now));

    private bool Sound(CueDecision decision)
    {
        SoundCue? cue = decision.Cue;
        if (cue is null)
            return false;
        // The duck starts and true is returned even with no stream or an off-tree player, because
        // the rules have already counted the start. Only Sounded counts what reached the engine.
        if (cue.Ducks)
            Duck.Start(cue.VoiceLength);
        AudioStream? stream = _streams.For(cue.Id);
        if (stream is null)
            return true;
        AudioStreamPlaybackPolyphonic? playback = Playback(cue.Bus);
        if (playback is null)
            return true;
        // The preview lift adds to the cue's own level: a -6 dB cue with LevelDb 12 plays at 6 dB.
        playback.PlayStream(stream, bus: BusName(cue.Bus), volumeDb: cue.VolumeDb + LevelDb);
        Sounded++;
        return true;
    }

    // --- rate-limited input cues (ADR 0043) ---

    /// <summary>The stack's input cues (<see cref="InputCueBatch"/>).</summary>
    private readonly InputCueBatch _input = new();

    /// <summary>
    /// Notes an input cue for the coming frame (<see cref="InputCueBatch"/>
    /// — the strongest survives).
    /// </summary>
    public bool QueueInputCue(string cueId) => _input.Queue(cueId);

    /// <summary>
    /// Flushing once per frame is what holds input cues to one per frame.
    /// </summary>
    public override void _Process(double delta) => FlushInputCues();

    /// <summary>Plays the pending input cue, if any — returns what played.</summary>
    public string? FlushInputCues()
    {
        string? cue = _input.Take();
        if (cue is null)
            return null;
        // A cue the rules refuse reports null, as if nothing had been pending.
        return Play(cue) ? cue : null;
    }

    private void AddBusPlayer(AudioChannel bus)
    {
        var player = new AudioStreamPlayer
        {
            Name = $"{bus}Cues",
            ProcessMode = ProcessModeEnum.Always,
            Stream = new AudioStreamPolyphonic { Polyphony = _rules.Table.VoicesOn(bus) },
        };
        _players[bus] = player;
        AddChild(player);
    }

    /// <summary>
    /// Starts (once) the bus's polyphonic stream, and returns its playback —
    /// null while the player is off-tree (before the first frame of a running
    /// game, and under tests), where <c>Play</c> cannot reach the engine.
    /// </summary>
    private AudioStreamPlaybackPolyphonic? Playback(AudioChannel bus)
    {
        AudioStreamPlayer player = _players[bus];
        if (!player.IsInsideTree())
            return null;
        // The bus is resolved on every play so the fallback follows the bus layout in effect now.
        player.Bus = BusName(bus);
        // The polyphonic playback exists only while the player is playing. Once started it keeps
        // playing, and later cues share it.
        if (!player.Playing)
            player.Play();
        return player.GetStreamPlayback() as AudioStreamPlaybackPolyphonic;
    }

    /// <summary>Today's real time in seconds — a UI behaviour's clock.</summary>
    private static double RealTimeSeconds() => Time.GetTicksUsec() / 1_000_000d;

    /// <summary>
    /// The channel's bus name — or <see cref="FallbackBus"/> when the running
    /// bus layout predates it, so <c>Play</c> never names a bus the engine
    /// does not have.
    /// </summary>
    private static string BusName(AudioChannel bus)
    {
        string name = bus.ToString();
        // GetBusIndex returns -1 for a name the layout lacks.
        return AudioServer.GetBusIndex(name) >= 0 ? name : FallbackBus;
    }
}
