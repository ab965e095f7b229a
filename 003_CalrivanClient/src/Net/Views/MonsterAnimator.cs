using System;
using System.Collections.Generic;
using System.IO;
using Obririx.Sim.Kernel;
using Godot;
using Calrivan.ClientCore;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Blends a creature's walk and run clips by its ground speed.
/// </summary>
public static class MonsterGait
{
    public const float GallopClipSpeed = 5.5f;

    /// <summary>The clip's own cycle speed, scaled, or the fallback when the
    /// clip is unknown or either number is not positive.</summary>
    public static float ClipSpeed(IReadOnlyDictionary<string, ClipMeta> clips, string clip, float fallback, float scale)
    {
        // The negated tests also catch NaN. The fallback is divided by scale before the lookup
        // because the result is multiplied by scale again.
        if (!(fallback > 0f) || !(scale > 0f) || !clips.TryGetValue(clip, out var meta)) return fallback;
        return meta.SpeedFor("cycle", fallback / scale) * scale;
    }

    public static void Apply(CharacterActor root, float speed, float walkClip, float runClip)
    {
        float moving = Mathf.SmoothStep(0.15f, 1f, speed);
        if (root.Run == null)
        {
            // Without a run clip, the walk rate has a floor of 0.4 so a slow creep still animates.
            root.SetLocomotion(moving, Mathf.Max(speed / walkClip, 0.4f));
            return;
        }
        var (gait, walkRate, runRate) = Rates(speed, walkClip, runClip);
        root.SetLocomotion(moving, walkRate);
        root.SetGait(gait, runRate);
    }

    /// <summary>The run blend and the play rates of the walk and run clips.</summary>
    public static (float, float, float) Rates(float speed, float walkClip, float runClip)
    {
        float walkTop = walkClip * 1.15f;
        // The 0.2 keeps the two SmoothStep edges apart when the run clip is slow. With walk 1.5
        // and run 5.5, walkTop is 1.725 and runFrom is 4.4. With walk 3 and run 4, runFrom is 3.65
        // rather than 3.2.
        float runFrom = Mathf.Max(runClip * 0.8f, walkTop + 0.2f);
        float gait = Mathf.SmoothStep(walkTop, runFrom, speed);
        // Clip speeds below 0.1 are treated as 0.1, so zero or negative speeds never divide.
        float walkRate = Mathf.Clamp(speed / Mathf.Max(walkClip, 0.1f), 0.4f, 1.35f);
        float runRate = Mathf.Clamp(speed / Mathf.Max(runClip, 0.1f), 0.75f, 1.35f);
        return (gait, walkRate, runRate);
    }
}

/// <summary>
/// The small life on top of the clips: breathing that quickens with wind,
/// panting, tail wag and trail, weight shifts, idle glances, sniffs and
/// shakes, and a rooted creature's sway. Every cycle is seeded by the
/// creature's id so neighbours never move in step.
/// </summary>
public sealed class MonsterLife
{
    private const float BreathRestHz = 0.32f;
    private const float BreathWindedHz = 1.25f;
    private const float BreathRestDeg = 1.6f;
    private const float BreathWindedDeg = 3f;
    private const float WindPerSecondRunning = 0.3f;
    private const float WindPerSecondAttacking = 0.6f;
    private const float RecoverPerSecond = 0.1f;
    private const float PantJawDeg = 9f;
    private const float WagHz = 0.55f;
    private const float WagDeg = 7f;
    private const float TrailDegPerRadS = 9f;
    private const float TrailMaxDeg = 22f;
    private const float Tail2Lag = 0.9f;
    private const float ShiftHz = 0.11f;
    private const float ShiftDeg = 1.3f;
    private const int GlanceGapMinMs = 2200;
    private const int GlanceGapMaxMs = 6500;
    private const float GlanceMinDeg = 12f;
    private const float GlanceMaxDeg = 38f;
    private const float SniffDipDeg = 14f;
    private const float SniffSeconds = 1.3f;
    private const float SniffNodHz = 6.5f;
    private const float SniffNodDeg = 2.2f;
    private const float ShakeShare = 0.12f;
    private const float ShakeSeconds = 0.9f;
    private const float ShakeHz = 4.5f;
    private const float ShakeHipDeg = 3f;
    private const float ShakeGrowth = 0.7f;
    private const float ShakeLag = 0.6f;
    private const float ShakeTailDeg = 14f;
    private const float SwayHzA = 0.19f;
    private const float SwayHzB = 0.31f;
    private const float SwayDeg = 1.4f;
    private const float SwayGrowth = 0.45f;
    private const float SwayLag = 0.7f;
    private const float TempoSpread = 0.07f;
    private const float SizeSpread = 0.035f;
    private const float EmberHz = 0.23f;
    private const float EmberShare = 0.12f;
    private const long DesyncMs = 3000L;

    private const uint Fidgets = 1u;
    private const uint BreathCycle = 2u;
    private const uint WagCycle = 3u;
    private const uint ShiftCycle = 4u;
    private const uint SwayCycle = 5u;
    private const uint EmberCycle = 6u;
    private const uint Spread = 7u;

    private static readonly string[] ShakeChain = ["hips", "chest", "neck", "head"];
    private static readonly string[] RootedChain = ["stem1", "stem2", "cap", "trunk1", "trunk2", "crown"];

    private readonly MonsterMotion _m;
    private readonly bool _rooted;
    private readonly uint _id;
    private long _ms;
    private float _wind, _still;
    private float _glanceDeg, _glance;
    private float _sniffFor, _sniff;
    private float _shakeFor;
    private float _yawRate;
    private readonly List<(string, Vector3)> _pose = [];

    public MonsterLife(uint id, MonsterMotion motion)
    {
        _m = motion;
        _rooted = motion == MonsterMotion.Rooted;
        _id = id;
        // The result ranges from 0.93 to 1.07. Size uses roll 1 and spreads ±3.5%. StandStride
        // uses roll 2.
        Tempo = 1f + (Share(Cosmetic.Roll(id, Spread, 0L)) * 2f - 1f) * TempoSpread;
        Size = 1f + (Share(Cosmetic.Roll(id, Spread, 1L)) * 2f - 1f) * SizeSpread;
        DesyncAheadMs = Cosmetic.Offset(id, Spread, DesyncMs);
    }

    public float Tempo { get; }
    public float Size { get; }
    public long DesyncAheadMs { get; }
    public float Wind => _wind;
    public float StandStride => Share(Cosmetic.Roll(_id, Spread, 2L));
    public bool Shaking => _shakeFor > 0f;

    /// <summary>The loop clock for this creature: its own tempo, shifted ahead.</summary>
    public long LoopClock(long clockMs) => (long)(clockMs * (double)Tempo) + DesyncAheadMs;

    public float Ember(float energy) =>
        energy * (1f + EmberShare * Mathf.Sin(Cycle(EmberCycle, 1f / EmberHz)));

    public void Step(long clockMs, float dt, float speed, float yawRate,
        bool free, bool attacking, bool watching, bool alive)
    {
        // The clock is stored even when dead so that later phases read the current time.
        _ms = clockMs;
        if (!alive)
        {
            _wind = 0f;
            _glance = _sniff = 0f;
            return;
        }
        // Attacking winds at 0.6/s, which is full in about 1.7 s. Running at speed 5 winds at
        // 0.3/s, capped at 0.42/s from speed 7. Otherwise wind recovers at 0.1/s, which is 10 s
        // from full.
        float gain = attacking
            ? WindPerSecondAttacking
            : speed > 2.5f ? WindPerSecondRunning * Mathf.Min(speed / 5f, 1.4f) : -RecoverPerSecond;
        _wind = Mathf.Clamp(_wind + gain * dt, 0f, 1f);
        _still = Mathf.Lerp(_still, speed < 0.3f ? 1f : 0f, ViewMath.Damp(3f, dt));
        _yawRate = Mathf.Lerp(_yawRate, yawRate, ViewMath.Damp(5f, dt));
        // Idle uses the same 0.3 speed threshold as stillness.
        Glances(dt, free && !watching && speed < 0.3f);
    }

    private float Cycle(uint cycle, float seconds)
    {
        long period = (long)(seconds * 1000f);
        return (float)Cosmetic.Phase(_id, cycle, _ms, period) / period * Mathf.Tau;
    }

    /// <summary>A sine that moves from its resting to its winded rate as wind builds.</summary>
    private float Quickening(uint cycle, float restHz, float windedHz, float lag = 0f) =>
        Mathf.Lerp(Mathf.Sin(Cycle(cycle, 1f / restHz) - lag),
            Mathf.Sin(Cycle(cycle + 16u, 1f / windedHz) - lag), _wind);

    /// <summary>
    /// The top 24 bits over 2^24 give [0, 1), exactly representable in a float. A roll of
    /// 0x80000000 gives 0.5.
    /// </summary>
    private static float Share(uint roll) => (roll >> 8) / 16777216f;

    private void Glances(float dt, bool idle)
    {
        // Rooted creatures and those with no look bones never glance, sniff or shake.
        if (!idle || _rooted || _m.Look.Length == 0)
        {
            _glanceDeg = 0f;
            _sniffFor = 0f;
            _shakeFor = 0f;
        }
        else
        {
            var beat = Cosmetic.Latest(_id, Fidgets, _ms, GlanceGapMinMs, GlanceGapMaxMs);
            float pick = Share(beat.Roll);
            float age = (_ms - beat.StartMs) / 1000f;
            // The side roll is keyed on the beat index, so one beat keeps its direction for its
            // whole length. Its low bit gives the sign and its top bits give the size.
            uint side = Cosmetic.Roll(_id, Fidgets + 256u, beat.Index);
            bool sideways = !_m.Look[0].Up;
            // The pick bands are: 0.88 and up is a shake (only with extras on), below 0.25 a
            // sniff, 0.25 to 0.45 nothing, and the rest a glance. Sniffs and shakes need a chain
            // whose first bone turns about Z.
            bool shake = CreatureExtras.On && pick >= 1f - ShakeShare && sideways;
            bool sniff = !shake && pick < 0.25f && sideways;
            // Time left is recomputed from the beat's start on every step, so it counts down
            // without its own timer.
            _shakeFor = shake ? Mathf.Max(ShakeSeconds - age, 0f) : 0f;
            _sniffFor = sniff ? Mathf.Max(SniffSeconds - age, 0f) : 0f;
            _glanceDeg = shake || sniff || pick < 0.45f
                ? 0f
                : Mathf.Lerp(GlanceMinDeg, GlanceMaxDeg, Share(side)) * ((side & 1u) == 0u ? -1f : 1f);
        }
        _glance = Mathf.Lerp(_glance, _glanceDeg, ViewMath.Damp(4f, dt));
        _sniff = Mathf.Lerp(_sniff, _sniffFor > 0f ? 1f : 0f, ViewMath.Damp(5f, dt));
    }

    /// <summary>The given pose with this creature's life added, unless it is dead.</summary>
    public IReadOnlyList<(string, Vector3)> With(IReadOnlyList<(string, Vector3)> pose, bool alive)
    {
        // The list is reused, so the result is overwritten by the next call and must not be kept.
        _pose.Clear();
        foreach (var p in pose) _pose.Add(p);
        if (!alive) return _pose;
        if (_rooted) Sway();
        else Animal();
        return _pose;
    }

    private void Animal()
    {
        float breath = Quickening(BreathCycle, BreathRestHz, BreathWindedHz);
        float depth = Mathf.Lerp(BreathRestDeg, BreathWindedDeg, _wind);
        _pose.Add(("chest", new Vector3(-breath * depth, 0, 0)));
        _pose.Add(("spine", new Vector3(breath * depth * 0.4f, 0, 0)));
        // Panting starts above 5% wind. At full wind the jaw opens 5.4° to 9°, widest on the
        // inhale.
        if (_wind > 0.05f)
            _pose.Add(("jaw", new Vector3(_wind * PantJawDeg * (0.6f + 0.4f * Mathf.Max(breath, 0f)), 0, 0)));

        // Scaled by stillness, the weight shift fades out while moving.
        float shift = Mathf.Sin(Cycle(ShiftCycle, 1f / ShiftHz)) * ShiftDeg * _still;
        if (Mathf.Abs(shift) > 0.01f)
            _pose.Add(("hips", new Vector3(0, 0, shift)));

        // Trail is 9° per rad/s of turn and reaches the 22° cap at about 2.44 rad/s.
        float trail = Mathf.Clamp(_yawRate * TrailDegPerRadS, -TrailMaxDeg, TrailMaxDeg);
        // The wag is 2.8° while moving and 7° standing.
        float wag = WagDeg * Mathf.Lerp(0.4f, 1f, _still);
        float wag1 = Quickening(WagCycle, WagHz, WagHz * 1.6f);
        // This is the same wag cycle lagged 0.9 rad, so tail2 follows tail1 with 1.4 times the
        // swing and 0.6 times the trail.
        float wag2 = Quickening(WagCycle, WagHz, WagHz * 1.6f, Tail2Lag);
        _pose.Add(("tail1", new Vector3(0, 0, trail + wag1 * wag)));
        _pose.Add(("tail2", new Vector3(0, 0, trail * 0.6f + wag2 * wag * 1.4f)));

        if (Mathf.Abs(_glance) > 0.05f)
            foreach (var b in _m.Look)
                _pose.Add((b.Bone, b.Up ? new Vector3(0, -_glance * b.Share, 0) : new Vector3(0, 0, _glance * b.Share)));

        if (_sniff > 0.01f && _m.Look.Length != 0)
        {
            float nod = Mathf.Sin(Cycle(BreathCycle, 1f / SniffNodHz)) * SniffNodDeg;
            // The last look bone dips 14° plus the nod. The first bone dips half of 14°.
            _pose.Add((_m.Look[^1].Bone, new Vector3((SniffDipDeg + nod) * _sniff, 0, 0)));
            _pose.Add((_m.Look[0].Bone, new Vector3(SniffDipDeg * 0.5f * _sniff, 0, 0)));
        }

        if (_shakeFor > 0f) Shake();
    }

    /// <summary>A wet-dog shake running from the hips to the head, the tail against it.</summary>
    private void Shake()
    {
        // t runs from 0 to 1 over the shake. The sine envelope is zero at both ends, so the shake
        // starts and ends without a pop. The phase covers 4.5 Hz × 0.9 s, about four swings.
        float t = 1f - _shakeFor / ShakeSeconds;
        float envelope = Mathf.Sin(Mathf.Pi * t);
        float phase = Mathf.Tau * ShakeHz * t * ShakeSeconds;
        for (int i = 0; i < ShakeChain.Length; i++)
            _pose.Add((ShakeChain[i], new Vector3(0, 0,
                ShakeHipDeg * (1f + ShakeGrowth * i) * envelope * Mathf.Sin(phase - ShakeLag * i))));
        // The tail is offset by π, so it swings against the hips.
        _pose.Add(("tail1", new Vector3(0, 0, ShakeTailDeg * envelope * Mathf.Sin(phase + Mathf.Pi))));
    }

    /// <summary>A rooted creature sways on two mixed waves per axis, growing and
    /// lagging up each stem, with a breath at the top.</summary>
    private void Sway()
    {
        // Wind raises the sway by up to 80%.
        float amplitude = SwayDeg * (1f + 0.8f * _wind);
        for (int i = 0; i < RootedChain.Length; i++)
        {
            // Both chains map to tiers 0, 1 and 2. Each tier lags 0.7 rad more and swings 45% more
            // than the one below.
            int tier = i % 3;
            float lag = tier * SwayLag;
            float deg = amplitude * (1f + SwayGrowth * tier);
            float x = Mathf.Sin(Cycle(SwayCycle, 1f / SwayHzA) - lag) * 0.6f
                + Mathf.Sin(Cycle(SwayCycle + 16u, 1f / SwayHzB) - lag) * 0.4f;
            // The z waves run at about 0.257 and 0.260 Hz and the x waves at 0.19 and 0.31 Hz.
            // Weights of 0.6 and 0.4 keep the peak at 1.
            float z = Mathf.Sin(Cycle(SwayCycle + 32u, 1f / (SwayHzB * 0.83f)) - lag) * 0.6f
                + Mathf.Sin(Cycle(SwayCycle + 48u, 1f / (SwayHzA * 1.37f)) - lag) * 0.4f;
            // Breath reaches only the top tier, at half strength.
            float breath = Quickening(BreathCycle, BreathRestHz, BreathWindedHz) * 0.5f * (tier == 2 ? 1f : 0f);
            _pose.Add((RootedChain[i], new Vector3((x + breath) * deg, 0, z * deg)));
        }
    }
}

/// <summary>
/// How a creature turns and looks: TurnDegPerS caps its heading rate, LeanDeg
/// how far the body tips into its own turns, LookDeg how far the head may turn
/// off the body toward a target, and Look the bones that share that turn.
/// </summary>
public sealed record MonsterMotion(float TurnDegPerS, float LeanDeg, float LookDeg, LookBone[] Look)
{
    /// <summary>
    /// In each chain the shares sum to 1, so the bones together turn the full look angle.
    /// </summary>
    private static readonly LookBone[] NeckHead = [new("neck", 0.4f, false), new("head", 0.6f, false)];
    private static readonly LookBone[] ChestHead = [new("chest", 0.35f, true), new("head", 0.65f, true)];

    /// <summary>
    /// An unknown name throws FormatException, which Shipped catches and turns into an empty view
    /// set.
    /// </summary>
    public static MonsterMotion Named(string name) => name switch
    {
        "wolf" => Wolf,
        "rat" => Rat,
        "heavy" => Heavy,
        "sow" => Sow,
        "rooted" => Rooted,
        _ => throw new FormatException($"unknown monster motion '{name}'"),
    };

    public static readonly MonsterMotion Wolf = new(600f, 10f, 70f, NeckHead);
    public static readonly MonsterMotion Rat = new(720f, 12f, 70f, NeckHead);
    public static readonly MonsterMotion Heavy = new(140f, 3f, 45f, ChestHead);
    public static readonly MonsterMotion Sow = new(300f, 6f, 50f, NeckHead);
    public static readonly MonsterMotion Rooted = new(140f, 0f, 0f, []);
}

/// <summary>
/// One bone's share of a look turn. Up bones turn about their Y axis, the
/// others about Z.
/// </summary>
public sealed record LookBone(string Bone, float Share, bool Up);

/// <summary>
/// How a creature places its body: the heading eases toward where it is going
/// at its own turn rate, and lean, bend and a look toward a target sit on top
/// of the clip.
/// </summary>
public sealed class MonsterBody
{
    public float Yaw { get; private set; }
    public float YawRate { get; private set; }

    /// <summary>Gain from heading error to wanted turn rate, per second.</summary>
    private const float Settle = 9f;

    /// <summary>Degrees of body lean per rad/s of turn at unit speed.</summary>
    private const float LeanPerTurnSpeed = 0.9f;

    /// <summary>Turn rate, rad/s, that starts a turn clip, and the rate below
    /// which a playing one stops.</summary>
    private const float StartTurnClip = 0.9f;
    private const float StopTurnClip = 0.35f;

    private readonly MonsterMotion _m;
    private readonly bool _turnClip;
    private bool _placed;
    private float _lean, _look, _bend;
    private readonly List<(string, Vector3)> _pose = [];

    public MonsterBody(MonsterMotion motion, bool turnsOnSpot)
    {
        _m = motion;
        _turnClip = turnsOnSpot;
    }

    /// <summary>Ease the heading toward a target yaw. The turn rate is capped at
    /// the creature's own rate, half again when hurrying, and is itself eased
    /// in; the first call places the body outright.</summary>
    public void Turn(float target, bool hurry, float dt)
    {
        // Without this snap, the first frame would turn in from yaw 0.
        if (!_placed) { Yaw = target; _placed = true; return; }
        float rate = Mathf.DegToRad(_m.TurnDegPerS) * (hurry ? 1.5f : 1f);
        // AngleDifference takes the short way round. Each 0.1 rad of error asks for 0.9 rad/s, up
        // to the cap.
        float want = Mathf.Clamp(Mathf.AngleDifference(Yaw, target) * Settle, -rate, rate);
        // The rate changes by at most ten times the cap per second, so a full-rate turn builds in
        // 0.1 s.
        YawRate = Mathf.MoveToward(YawRate, want, rate * 10f * dt);
        Yaw = Mathf.Wrap(Yaw + YawRate * dt, -Mathf.Pi, Mathf.Pi);
    }

    /// <summary>Set the heading outright, with no turn in progress.</summary>
    public void Hold(float yaw)
    {
        Yaw = yaw;
        // A zero rate also lets lean and the turn clip settle.
        YawRate = 0f;
        _placed = true;
    }

    /// <summary>Offsets on top of the clip: the alert pose scaled by its weight,
    /// then lean into turns, body bend and the look toward a target. Lean, bend
    /// and look follow their targets while `free` and ease home otherwise.</summary>
    public IReadOnlyList<(string Bone, Vector3 RotationDeg)> Pose(
        IReadOnlyList<(string, Vector3)>? alert, float alertWeight,
        float speed, float? lookYaw, bool free, float dt, float bendDeg = 0f)
    {
        _pose.Clear();
        if (alert != null && alertWeight > 0f)
            foreach (var (bone, deg) in alert)
                _pose.Add((bone, deg * alertWeight));

        // A turn of 2 rad/s at speed 3 leans 5.4°. A wolf is capped at 10°.
        float wantLean = free
            ? Mathf.Clamp(YawRate * speed * LeanPerTurnSpeed, -_m.LeanDeg, _m.LeanDeg)
            : 0f;
        _lean = Mathf.Lerp(_lean, wantLean, ViewMath.Damp(8f, dt));
        if (Mathf.Abs(_lean) > 0.05f)
            _pose.Add(("hips", new Vector3(0, 0, -_lean)));

        _bend = Mathf.Lerp(_bend, free ? bendDeg : 0f, ViewMath.Damp(6f, dt));
        if (Mathf.Abs(_bend) > 0.05f) AddBend(_pose, _bend);

        float wantLook = free && lookYaw is { } to
            ? Mathf.Clamp(Mathf.RadToDeg(Mathf.AngleDifference(Yaw, to)), -_m.LookDeg, _m.LookDeg)
            : 0f;
        _look = Mathf.Lerp(_look, wantLook, ViewMath.Damp(10f, dt));
        if (Mathf.Abs(_look) > 0.05f)
            foreach (var b in _m.Look)
                _pose.Add((b.Bone, b.Up ? new Vector3(0, _look * b.Share, 0) : new Vector3(0, 0, -_look * b.Share)));

        return _pose;
    }

    /// <summary>Fold the body forward: spine and chest each take half the bend.</summary>
    public static void AddBend(List<(string, Vector3)> pose, float deg)
    {
        pose.Add(("spine", new Vector3(0, 0, -deg * 0.5f)));
        pose.Add(("chest", new Vector3(0, 0, -deg * 0.5f)));
    }

    /// <summary>Play the turn clips: a creature standing in locomotion that turns
    /// fast enough starts its turn clip (left or right when it has both), a
    /// playing turn switches side when the turn reverses, and once the turn
    /// slows the creature goes back to locomotion.</summary>
    public void TurnClip(CharacterActor root, float speed, bool free)
    {
        if (!_turnClip) return;
        // Directional clips are used only when both are present; otherwise "turn" plays.
        bool hasDir = root.HasClip("turn_l") && root.HasClip("turn_r");
        string turn = hasDir ? Clips.TurnFor(YawRate) : "turn";
        bool turning = root.State is "turn_l" or "turn_r" or "turn";
        float rate = Mathf.Abs(YawRate);
        // This is hysteresis: a turn starts above 0.9 rad/s and keeps playing until it falls below
        // 0.35 rad/s.
        bool start = free && speed < 0.3f
            && rate > (turning ? StopTurnClip : StartTurnClip);
        // A playing turn changes side only while turning at start strength.
        bool onMove = turning && turn != root.State && rate > StartTurnClip;
        // Turns start only from locomotion or from a turn already playing.
        if (start && (root.State == "loco" || onMove))
            root.Play(turn, 0.15f);
        else if (!start && turning)
            root.PlayLocomotion(0.2f);
        if (start) root.SetTurn(root.State, Mathf.RadToDeg(rate));
    }

    /// <summary>Does this move turn on the spot? Only when it is not itself the
    /// turn clip and the creature has a turn clip to play.</summary>
    public static bool TurnsOnSpot(CharacterActor root, string move) =>
        move != "turn"
        && (root.HasClip("turn_l") || root.HasClip("turn"));

    /// <summary>How fast a rooted thing is spinning, 0..1.</summary>
    public float RootedTurnBlend => Mathf.Clamp(Mathf.Abs(YawRate) / 1.2f, 0f, 1f);

    /// <summary>Where the creature's eyes ask the head to point: at its target
    /// while the sample's seek flag is set and the target is at least 250 units
    /// away; otherwise nowhere.</summary>
    public static float? LookYaw(ViewFrame f, in RemoteSample s)
    {
        if ((s.Flags2 & 8) == 0) return null;
        int tx, ty;
        // Your own target uses the local position rather than a sampled one.
        if (s.TargetId == f.Client.Self && f.HasOwn) { tx = f.OwnX; ty = f.OwnY; }
        else if (f.Client.TrySample(s.TargetId, f.RenderMs, out var t)) { tx = t.X; ty = t.Y; }
        else return null;
        // The values are widened to long so the squares cannot overflow int. 62500 is 250 squared.
        long dx = tx - s.X, dy = ty - s.Y;
        return dx * dx + dy * dy >= 62500L // within 250 units the direction is noise
            ? ViewMath.YawOf((int)dx, (int)dy) : null;
    }
}

/// <summary>
/// Builds the monster views from the content packs, keyed by species hash: a
/// species either carries a view or has none.
/// </summary>
public static partial class MonsterViewLoader
{
    /// <summary>Every view the shipped packs carry, or none when the packs
    /// cannot be read.</summary>
    public static Dictionary<uint, MonsterViews.Entry> Shipped()
    {
        try { return Build(HgContent.Shipped); }
        catch (Exception ex) when (ex is IOException or FormatException or SimFormatException or InvalidOperationException)
        {
            GD.PushError($"monster views: no views from the packs ({ex.Message})");
            return new();
        }
    }

    public static Dictionary<uint, MonsterViews.Entry> Build(DefDb defs)
    {
        var sound = MonsterAttackTable.For(defs);
        var views = new Dictionary<uint, MonsterViews.Entry>();
        foreach (var s in HgContent.Species(defs))
            if (s.View is { } v) views[s.Hash] = Entry(s, v, sound);
        return views;
    }

    private static MonsterViews.Entry Entry(MonsterSpeciesDef s, MonsterViewDef v,
        MonsterAttackTable table) =>
        new(s.Id, v.Model, v.GlowSwatch, v.Rig is { } r ? Rig(s, r, table) : null,
            MonsterMotion.Named(v.Motion), v.ScalePercent / 100f);

    /// <summary>One action for a clip, with its authored window when there is
    /// one; without one it has no recovery and does not loop.</summary>
    private static MonsterAction Action(string clip, MonsterActionViewDef? a) =>
        new(clip, a?.Recover, a?.Loop ?? false, a?.P3, a?.Sound, a?.StrikeSound);

    /// <summary>An authored action by key, or null when the rig carries none.</summary>
    private static MonsterActionViewDef? Find(MonsterRigDef r, string key)
    {
        // When keys repeat, the first match wins.
        foreach (var a in r.Actions) if (a.Key == key) return a;
        return null;
    }
}
