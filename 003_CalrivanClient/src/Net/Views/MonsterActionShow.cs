/*
 * Shows one monster's attacks each frame from the server samples. Update reads the state from the
 * latest sample, then starts, re-aims or ends a wind-up, or returns the rig to locomotion. A
 * wind-up's clock is set from the strike tick at 20 ms per tick. Strike then tracks progress and,
 * at the strike, plays the strike sound, starts the live hit area and predicts the player's own
 * outcome. A late-press check follows a little later. Ground areas are kept in a list with start,
 * strike and end times, and are redrawn or retired every frame. Boss phase lines and the boss
 * species set are static, read from content once and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Obririx.Sim.Kernel;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Client.Net.Views.Dungeon;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>One monster's attacks, shown on the server's own clock: the rig follows the wind-up and
/// recovery states, the strike areas are drawn as ground decals, and the strike is predicted against
/// the player's own presses. The interpolated state is only a fallback; decisions (has the strike
/// gone by, which action runs) come from the latest sample.</summary>
public sealed partial class MonsterActionShow(Node3D parent, WolfView view, MonsterRig rig, string species) {
    /// <summary>
    /// A strike area grown by this many millimetres still gets a verdict in PredictOwn, so a player
    /// just outside the area is told "evaded" rather than nothing.
    /// </summary>
    private const int NearMm = 1500;
    /// <summary>
    /// Dodge or guard presses more than this many ms before the strike are not counted in
    /// PredictOwn.
    /// </summary>
    private const int PressBeforeMs = 1500;
    /// <summary>
    /// Seconds after a predicted hit before LateCheck looks for a press that came after the strike.
    /// </summary>
    private const float LateLookS = 0.3f;
    /// <summary>
    /// PhaseFlash fades from 1 to 0 over this many ms after a phase shift.
    /// </summary>
    public const int PhaseFlashMs = 700;
    public const float PhaseFlashPeakTint = 0.55f;
    public static readonly Color PhaseFlashColour = new(1f, 0.93f, 0.66f, 1f);

    /// <summary>
    /// Lazily filled by ReadSpecies: each species' hp lines and the set of boss species, shared by
    /// all instances.
    /// </summary>
    private static Dictionary<string, int[]>? _phaseLines;
    private static HashSet<string>? _bosses;
    private static Dictionary<string, byte>? _charges;
    private static Dictionary<string, (byte, byte, int, int)[]>? _beatTable;

    /// <summary>Reads the boss phase lines and the boss species out of the shipped content.</summary>
    private static void ReadSpecies() {
        // Results are built in locals and published at the end, so a read that fails part way
        // still leaves whatever species came before the failure.
        var lines = new Dictionary<string, int[]>();
        var bosses = new HashSet<string>(StringComparer.Ordinal);
        try {
            foreach (var spec in HgContent.Species(HgContent.Shipped)) {
                var block = spec.Boss;
                if (block is not null)
                    lines[spec.Id] = block.Phases;
                // The boss set feeds the ground-telegraph check in AddArea through _boss.
                if (GroundTelegraphs.BossRank(spec.Rank, block is not null))
                    bosses.Add(spec.Id);
            }
        } catch (Exception ex) when (ex is IOException or FormatException or SimFormatException) {
            // Only IO and format failures are caught; the monster then simply has no phase lines
            // and may not count as a boss.
            GD.PushWarning($"monster views: no boss phases from the packs ({ex.Message})");
        }
        // Both fields are assigned even after a failure, so later lookups never read the content
        // again and _bosses is never null for the _boss initializer.
        _phaseLines = lines;
        _bosses = bosses;
    }
    private static int[] PhaseLines(string species) {
        if (_phaseLines is null) ReadSpecies();
        // An unknown species gets an empty array, which turns off phase tracking in Update.
        return _phaseLines!.GetValueOrDefault(species) ?? [];
    }
    /// <summary>
    /// Field initializers run in order, so this call has already filled _bosses when the next line
    /// reads it.
    /// </summary>
    private readonly int[] _phases = PhaseLines(species);
    private readonly bool _boss = _bosses!.Contains(species);
    private readonly List<Area> _areas = [];
    private readonly SortedSet<int> _shown = [];
    private readonly string _species = species;
    private readonly Node3D _parent = parent;
    private readonly WolfView _view = view;
    private readonly MonsterRig _rig = rig;
    /// <summary>
    /// 0 means no preview; any positive value overrides Phase in Update.
    /// </summary>
    private int _previewPhase;

    /// <summary>Preview: holds the rig at a phase and a break meter level until told otherwise.</summary>
    public void Preview(int phase, int meter) {
        // Passing a phase of 0 or less and a meter below 0 hands both back to the live samples;
        // the meter is shown as meter / 15 of the bar.
        _previewPhase = phase;
        _previewMeter = meter;
    }

    /// <summary>0..1 through the current wind-up, or -1 when not winding.</summary>
    public float Progress { get; private set; } = -1f;
    /// <summary>The boss phase: 1 plus the number of phase lines the hp has fallen to.</summary>
    public int Phase { get; private set; } = 1;
    /// <summary>Break meter level, or -1 when the sample carries none.</summary>
    public int Meter { get; private set; } = -1;
    /// <summary>
    /// -1 means no preview meter; at 0 or above BreakMeter and the idle path leave the bar alone.
    /// </summary>
    private int _previewMeter = -1;
    /// <summary>Heartrot meter fill 0..100, or -1 when no heartrot is winding.</summary>
    public int HeartrotFill { get; private set; } = -1;

    /// <summary>True while one of the rig's actions is playing.</summary>
    public bool Busy { get; private set; }
    /// <summary>The facing of the latest sample behind the action that plays.</summary>
    public byte Heading { get; private set; }
    /// <summary>The strike time of a damaging wind-up; long.MinValue otherwise.</summary>
    public long PendingStrikeMs =>
        _state == MonsterState.WindUp && _strikeTick >= 0 && Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)_action) is { DamagePercent: > 0 }
            ? _strikeMs
            : long.MinValue;
    /// <summary>
    /// -1 means no wind-up is running; otherwise the server tick of the pending strike.
    /// </summary>
    private long _strikeTick = -1;
    /// <summary>Every action shown so far.</summary>
    public IReadOnlyCollection<int> Shown => _shown;
    /// <summary>Areas currently on screen.</summary>
    public int AreasShown { get; private set; }
    /// <summary>Areas the ground-telegraph check withheld.</summary>
    public int AreasHidden { get; private set; }
    /// <summary>When the current wind-up strikes; long.MinValue when not winding.</summary>
    public long WindStrikeMs => _state == MonsterState.WindUp && _strikeTick >= 0 ? _strikeMs : long.MinValue;
    /// <summary>The current attack's Dryrot flag, from the shared table.</summary>
    public bool Dryrot => Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)_action) is { Dryrot: true };
    /// <summary>The current attack's Unguardable flag, from the shared table.</summary>
    public bool Unguardable => Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)_action) is { Unguardable: true };
    /// <summary>Farthest reach of the areas on screen, metres.</summary>
    public float AreaSpan { get; private set; }
    /// <summary>
    /// Animation clock anchor for the wind clip, in threat ms; a volley's later circles keep it.
    /// </summary>
    private long _windStartMs;
    /// <summary>
    /// _strikeTick * 20, the strike in threat ms.
    /// </summary>
    private long _strikeMs;
    /// <summary>
    /// Where the recovery clip's clock starts; Clip adds _windMs so recovery continues from the
    /// wind clip's end.
    /// </summary>
    private long _recoverStartMs;
    private int _windMs;
    /// <summary>
    /// Length of the telegraph fill, from strike back to the decal start.
    /// </summary>
    private int _telegraphMs;
    private BreakMeterBar? _meter;
    /// <summary>
    /// How long areas stay after the strike: 0 for attacks with a live hit area, since that takes
    /// over at the strike.
    /// </summary>
    private int _liveMs;
    /// <summary>
    /// Set once per wind-up when the strike fires, so sound, live area and prediction happen just
    /// once.
    /// </summary>
    private bool _struck;
    private bool _onOther;
    private bool _checkLate;
    /// <summary>
    /// Seconds since the strike, counted up by LateCheck.
    /// </summary>
    private float _struckFor;
    /// <summary>
    /// False until the first phase reading, so a monster first seen mid-fight gives no phase cue.
    /// </summary>
    private bool _phaseRead;
    private bool _floorDrawn;
    /// <summary>
    /// The sample the strike area and live hit are built from; _windTick records which strike tick
    /// it belongs to.
    /// </summary>
    private RemoteSample _wind;
    /// <summary>
    /// PredictOwn and StartLiveArea act only when this matches _strikeTick, i.e. when _wind belongs
    /// to the current wind-up.
    /// </summary>
    private long _windTick = -1;
    private (byte, byte, int, int)[]? _beats;
    /// <summary>
    /// Scratch buffers reused each time: up to five taproot areas and up to eight braziers as (x,
    /// y, lit).
    /// </summary>
    private readonly StrikeArea[] _taproot = new StrikeArea[5];
    /// <summary>
    /// Highest phase seen so far; a cue fires only when a reading rises above it.
    /// </summary>
    private int _phaseHigh = 1;
    private long _phaseShiftMs = -1;
    private readonly (int, int, bool)[] _braziers = new (int, int, bool)[8];

    private byte _action;
    private MonsterState _state;

    /// <summary>The clip for the current phase: from phase 3 on, the p3 clip or the clip's _p3
    /// variant when the rig has one.</summary>
    public string PhaseClip(string clip, string? p3 = null) {
        // Example: at phase 3 with clip "bite", no p3 and a rig that has "bite_p3", the result is
        // "bite_p3"; without it, "bite".
        if (Phase < 3) return clip;
        if (p3 is not null && _view.Root.HasClip(p3)) return p3;
        return _view.Root.HasClip(clip + "_p3") ? clip + "_p3" : clip;
    }

    /// <summary>
    /// Non-damaging attacks and reactions drop the areas left on the ground when their recovery
    /// begins.
    /// </summary>
    private static bool SnuffsAreas(byte action) =>
        Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action) is { DamagePercent: 0 }
        || Calrivan.World.Ports.MonsterAttacks.IsReaction(action);

    public void Update(ViewFrame f, bool haveLatest, in RemoteSample latest, MonsterState interpolated) {
        if (_phases.Length > 0 && haveLatest && latest.Hp > 0) {
            var p = 1;
            foreach (var line in _phases)
                if (latest.Hp <= line) ++p;
            PhaseCue(f, p, latest.Hp);
            Phase = p;
        }
        // The preview overrides the phase after the cue has run, so previewing never triggers a
        // cue itself.
        if (_previewPhase > 0) Phase = _previewPhase;
        if (_previewMeter >= 0) {
            _meter ??= new(_view.Root, _rig.Height);
            _meter.Visible = true;
            _meter.Set(_previewMeter / 15f, f.Text("boss.break"));
        }

        // The authoritative state. An interpolated frame blends across state boundaries -
        // ticks, samples and decisions always come from the latest frame.
        var state = haveLatest ? (MonsterState)(latest.Flags & 7) : interpolated;
        // With no latest sample the action is 0, which normally fails the rig lookup below and
        // takes the idle path.
        var action = haveLatest ? GameClient.MonsterAction(in latest) : (byte)0;

        // An action the rig has no entry for is treated like idle, even in wind-up or recovery.
        if ((state is MonsterState.WindUp or MonsterState.Recover) && _rig.Actions.ContainsKey(action)) {
            var spec = _rig.Actions[action];
            if (state == MonsterState.WindUp) {
                var strike = GameClient.StrikeTick(in latest);
                // A changed strike tick, a changed action or a fresh entry into wind-up all count
                // as a new wind-up; otherwise the running one is only re-aimed.
                if (strike != _strikeTick || action != _action || _state != MonsterState.WindUp) {
                    StartWindUp(f, latest, action, strike);
                } else {
                    // The area follows the attacker's aim until the strike.
                    Reaim(f, in latest, action);
                }
            } else if (_state != MonsterState.Recover || action != _action) {
                // Back swing: a recovery that follows its own wind-up keeps the clock running
                // from the strike.
                _recoverStartMs = action == _action && _state == MonsterState.WindUp
                    ? Math.Min(_strikeMs, f.ThreatMs)
                    : f.ThreatMs;
                // A recovery for a different action needs that action's wind time for the clip
                // offset in Clip.
                if (action != _action) _windMs = WindMs(action);
                _shown.Add(action);
                if (SnuffsAreas(action)) ClearAreas();
            }
            // Update records these only after the calls above, so StartWindUp and Reaim still see
            // the previous action, state and heading.
            _action = action;
            _state = state;
            Heading = latest.Facing;
            Busy = true;
            // Clip is set first; Strike then updates progress and may fire the strike; the floor
            // is added only during wind-up.
            Clip(f, spec, state);
            Strike(f, state);
            if (state == MonsterState.WindUp) TaprootFloor(f, action);
            BreakMeter(f, in latest);
            DrawAreas(f, keepPending: true);
            return;
        }

        // Locomotion is blended in only on the first idle frame after an action.
        if (Busy) _view.Root.PlayLocomotion(0.2f);
        Busy = false;
        _action = 0;
        _state = state;
        Progress = -1f;
        // Clearing the strike tick makes the next wind-up always start fresh and turns off
        // WindStrikeMs and PendingStrikeMs.
        _strikeTick = -1;
        Meter = -1;
        HeartrotFill = -1;
        AreasHidden = 0;
        // The bar stays up while a preview meter is set.
        if (_meter is not null && _previewMeter < 0) _meter.Visible = false;
        // A returning monster drops its areas at once. Otherwise pending areas fade out on their own
        // end times.
        DrawAreas(f, keepPending: state != MonsterState.Return);
    }

    /// <summary>The time from an attack's wind-up start to its strike, by the shared table -
    /// one 20ms server tick per telegraph tick; a volley winds for a fixed time.</summary>
    private static int WindMs(byte action) {
        // A volley always winds 1500 ms, whatever its telegraph ticks.
        if (Calrivan.World.Ports.MonsterAttacks.IsVolley((Calrivan.World.Ports.AttackId)action))
            return 1500;
        // Example: 40 telegraph ticks give 800 ms; an action missing from the table gives 0.
        return Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action) is { } attack ? attack.TelegraphTicks * 20 : 0;
    }

    private void StartWindUp(ViewFrame f, in RemoteSample latest, byte action, long strike) {
        // If the incoming action is 6 and the running wind-up hasn't struck, the running wind-up's
        // live area starts now, from its stored sample and action, before they are replaced.
        if (action == 6 && !_struck && _state == MonsterState.WindUp) StartLiveArea(f);
        var beat = SecondBeatMs(action, strike);
        // The telegraph length is the second-beat gap when there is one; otherwise it is the
        // sample's telegraph ticks, falling back to the rules value, at 20 ms each.
        var dialect = beat > 0 ? beat : GameClient.TelegraphTicks(in latest, f.Rules.TelegraphTicks) * 20;
        // A volley's second circle is the same wind-up run: the wind clock keeps rolling.
        var combo = Calrivan.World.Ports.MonsterAttacks.IsVolley((Calrivan.World.Ports.AttackId)action) && Calrivan.World.Ports.MonsterAttacks.IsVolley((Calrivan.World.Ports.AttackId)_action) && _state == MonsterState.WindUp;
        // Must be set before Wind below, which copies it into _windTick.
        _strikeTick = strike;
        _telegraphMs = dialect;
        // The clock anchors on the strike tick, not on the packet's arrival.
        _strikeMs = strike * 20L;
        var landMs = _strikeMs - dialect;
        // Each volley circle starts its decal 15 ticks (300 ms) earlier: with the strike at 10000
        // ms, an 800 ms telegraph and circle 2, the decal starts at 8600 ms.
        if (Calrivan.World.Ports.MonsterAttacks.IsVolley((Calrivan.World.Ports.AttackId)action)) landMs -= Calrivan.World.Ports.MonsterAttacks.VolleyCircle((Calrivan.World.Ports.AttackId)action) * 15 * 20;
        _windMs = WindMs(action);
        // A second beat anchors the clip at its strike minus the table wind time, and a plain
        // wind-up at the decal start; a volley combo keeps the earlier anchor.
        if (!combo) _windStartMs = beat > 0 ? _strikeMs - _windMs : landMs;

        // Example: 4 active ticks keep the areas 60 ms past the strike; an unknown attack keeps
        // them 0 ms.
        _liveMs = HasLiveArea(action) ? 0 : ((Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action)?.ActiveTicks ?? 1) - 1) * 20;
        _struck = false;
        // Whether the monster is after someone other than the local player, per ThreatWatch; the
        // sounds get this flag.
        _onOther = ThreatWatch.AfterAnother(latest, f.Client.Self);
        _shown.Add(action);
        // Frame counters for second beats and for unguardable and big wind-ups count each starting
        // wind-up.
        if (beat > 0) f.SecondBeats++;
        if (!combo) {
            f.Fx.Sound.Play(beat > 0 ? "two_beat_tell" : _rig.Actions.GetValueOrDefault(action)?.Sound ?? "monster_telegraph", _view.Root.GlobalPosition, _species, _onOther);
            if (Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action) is { Unguardable: true }) UnguardableWindUp(f);
            if (Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action) is { Big: true }) BigWindUp(f);
            // Old areas are cleared only when not continuing a volley, so the earlier circle stays
            // on the ground.
            ClearAreas();
        }
        // Lets TaprootFloor draw the room floor again for this wind-up.
        _floorDrawn = false;
        Wind(latest);
        AddAreas(f, latest, action, _strikeMs - dialect, _strikeMs);
    }

    private void Clip(ViewFrame f, MonsterAction spec, MonsterState state) {
        var actor = _view.Root;
        if (state == MonsterState.Recover && spec.Recover is { } recover) {
            var back = PhaseClip(recover);
            if (actor.State != back) actor.Play(back, 0.08f);
            return;
        }
        var clip = PhaseClip(spec.Wind, spec.P3);
        if (spec.Loop) {
            if (state == MonsterState.WindUp && actor.State != clip) {
                actor.Play(clip, 0.1f);
                return;
            }
            if (state == MonsterState.Recover && actor.State != clip && actor.State != "loco")
                actor.PlayLocomotion(0.2f);
            return;
        }
        if (actor.State != clip) actor.Play(clip, 0.06f);
        // A non-looping clip is seeked to the server clock rather than played freely. Example:
        // with a 0.8 s wind, 150 ms into recovery it seeks to 0.95 s.
        var at = state == MonsterState.WindUp
            ? (f.ThreatMs - _windStartMs) / 1000f
            : (_windMs + (f.ThreatMs - _recoverStartMs)) / 1000f;
        // The clamp holds the last frame instead of letting the clip end or wrap.
        actor.Seek(clip, Mathf.Clamp(at, 0f, Mathf.Max(actor.ClipLength(clip) - 0.01f, 0f)));
    }

    private void Strike(ViewFrame f, MonsterState state) {
        if (state == MonsterState.WindUp && f.ThreatMs < _strikeMs) {
            // Example: strike at 10000 ms, telegraph 900 ms, now 9550 ms gives (9550 - 9100) / 900
            // = 0.5.
            Progress = Mathf.Clamp((float)(f.ThreatMs - (_strikeMs - _telegraphMs)) / Math.Max(_telegraphMs, 1), 0f, 1f);
            return;
        }
        Progress = -1f;
        // Reached in recovery too, so a strike whose time passed without a wind-up frame still
        // fires once.
        if (!_struck && Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)_action) is { DamagePercent: > 0 }) {
            _struck = true;
            f.Fx.Sound.Play(_rig.Actions.GetValueOrDefault(_action)?.StrikeSound ?? "monster_bite", _view.Root.GlobalPosition, _species, _onOther);
            StartLiveArea(f);
            PredictOwn(f);
            return;
        }
        // Frames after the strike go to the late-press check.
        LateCheck(f);
    }

    private void BreakMeter(ViewFrame f, in RemoteSample latest) {
        // Break meter from the sample, 0..15 filling the bar; below 0 the heartrot bar may take
        // its place.
        Meter = GameClient.BreakMeter(in latest);
        if (_previewMeter >= 0) return;
        if (Meter < 0 && HeartrotBar(f, in latest)) return;
        if (Meter < 0) {
            if (_meter is not null) _meter.Visible = false;
            return;
        }
        _meter ??= new(_view.Root, _rig.Height);
        _meter.Visible = true;
        _meter.Set(Meter / 15f, f.Text("boss.break"));
    }

    private void AddAreas(ViewFrame f, in RemoteSample s, byte action, long startMs, long strikeMs) {
        var attack = Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action);
        var dryrot = attack is { Dryrot: true };
        if (attack?.Def == "tardale:sporecap_bloom") {
            // The bloom is a full circle at the monster's own position, with its radius from the
            // shared table converted from mm to metres.
            var at = f.OnGround(WorldSpace.ToScene(s.X, s.Y));
            Add(new Area {
                Node = new AreaDecal(), StartMs = startMs, StrikeMs = strikeMs, Dryrot = true, Degrees = 360,
                A = at, B = at, Radius = Calrivan.World.Ports.MonsterAttacks.SporecapBloom.RadiusMm / 1000f,
            });
            return;
        }
        if (attack is { } known && Calrivan.World.Ports.MonsterAttacks.IsTaprootSpecial(ref known)) {
            TaprootAreas(f, in s, startMs, strikeMs, dryrot);
            return;
        }
        StrikeShape shape = default;
        int x0 = 0, y0 = 0, x1 = 0, y1 = 0, radius = 0;
        // An attack with no strike area in the sample gets no decal.
        if (GameClient.TryStrikeArea(in s, out shape, out x0, out y0, out x1, out y1, out radius, f.Client.Zone)) {
            var area = new StrikeArea(shape, x0, y0, x1, y1, radius);
            AddArea(f, in area, s.X, s.Y, startMs, strikeMs, dryrot, attack is { Big: true });
        }
    }

    private void AddArea(ViewFrame f, in StrikeArea area, int x, int y, long startMs, long strikeMs, bool dryrot, bool big = false) {
        // Areas withheld by the ground-telegraph setting are only counted, so AreasHidden can
        // report them.
        if (!GroundTelegraphs.Shows(f.Fx.Feel.AllGroundTelegraphs, _boss, in area, x, y)) {
            AreasHidden++;
            return;
        }
        var shown = DecalOf(f, in area, dryrot, big);
        shown.StartMs = startMs;
        shown.StrikeMs = strikeMs;
        Add(shown);
    }

    internal static Area DecalOf(ViewFrame f, in StrikeArea area, bool dryrot, bool big) {
        var a = f.OnGround(WorldSpace.ToScene(area.X0, area.Y0));
        var b = f.OnGround(WorldSpace.ToScene(area.X1, area.Y1));
        var radius = area.Radius / 1000f;
        // Cones are 90° and wide cones 120°, from A towards B; a zero-length area is a circle of
        // the radius; anything else is a lane between the points.
        if (area.Shape is StrikeShape.Cone or StrikeShape.WideCone)
            return new Area { Node = new AreaDecal(), Dryrot = dryrot, Big = big, Degrees = area.Shape == StrikeShape.Cone ? 90 : 120, A = a, B = b };
        if (area.X0 == area.X1 && area.Y0 == area.Y1)
            return new Area { Node = new AreaDecal(), Dryrot = dryrot, Big = big, Degrees = 360, A = a, B = a, Radius = radius };
        return new Area { Node = new TelegraphDecal(), Dryrot = dryrot, Big = big, Lane = true, A = a, B = b, Radius = radius };
    }

    internal static void Draw(Area area, float k) {
        // k is the fill from 0 at decal start to 1 at the strike.
        if (area.Node is TelegraphDecal lane) {
            lane.Show(area.A, area.B, area.Radius, k, area.Dryrot, area.Big);
            return;
        }
        if (area.Node is SafeRingDecal ring) {
            ring.Show(area.A, area.Radius, k);
            return;
        }
        if (area.Node is RoomFloorDecal floor) {
            floor.Show(area.A, area.B, k, area.Dryrot);
            return;
        }
        if (area.Node is AreaDecal decal) {
            if (area.Degrees >= 360) {
                decal.ShowCircle(area.A, area.Radius, k, area.Dryrot, area.Big);
                return;
            }
            decal.ShowCone(area.A, area.B, area.Degrees, k, area.Dryrot, area.Big);
        }
    }

    private void Add(Area area) {
        // Each area lasts until its strike plus the running attack's _liveMs.
        area.EndMs = area.StrikeMs + _liveMs;
        _parent.AddChild(area.Node);
        _areas.Add(area);
    }

    private void DrawAreas(ViewFrame f, bool keepPending) {
        var shown = 0;
        var span = 0f;
        // Walks backwards so RemoveAt doesn't skip the next area.
        for (var i = _areas.Count - 1; i >= 0; i--) {
            var area = _areas[i];
            // Without keepPending every area is retired at once; with it, only areas whose end
            // time has passed.
            if (!keepPending || f.ThreatMs >= area.EndMs) {
                ViewMath.Retire(area.Node);
                _areas.RemoveAt(i);
                continue;
            }
            // The divisor is at least 1 ms, so an area whose start equals its strike shows full at
            // once instead of dividing by zero.
            Draw(area, Mathf.Clamp((float)(f.ThreatMs - area.StartMs) / Math.Max(area.StrikeMs - area.StartMs, 1L), 0f, 1f));
            shown++;
            // The reach is measured flat: a lane counts its length plus both end caps, a cone its
            // length and a circle its radius.
            var reach = area.B - area.A;
            reach.Y = 0f;
            span = Mathf.Max(span, area.Lane ? reach.Length() + 2f * area.Radius : area.Degrees < 360 ? reach.Length() : area.Radius);
        }
        AreasShown = shown;
        AreaSpan = span;
    }

    private void ClearAreas() {
        // Resets the hidden count too, since withheld areas belonged to the cleared set.
        AreasHidden = 0;
        foreach (var area in _areas)
            ViewMath.Retire(area.Node);
        _areas.Clear();
    }

    public void Free() {
        // Retires the decals and the meter bar; the instance can't show anything afterwards.
        ClearAreas();
        if (_meter is not null) ViewMath.Retire(_meter);
    }

    /// <summary>Predicts how the strike meets the player's own presses and hands the verdict to
    /// the player's view.</summary>
    private void PredictOwn(ViewFrame f) {
        _checkLate = false;
        _struckFor = 0f;
        // Needs the wind sample of this very wind-up and a player view of its own.
        if (_windTick != _strikeTick || !f.HasOwn || f.Own is not { } own) return;
        StrikeShape shape = default;
        int x0 = 0, y0 = 0, x1 = 0, y1 = 0, radius = 0;
        if (!GameClient.TryStrikeArea(in _wind, out shape, out x0, out y0, out x1, out y1, out radius, f.Client.Zone)) return;
        var inArea = Calrivan.World.Ports.MonsterAttacks.Covers(shape, f.OwnX, f.OwnY, x0, y0, x1, y1, radius);
        // Outside both the area and the area grown by NearMm, no verdict is given at all.
        if (!inArea && !Calrivan.World.Ports.Lunge.InCapsule(f.OwnX, f.OwnY, x0, y0, x1, y1, radius + NearMm)) return;
        var rules = f.Rules;
        // Windows of 0 or less in the rules fall back to 200 ms.
        var iframeMs = rules.IFrameMs <= 0 ? 200 : rules.IFrameMs;
        var perfectMs = rules.PerfectGuardMs <= 0 ? 200 : rules.PerfectGuardMs;
        // A press counts only if it is the last of its kind up to the strike and less than
        // PressBeforeMs before it.
        var dodged = f.Presses.Last(PressKind.Dodge, _strikeMs, out var dodge) && _strikeMs - dodge.ThreatMs < PressBeforeMs;
        var guarded = f.Presses.Last(PressKind.Guard, _strikeMs, out var guard) && _strikeMs - guard.ThreatMs < PressBeforeMs;
        var dodgeAgo = dodged ? _strikeMs - dodge.ThreatMs : long.MaxValue;
        var guardAgo = guarded ? _strikeMs - guard.ThreatMs : long.MaxValue;
        string outcome;
        // Dodge i-frames win over a perfect guard, which wins over being outside the area. Example
        // with 200 ms windows: a dodge 250 ms and a guard 180 ms before the strike give
        // "combat.perfect_guard".
        if (dodgeAgo < iframeMs) {
            outcome = "combat.dodged";
        } else if (guardAgo <= perfectMs) {
            outcome = "combat.perfect_guard";
        } else if (!inArea) {
            outcome = "combat.evaded";
        } else if (own.GuardUp) {
            var actions = f.Client.PredictedActions;
            // A raised guard holds only while the predicted actions still have stamina; otherwise
            // the guard breaks.
            outcome = Calrivan.World.Ports.PlayerActions.HasStamina(ref actions) ? "combat.guarded" : "combat.guard_broken";
        } else {
            outcome = "combat.hit";
        }
        GD.Print($"STRIKE monster strike_tick={_strikeTick} predicted={outcome} in_area={inArea} dodge_ago_ms={(dodged ? dodgeAgo : -1L)} guard_ago_ms={(guarded ? guardAgo : -1L)}");
        // Late presses are looked for only where the press didn't save the player.
        _checkLate = outcome is "combat.hit" or "combat.guarded" or "combat.guard_broken";
        var nearest = Math.Min(dodgeAgo, guardAgo);
        var window = dodgeAgo <= guardAgo ? iframeMs : perfectMs;
        // Timing uses the nearest press and its window. A dodge 260 ms before a 200 ms window
        // reads early by 61 ms; one 150 ms before reads "-150 ms"; no press gives an empty string.
        var timing = nearest == long.MaxValue ? "" : nearest >= window ? Ms(f, "combat.early", nearest - window + 1) : $"-{nearest} ms";
        own.AwaitStrike(f, _strikeTick, outcome, timing);
    }

    /// <summary>A short while after a strike that landed, shows how late the player's press came.</summary>
    private void LateCheck(ViewFrame f) {
        if (!_checkLate) return;
        _struckFor += f.Dt;
        // Waits LateLookS seconds of frame time after the strike before looking once.
        if (_struckFor < LateLookS) return;
        _checkLate = false;
        if (!f.Fx.Feel.StrikeOverlay || f.Own is not { } own) return;
        var late = long.MaxValue;
        foreach (var kind in new[] { PressKind.Dodge, PressKind.Guard }) {
            // Only the last dodge and the last guard are looked at; the smaller lateness after the
            // strike is shown.
            if (f.Presses.Last(kind, f.ThreatMs, out var press) && press.ThreatMs > _strikeMs)
                late = Math.Min(late, press.ThreatMs - _strikeMs);
        }
        if (late == long.MaxValue) return;
        GD.Print($"STRIKE monster strike_tick={_strikeTick} late_press_ms={late}");
        f.Fx.Text(own.Root.GlobalPosition + new Vector3(0f, 2f, 0f), Ms(f, "combat.late", late), new Color(1f, 0.7f, 0.5f, 1f), 1.2f, 32);
    }

    private static string Ms(ViewFrame f, string key, long ms) =>
        f.Text(key).Replace("{0}", ms.ToString(CultureInfo.InvariantCulture));

    private void PhaseCue(ViewFrame f, int phase, int hpPercent) {
        // Back at full hp the highest phase is reset, so a healed boss cues its phases again.
        if (hpPercent >= 100) _phaseHigh = 1;
        // A cue needs an earlier reading and a phase above the highest so far, so falling back a
        // phase or the first reading stays silent.
        if (_phaseRead && phase > _phaseHigh) {
            _phaseShiftMs = f.NowMs;
            f.BossPhaseShifts++;
            f.Fx.Sound.Play("boss_phase", _view.Root.GlobalPosition, null, false);
            f.Fx.Ring(_view.Root.GlobalPosition + Vector3.Up * (_rig.Height * 0.6f), PhaseFlashColour);
        }
        _phaseHigh = Math.Max(_phaseHigh, phase);
        _phaseRead = true;
    }

    /// <summary>1..0 over the flash after a phase shift, 0 outside it.</summary>
    public float PhaseFlash(long nowMs) {
        if (_phaseShiftMs < 0) return 0f;
        var since = nowMs - _phaseShiftMs;
        // Example: 350 ms after the shift gives 0.5. nowMs must be on the same clock as the
        // f.NowMs stored in PhaseCue.
        if (since < 0 || since >= PhaseFlashMs) return 0f;
        return 1f - since / (float)PhaseFlashMs;
    }

    /// <summary>Adds the quiet zone of the current wind-up's strike area.</summary>
    public void Quiet(ViewFrame f, List<QuietZone> into, int bodyMm) {
        if (WindStrikeMs == long.MinValue) return;
        // The zone is built from the stored wind sample, not the latest one.
        var at = WorldSpace.ToScene(_wind.X, _wind.Y);
        var kind = QuietZones.AreaKind.None;
        StrikeShape shape = default;
        int x0 = 0, y0 = 0, x1 = 0, y1 = 0, radius = 0;
        if (!GameClient.TryStrikeArea(in _wind, out shape, out x0, out y0, out x1, out y1, out radius, f.Client.Zone)) {
            // Without a strike area the zone is a zero-radius point at the monster, of kind None.
            x0 = _wind.X;
            y0 = _wind.Y;
            x1 = _wind.X;
            y1 = _wind.Y;
            radius = 0;
        } else {
            kind = shape switch {
                StrikeShape.Cone => QuietZones.AreaKind.Cone,
                StrikeShape.WideCone => QuietZones.AreaKind.WideCone,
                _ => x0 == x1 && y0 == y1 ? QuietZones.AreaKind.Circle : QuietZones.AreaKind.Lane,
            };
        }
        var a = WorldSpace.ToScene(x0, y0);
        var b = WorldSpace.ToScene(x1, y1);
        QuietZones.Of(into, at.X, at.Z, bodyMm / 1000f, kind, a.X, a.Z, b.X, b.Z, radius / 1000f);
    }

    private void TaprootAreas(ViewFrame f, in RemoteSample s, long startMs, long strikeMs, bool dryrot) {
        // Fills _braziers and returns how many are in use; only that prefix is passed on.
        var braziers = TaprootRoom.Braziers(s.X, s.Y, _braziers);
        var count = GameClient.TryTaprootAreas(in s, _braziers.AsSpan(0, braziers), _taproot);
        // JoinRims only sees the areas added here, starting from this index.
        var first = _areas.Count;
        for (var i = 0; i < count; i++)
            AddArea(f, in _taproot[i], s.X, s.Y, startMs, strikeMs, dryrot);
        JoinRims(_areas, first);
    }

    /// <summary>Cuts each lane's rim where the other lanes and circles from <paramref name="first"/> on overlap it.</summary>
    internal static void JoinRims(List<Area> areas, int first) {
        // Cones are never cut and never cut others; only lanes and circles count.
        for (var i = first; i < areas.Count; i++) {
            if (areas[i].Node is not TelegraphDecal lane) continue;
            var cuts = new List<RimCut>();
            for (var j = first; j < areas.Count; j++) {
                var other = areas[j];
                if (j == i || !(other.Lane || other.Degrees >= 360)) continue;
                // Lanes earlier in the list cut with 0.12 m more radius; later lanes and circles
                // cut with their own radius.
                var pad = j < i && other.Lane ? 0.12f : 0f;
                cuts.Add(new RimCut(new Vector2(other.A.X, other.A.Z), new Vector2(other.B.X, other.B.Z), other.Radius + pad));
            }
            lane.CutRim(cuts.ToArray());
        }
    }

    /// <summary>The room's floor under the heartrot or eruption, once per wind-up, with a safe
    /// ring at each lit brazier.</summary>
    private void TaprootFloor(ViewFrame f, byte action) {
        // Only the heartrot and eruption draw the floor, and only once per wind-up because
        // StartWindUp resets _floorDrawn.
        if (_floorDrawn || Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action)?.Def is not ("tardale:old_taproot_heartrot" or "tardale:old_taproot_eruption"))
            return;
        if (!TaprootRoom.TryBoss(_view.Id, out var boss) || !boss.HasArea || !TaprootRoom.TryRoom(boss.X, boss.Y, out var room))
            return;
        _floorDrawn = true;
        // Floor and rings share the wind-up's decal start and strike, so they fill in step with
        // the attack areas.
        var startMs = _strikeMs - _telegraphMs;
        var floor = FloorOf(f, in room, Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action) is { Dryrot: true });
        floor.StartMs = startMs;
        floor.StrikeMs = _strikeMs;
        Add(floor);
        var braziers = TaprootRoom.Braziers(boss.X, boss.Y, _braziers);
        for (var i = 0; i < braziers; i++) {
            // Unlit braziers get no safe ring.
            if (!_braziers[i].Item3) continue;
            var ring = SafeRingOf(f, _braziers[i].Item1, _braziers[i].Item2);
            ring.StartMs = startMs;
            ring.StrikeMs = _strikeMs;
            Add(ring);
        }
    }

    internal static Area FloorOf(ViewFrame f, in DungeonRoom room, bool dryrot) =>
        new() {
            Node = new RoomFloorDecal(), Dryrot = dryrot, Degrees = 360,
            A = f.OnGround(WorldSpace.ToScene(room.MinX, room.MinY)),
            B = f.OnGround(WorldSpace.ToScene(room.MaxX, room.MaxY)),
        };

    internal static Area SafeRingOf(ViewFrame f, int x, int y) {
        var at = f.OnGround(WorldSpace.ToScene(x, y));
        // Safe rings have a fixed 3 m radius.
        return new Area { Node = new SafeRingDecal(), A = at, B = at, Radius = 3f };
    }

    /// <summary>Shows the heartrot meter while the heartrot winds; false when it doesn't.</summary>
    private bool HeartrotBar(ViewFrame f, in RemoteSample latest) {
        HeartrotFill = -1;
        // Reads the latest sample directly rather than _action, so it holds even before Update
        // stores the action.
        if (Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)GameClient.MonsterAction(in latest)) is not { Def: "tardale:old_taproot_heartrot" }
            || (MonsterState)(latest.Flags & 7) != MonsterState.WindUp
            || !TaprootRoom.TryBoss(_view.Id, out var boss))
            return false;
        // The boss meter is clamped to 0..100 and shown as a fraction of the bar.
        HeartrotFill = Math.Clamp(boss.Meter, 0, 100);
        _meter ??= new(_view.Root, _rig.Height);
        _meter.Visible = true;
        _meter.Set(HeartrotFill / 100f, f.Text("boss.heartrot"));
        return true;
    }

    /// <summary>
    /// Damaging attacks other than the taproot specials hand the strike to a live hit area and get
    /// no post-strike area time.
    /// </summary>
    private static bool HasLiveArea(byte action) =>
        Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action) is { DamagePercent: > 0 } attack
        && !Calrivan.World.Ports.MonsterAttacks.IsTaprootSpecial(ref attack);

    private void Reaim(ViewFrame f, in RemoteSample latest, byte action) {
        if (Calrivan.World.Ports.MonsterAttacks.IsVolley((Calrivan.World.Ports.AttackId)action)) {
            ReaimVolley(f, in latest);
            return;
        }
        var lanes = Calrivan.World.Ports.MonsterAttacks.Of((Calrivan.World.Ports.AttackId)action) is { Def: "tardale:old_taproot_lanes" };
        // Heading still holds the previous frame's facing here, and _wind the previous sample,
        // since both are replaced only afterwards.
        var moved = latest.Facing != Heading || lanes && latest.Flags2 != _wind.Flags2;
        Wind(in latest);
        // Areas are rebuilt only when the aim changed and the attack has a live area or is the
        // lanes attack.
        if (!moved || !(HasLiveArea(action) || lanes)) return;
        ClearAreas();
        AddAreas(f, in latest, action, _strikeMs - _telegraphMs, _strikeMs);
    }

    private void ReaimVolley(ViewFrame f, in RemoteSample latest) {
        Wind(in latest);
        StrikeShape shape = default;
        int x = 0, y = 0, x1 = 0, y1 = 0, radius = 0;
        // The current circle is matched by its strike time, and the prior circle sits 300 ms
        // earlier, matching the 15-tick offset in StartWindUp.
        if (GameClient.TryStrikeArea(in latest, out shape, out x, out y, out x1, out y1, out radius, (ZoneData?)null))
            MoveCircle(f, _strikeMs, x, y);
        if (GameClient.TryPriorCircle(in latest, out x, out y, out radius))
            MoveCircle(f, _strikeMs - 300, x, y);
    }

    private void MoveCircle(ViewFrame f, long strikeMs, int x, int y) {
        foreach (var area in _areas) {
            // Only circles whose strike time matches exactly are moved; both points move, so they
            // stay circles.
            if (area.StrikeMs == strikeMs && area.Degrees >= 360)
                area.A = area.B = f.OnGround(WorldSpace.ToScene(x, y));
        }
    }

    private void Wind(in RemoteSample latest) {
        // Pairs the sample with the current strike tick, which must already be set.
        _wind = latest;
        _windTick = _strikeTick;
    }

    private void StartLiveArea(ViewFrame f) {
        if (_windTick != _strikeTick || !HasLiveArea(_action)) return;
        LiveHitArea.Target(f, in _wind, out var x, out var y);
        // A charge is the species' charge action, from ChargeOf.
        var charge = _action == ChargeOf(_species);
        MonsterStrikeMessage strike = default;
        // If no live strike can be built from the stored sample, nothing is started.
        if (GameClient.TryLiveStrike(in _wind, x, y, _view.BodyRadiusMm(f.Client), out strike, f.Client.Zone, charge))
            _view.LiveHit.Start(in strike, _strikeMs, Dryrot);
    }

    /// <summary>The wind-up of a second beat that follows the running wind-up within its window,
    /// in ms; 0 when this wind-up is no second beat.</summary>
    private int SecondBeatMs(byte action, long strike) {
        // A second beat needs a running wind-up to follow.
        if (_state != MonsterState.WindUp || _strikeTick < 0) return 0;
        var gap = strike - _strikeTick;
        foreach (var beat in _beats ??= BeatsOf(_species)) {
            // Matches the running action to the new one, with a gap in ticks from the third value
            // up to twice the fourth. Example: a beat (3, 4, 10, 20), running strike tick 500 and
            // new strike tick 530 give a 30-tick gap within 10..40, so 600 ms.
            if (beat.Item1 == _action && beat.Item2 == action && gap >= beat.Item3 && gap <= 2 * beat.Item4)
                return (int)gap * 20;
        }
        return 0;
    }

    private void UnguardableWindUp(ViewFrame f) {
        f.UnguardableWindUps++;
        f.Fx.Sound.Play("unblockable_sting", _view.Root.GlobalPosition, null, false);
    }

    /// <summary>A Big attack's wind-up: the cue and its sound, once per attack.</summary>
    private void BigWindUp(ViewFrame f) {
        f.BigWindUps++;
        f.Fx.Sound.Play("big_attack", _view.Root.GlobalPosition, null, false);
    }

    /// <summary>
    /// One ground decal: times in threat ms, A and B scene points on the ground, Radius in metres,
    /// and Degrees 360 for a circle.
    /// </summary>
    internal sealed class Area {
        public required Node3D Node;
        public long StartMs;
        public long StrikeMs;
        /// <summary>
        /// StrikeMs plus the live time, set in Add; DrawAreas retires the area at this time.
        /// </summary>
        public long EndMs;
        public bool Lane;
        public bool Dryrot;
        public bool Big;
        public int Degrees;
        public Vector3 A;
        public Vector3 B;
        public float Radius;
    }
}
