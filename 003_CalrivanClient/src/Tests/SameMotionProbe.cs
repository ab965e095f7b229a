/*
 * Runs two copies of the same animated subject on two independent clocks and reports how far their
 * poses drift apart at shared check instants. The subjects are a wolf's motion state machine, a
 * cow tail, an actor skeleton, a herd view and a remote player view. The early clock starts first
 * and takes fixed steps; the late clock starts later and takes pseudo-random uneven steps. RunTo
 * advances each Frames clock exactly to a check time, and Bones, Sum and Differ measure the gap.
 * The player test walks a scripted 20 s loop, precomputed into 20 ms positions, and feeds both
 * views packets built by Row. The static caches s_ticks and s_starts are shared by all Player
 * runs, and s_starts is reset at the start of each one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GColors = Godot.Colors;
using Calrivan.ClientCore;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Village;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// The probe for the shared watch: two clocks, one joining late, see the same wolf and the same cow
/// at every check, and must be the same wherever they are compared.
public partial class SameMotionProbe : Node3D
{
    /// <summary>
    /// The late clock starts 9.7 s after the early one, and comparisons run every 1.3 s from 18 s
    /// to 120 s. That gives 18000 + k*1300 for k = 0..78, so 79 checks.
    /// </summary>
    private const long JoinMs = 9700, CompareFromMs = 18000, EndMs = 120000, CheckEveryMs = 1300;
    private const uint WolfId = 4711;
    private const long PathLoopMs = 20000;
    private const uint PlayerId = 77;
    private const long PlayerJoinMs = 18300;
    private const long JoinSettleMs = 50;
    private const int TicksPerSnapshot = 2;
    private static readonly float RunSpeed = 6f;
    private const long ActionCheckMs = 23;
    private const long RollMs = 15000;
    private const long SwingMs = 16400;
    private const long DrawMs = 17500;
    private const long LooseMs = 19000;
    /// <summary>
    /// Wraps SampleAt as the sampler handed to every StageRemote call, so both player views read
    /// the same ground path and facing.
    /// </summary>
    private static readonly GaitClock.Sampler s_sample = new(SampleAt);
    /// <summary>
    /// Built lazily on the first PathAt call and then reused by every later call.
    /// </summary>
    private static Vector3[]? s_ticks;
    private const float ReturnFadeS = 0.2f;
    private const int PopFrames = 6;

    /// A frame's length is the machine's business, never the watch's: a renderer at half speed must
    /// not be read as different behaviour, so the rate is uneven and the two clocks NEVER share a
    /// step — only the instant they are compared.
    private sealed class Frames(long startMs, bool uneven)
    {
        /// <summary>
        /// State of a linear congruential generator that starts at zero; uint arithmetic wraps
        /// modulo 2^32.
        /// </summary>
        private uint _n;

        public long Ms = startMs;

        public float Next()
        {
            if (!uneven)
            {
                // The even clock always steps 1/60 s, which RunTo truncates to 16 ms.
                return 1f / 60;
            }
            _n = _n * 1103515245 + 12345;
            // (_n >> 16) % 19 lies in 0..18, so a step is between 1/41 s and 1/23 s. On the first
            // call _n becomes 12345, whose high bits are 0, giving 1/23 s, about 43 ms.
            return 1f / (23 + (float)((_n >> 16) % 19));
        }
    }
    private static void RunTo(Frames f, long toMs, System.Action<float, long> step)
    {
        while (f.Ms < toMs)
        {
            // Steps are whole milliseconds, at least 1 ms, and the last step is clipped so the
            // clock lands exactly on toMs. dt is then taken from the actual millisecond gap, so dt
            // and ms always agree.
            var next = System.Math.Min(f.Ms + System.Math.Max((long)(f.Next() * 1000), 1), toMs);
            float dt = (next - f.Ms) / 1000f;
            f.Ms = next;
            step(dt, next);
        }
    }
    /// <summary>
    /// UntilMs ends the leg inside the 20 s loop, Deg is the travel heading (null means standing),
    /// Share scales RunSpeed, and FaceDeg is the body facing.
    /// </summary>
    private readonly record struct Leg(long UntilMs, float? Deg, float Share, float FaceDeg);

    /// <summary>
    /// Legs are matched in order: the first one whose UntilMs exceeds the loop time applies.
    /// </summary>
    private static readonly Leg[] Path =
    [
        new(3000, null, 0f, 0f),
        new(7000, 0f, 1f, 0f),
        new(8000, null, 0f, 0f),
        new(11000, 90f, 0.4f, 0f),
        new(13000, 180f, 0.4f, 0f),
        new(14000, null, 0f, 0f),
        new(15600, 270f, 1f, 270f),
        new(20000, null, 0f, 270f),
    ];

    private static float Speed(long ms)
    {
        float loop = ms % PathLoopMs / 1000f;
        // A piecewise speed over the 20 s loop: standing until 7 s, a ramp to 1.5 by 8 s, a hold
        // until 11 s, a ramp to 4.5 by 12 s, a hold until 15 s, then a linear fall to 0 at 16.5 s.
        // For example, at 11.5 s the speed is 1.5 + 3*0.5 = 3.0.
        return loop < 7f ? 0f : loop < 8f ? 1.5f * (loop - 7) : loop < 11f ? 1.5f : loop < 12f ? 1.5f + 3f * (loop - 11) : loop < 15f ? 4.5f : loop < 16.5f ? 4.5f * (16.5f - loop) / 1.5f : 0f;
    }

    /// <summary>
    /// Watches one player view and records how many actions started, how many frames a start lagged
    /// its packet flag, and the largest pose jump in the frames just after a start.
    /// </summary>
    private sealed class StartWatch
    {
        private bool _was;
        private int _frame;
        private int _event = -1, _started = -1;
        private string _stateAtEvent = "";
        private readonly Quaternion[] _shown = new Quaternion[StartBones.Length];
        private readonly Quaternion[] _keyed = new Quaternion[StartBones.Length];
        private bool _have;

        public int Starts;
        public int LateMax;
        public float PopMax;
        public string PopAt = "none";

        public void Observe(PlayerView p, string before, in RemoteSample row, float dt, long ms)
        {
            // _frame counts Observe calls, so lateness is measured in frames of this view's own
            // clock, not in milliseconds.
            _frame++;
            // Drawing is not part of this mask, so a draw alone never counts as a start.
            bool fresh = (row.Flags & (EntityFlags.SwingMask | EntityFlags.Dodging)) != 0;
            // On the rising edge of the swing or dodge flags, it stores the frame and the state
            // from before this frame's staging. A start is then any change away from that state.
            if (fresh && !_was)
            {
                _event = _frame; _started = -1; _stateAtEvent = before;
            }
            _was = fresh;
            // If the state changed during the same frame as the flag's rise, the lateness is 0.
            if (_event >= 0 && _started < 0 && p.Root.State != _stateAtEvent)
            {
                _started = _frame; Starts++;
                LateMax = Mathf.Max(LateMax, _started - _event);
            }
            // The check covers the start frame plus the next PopFrames frames, seven frames in
            // all.
            bool fading = _started >= 0 && _frame - _started <= PopFrames;
            for (int i = 0; i < StartBones.Length; i++)
            {
                var rot = Joint(p.Root, i, false); var andKey = Joint(p.Root, i, true);
                if (fading && _have && dt > 0)
                {
                    // The shown joint's change minus the keyed joint's change, in degrees,
                    // normalised to a 60 Hz frame. For example, 3° shown and 1° keyed with dt =
                    // 1/30 gives (3 - 1) / 2 = 1.
                    float pop = (Deg(_shown[i], rot) - Deg(_keyed[i], andKey)) / (dt * 60f);
                    if (pop > PopMax)
                    {
                        PopMax = pop; PopAt = $"{StartBones[i].Bone}@{ms % PathLoopMs}";
                    }
                }
                // Stored on every frame, not only while fading, so the first fading frame compares
                // against the previous frame.
                _shown[i] = rot;
                _keyed[i] = andKey;
            }
            _have = true;
        }

        /// One joint's pose in ITS parent's frame — globals cannot hide a foot moving under a
        /// locomotion root.
        private static Quaternion Joint(CharacterActor a, int i, bool keyed)
        {
            var rot = a.LabRotation(a.FindBone(StartBones[i].Bone), keyed); var parent = StartBones[i].Parent;
            // Multiplying by the inverse of the parent's rotation expresses the joint relative to
            // its parent; hips has no parent and keeps its own rotation.
            return parent == null ? rot : (a.LabRotation(a.FindBone(parent), keyed).Inverse() * rot).Normalized();
        }

        /// <summary>
        /// Uses the absolute dot product so that q and -q count as the same rotation, and clamps at
        /// 1 so rounding cannot push Acos into NaN. A dot of 1 gives 0°.
        /// </summary>
        private static float Deg(Quaternion a, Quaternion b) => Mathf.RadToDeg(2f * Mathf.Acos(Mathf.Min(Mathf.Abs(a.Dot(b)), 1f)));

        public string Report(string who) => $"{who}_starts={Starts} {who}_late={LateMax} {who}_pop={PopMax.ToString("F2", CultureInfo.InvariantCulture)} {who}_popat={PopAt}";
    }

    private static readonly (string Bone, string? Parent)[] StartBones =
    [
        ("hips", null), ("chest", "hips"), ("upper_arm.L", "chest"), ("upper_arm.R", "chest"), ("head", "chest")
    ];
    /// <summary>
    /// Indexed by the phase passed to DrivePlayer. The ?. in DrivePlayer skips observation when a
    /// slot is null.
    /// </summary>
    private static readonly StartWatch[] s_starts = new StartWatch[2];

    /// <summary>
    /// Length of the swing window in Row, in 20 ms ticks.
    /// </summary>
    private static readonly int SwingTicks = PlayerActions.RecoveryTicks(0);

    public static string Life()
    {
        // CreatureExtras decides motion sub-states only where its overlay is visible; this proof compares
        // the animation state machine itself, so it must hold the enabled path constant.
        bool extras = CreatureExtras.On;
        // Forces the overlay path on for the whole run and restores the caller's setting
        // afterwards.
        CreatureExtras.On = true;
        var a = new MonsterLife(WolfId, MonsterMotion.Wolf);
        var b = new MonsterLife(WolfId, MonsterMotion.Wolf);
        var bones = new List<(string, Vector3)>();
        float max = 0; int checks = 0;
        // Who deals the death shake is rolled earlier now, so it is counted on EVERY side rather
        // than inferred from one group's bones.
        int shakesA = 0, shakesB = 0; bool shookA = false, shookB = false;
        // Both wolves share the same id and motion, so only the clocks differ: the first is even
        // from 0, the second uneven from JoinMs.
        var fa = new Frames(0, false); var fb = new Frames(JoinMs, true);
        for (long at = CompareFromMs; at <= EndMs; at += CheckEveryMs)
        {
            RunTo(fa, at, (dt, ms) =>
            {
                a.Step(ms, dt, Speed(ms), 0, true, false, false, true);
                // Counts only rising edges of Shaking, and only from CompareFromMs on, so both
                // sides count over the same window even though the late side started later.
                if (a.Shaking && !shookA && ms >= CompareFromMs) { shakesA++; }
                shookA = a.Shaking;
            });
            RunTo(fb, at, (dt, ms) =>
            {
                b.Step(ms, dt, Speed(ms), 0, true, false, false, true);
                if (b.Shaking && !shookB && ms >= CompareFromMs) { shakesB++; }
                shookB = b.Shaking;
            });
            // Each pose is summed per bone before comparison. The score is the largest absolute
            // Euler component difference over all bones.
            max = Mathf.Max(max, Differ(Sum(a.With(bones, true)), Sum(b.With(bones, true))));
            checks++;
        }
        CreatureExtras.On = extras;
        return $"max={max.ToString("F2", CultureInfo.InvariantCulture)} shakes={shakesA}/{shakesB} checks={checks}";
    }

    public static string Tail()
    {
        var a = new CowTail(2);
        var b = new CowTail(2);
        float max = 0; int checks = 0, swats = 0; bool was = false;
        // No frame clocks are used here; both tails are sampled at the same instants every 17 ms,
        // giving (120000 - 9700) / 17 rounded down plus 1 = 6489 checks. Swats are counted from
        // the first tail only.
        for (long ms = JoinMs; ms <= EndMs; ms += 17)
        {
            max = Mathf.Max(max, Differ(Sum(a.Pose(ms)), Sum(b.Pose(ms))));
            bool on = a.Swatting(ms);
            if (on && !was) { swats++; }
            was = on;
            checks++;
        }
        return $"max={max.ToString("F2", CultureInfo.InvariantCulture)} swats={swats} checks={checks}";
    }

    public string Actor(string model)
    {
        var kit = ActorKit.Load();
        try
        {
            var a = Body(kit, model); var b = Body(kit, model);
            if (a == null || b == null)
            {
                return "max=nan bone=none checks=0";
            }
            // A single MonsterLife is shared by both bodies; Drive reads only its LoopClock and
            // StandStride at each body's own ms.
            var life = new MonsterLife(WolfId, MonsterMotion.Wolf);
            var fa = new Frames(0, false); var fb = new Frames(JoinMs, true);
            float max = 0; string bone = "none"; int checks = 0;
            for (long at = CompareFromMs; at <= EndMs; at += CheckEveryMs)
            {
                RunTo(fa, at, (dt, ms) => Drive(a, life, dt, ms));
                RunTo(fb, at, (dt, ms) => Drive(b, life, dt, ms));
                var (d, name) = Bones(a, b);
                if (d > max)
                {
                    (max, bone) = (d, name);
                }
                checks++;
            }
            return $"max={max.ToString("F2", CultureInfo.InvariantCulture)} bone={bone} checks={checks}";
        }
        finally
        {
            // Releases the kit on every exit path, including the early return for a missing body.
            kit.Release();
        }
    }

    private CharacterActor? Body(ActorKit kit, string model)
    {
        // The counter goes by CHILD count, not the list it happens to add to today: a second list
        // is a collision source the bad draw hid precisely because it reused a name.
        var body = new CharacterActor { Name = $"Same{GetChildCount()}", ClockedLoops = true };
        AddChild(body);
        if (!body.Setup(kit, model, null, GColors.White, 0f))
        {
            return null;
        }
        body.SetBoneNames(kit.BonesFor(model));
        var clips = kit.ClipsFor(model);
        // Prefers a prowl clip as the move clip when the model has one, and adds a gallop clip
        // only if one exists.
        string move = clips.ContainsKey("prowl") ? "prowl" : "walk";
        body.BuildTree(clips, "idle", move, [], null, clips.ContainsKey("gallop") ? "gallop" : null, null, null);
        // A body without a skeleton is reported as missing, since Bones could not compare it.
        return body.Skeleton is null ? null : body;
    }

    private static void Drive(CharacterActor a, MonsterLife life, float dt, long ms)
    {
        float speed = Speed(ms);
        // Locomotion weight saturates at speed 0.5.
        a.SetLocomotion(Mathf.Clamp(speed / 0.5f, 0, 1), speed / 1.6f);
        // Gait weight is 0 at speed 2.5 and reaches 1 at 4.0; speed 3.25 gives 0.5.
        a.SetGait(Mathf.Clamp((speed - 2.5f) / 1.5f, 0, 1), speed / 5f);
        a.ClockLoops(life.LoopClock(ms), life.StandStride);
        a.Step(dt, dt, false);
    }

    public string Herd()
    {
        var plan = HerdsPart.Plan();
        if (plan == null)
        {
            return "max=nan bone=none cows=0 checks=0";
        }
        // Both clocks start at 40,000,000 ms, with the second 9.7 s later, and the check window
        // keeps the same 18 s to 120 s offsets used elsewhere.
        var fa = new Frames(40_000_000, false); var fb = new Frames(40_000_000 + 9700, true);
        var a = new HerdView(plan, ActorKit.Load(), null, () => fa.Ms) { Name = "HerdA" };
        var b = new HerdView(plan, ActorKit.Load(), null, () => fb.Ms) { Name = "HerdB" };
        AddChild(a); AddChild(b);
        // Disabling processing leaves RunTo as the only driver, so each herd advances only by its
        // own clock's dt. The time delegates read Ms, which RunTo sets before each step.
        a.SetProcess(false); b.SetProcess(false);
        float max = 0; string bone = "none"; int checks = 0;
        for (long at = 40_018_000; at <= 40_120_000; at += CheckEveryMs)
        {
            RunTo(fa, at, (dt, _) => a._Process(dt));
            RunTo(fb, at, (dt, _) => b._Process(dt));
            // Actors are paired by index, up to the shorter list.
            for (int i = 0; i < a.Actors.Count && i < b.Actors.Count; i++)
            {
                var (d, name) = Bones(a.Actors[i], b.Actors[i]);
                if (d > max)
                {
                    (max, bone) = (d, $"{i}:{name}");
                }
            }
            checks++;
        }
        int n = Math.Min(a.Actors.Count, b.Actors.Count);
        a.QueueFree(); b.QueueFree();
        return $"max={max.ToString("F2", CultureInfo.InvariantCulture)} bone={bone} cows={n} checks={checks}";
    }

    private static (float Deg, string Bone) Bones(CharacterActor a, CharacterActor b)
    {
        if (a.Skeleton is not { } sa || b.Skeleton is not { } sb)
        {
            // Callers compare with d > max, which is false for NaN, so a missing skeleton never
            // raises the maximum.
            return (float.NaN, "none");
        }
        float max = 0; string bone = "none";
        // Bones are paired by index, not by name, up to the smaller count.
        for (int i = 0; i < sa.GetBoneCount() && i < sb.GetBoneCount(); i++)
        {
            var ra = sa.GetBonePoseRotation(i); var rb = sb.GetBonePoseRotation(i);
            float ang = Mathf.RadToDeg(ra.AngleTo(rb));
            if (ang > max)
            {
                max = ang; bone = sa.GetBoneName(i);
            }
        }
        return (max, bone);
    }

    private static Dictionary<string, Vector3> Sum(IReadOnlyList<(string Bone, Vector3 Euler)> pose)
    {
        var bones = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        foreach (var (bone, euler) in pose)
        {
            bones.TryGetValue(bone, out var total);
            // Repeated entries for the same bone add together; a missing key starts from zero.
            bones[bone] = total + euler;
        }
        return bones;
    }

    private static float Differ(Dictionary<string, Vector3> a, Dictionary<string, Vector3> b)
    {
        float max = 0;
        foreach (var (bone, euler) in a)
        {
            // A bone present on only one side is compared against zero; the second loop covers
            // bones that exist only in b.
            max = Mathf.Max(max, MaxAbs(euler - (b.TryGetValue(bone, out var o) ? o : Vector3.Zero)));
        }
        foreach (var (bone, euler) in b)
        {
            if (!a.ContainsKey(bone))
            {
                max = Mathf.Max(max, MaxAbs(euler));
            }
        }
        return max;
    }

    private static float MaxAbs(Vector3 v)
    {
        var abs = v.Abs();
        return Mathf.Max(abs.X, Mathf.Max(abs.Y, abs.Z));
    }

    public string Player(bool sway)
    {
        var kit = ActorKit.Load();
        if (!kit.Available)
        {
            return "max=nan bone=none checks=0";
        }
        var a = new PlayerView(this, PlayerId, false, kit, Looks.Neutral) { SwayForced = sway };
        var b = new PlayerView(this, PlayerId, false, kit, Looks.Neutral) { SwayForced = sway };
        if (!a.Ready || !b.Ready)
        {
            return "max=nan bone=none checks=0";
        }
        // The follower starts at 18.3 s on the uneven clock; both watches are recreated for this
        // run.
        var fa = new Frames(0, false); var fb = new Frames(PlayerJoinMs, true);
        s_starts[0] = new(); s_starts[1] = new();
        float maxWalk = 0, maxAction = 0, maxLoose = 0, maxLag = 0, maxHandover = 0; string atWalk = "none", atAction = "none", atHandover = "none";
        int checks = 0;
        foreach (var at in PlayerChecks())
        {
            RunTo(fa, at, (dt, ms) => DrivePlayer(a, 0, dt, ms));
            RunTo(fb, at, (dt, ms) => DrivePlayer(b, 1, dt, ms));
            var (d, name) = Bones(a.Root, b.Root);
            long loop = at % PathLoopMs;
            // The branches are checked in order, so each check lands in exactly one bucket:
            // differing states count as lag first, then the loose window, then a handover, then
            // any action, and only the rest counts as walking.
            if (a.Root.State != b.Root.State)
            {
                // They plant in different places now: THAT is the behaviour under test, and it is
                // measured honestly rather than silenced.
                maxLag = Mathf.Max(maxLag, d);
            }
            else if (loop >= LooseMs && (InAction(a.Root) || InAction(b.Root)))
            {
                maxLoose = Mathf.Max(maxLoose, d);
            }
            else if (a.Root.HandoverWeight > 0 || b.Root.HandoverWeight > 0)
            {
                // A release is MEANT to carry a trail, so it is measured, per bone, and bounded.
                if (d > maxHandover)
                {
                    (maxHandover, atHandover) = (d, $"{name}@{loop}");
                }
            }
            else if (InAction(a.Root) || InAction(b.Root))
            {
                // The attack now has one defined trail. It is bounded separately from normal stride: a
                // follower that started its own swing is still the bug, and a handover spike is still contact/modifier.
                if (d > maxAction)
                {
                    (maxAction, atAction) = (d, $"{name}@{loop}");
                }
            }
            else if (d > maxWalk)
            {
                (maxWalk, atWalk) = (d, $"{name}@{loop}");
            }
            checks++;
        }
        ViewMath.Retire(a.Root); ViewMath.Retire(b.Root);
        return $"max={maxWalk.ToString("F2", CultureInfo.InvariantCulture)} bone={atWalk} action={maxAction.ToString("F2", CultureInfo.InvariantCulture)} abone={atAction} loose={maxLoose.ToString("F2", CultureInfo.InvariantCulture)} lag={maxLag.ToString("F2", CultureInfo.InvariantCulture)} handover={maxHandover.ToString("F2", CultureInfo.InvariantCulture)} hbone={atHandover} checks={checks} {s_starts[0].Report("a")} {s_starts[1].Report("b")}";
    }

    private static IEnumerable<long> PlayerChecks()
    {
        var times = new SortedSet<long>();
        // A check every 650 ms from 18.35 s, plus a dense 23 ms grid from 15 s to the end of every
        // loop, covering the roll, swing, draw and loose windows.
        for (long at = 18_350; at <= EndMs; at += 650)
        {
            times.Add(at);
        }
        for (long loop = 0; loop * PathLoopMs < EndMs; loop++)
        {
            for (long offset = RollMs; offset < PathLoopMs; offset += ActionCheckMs)
            {
                long at = loop * PathLoopMs + offset;
                // Drops dense times before the follower has joined; SortedSet removes duplicates
                // and keeps the times in order.
                if (at is >= 18_350 and <= EndMs)
                {
                    times.Add(at);
                }
            }
        }
        return times;
    }

    /// Any phase of the instance-local trail counts as acting. Measuring only an instantaneous
    /// detector swing can silently skip the exact seam where a follower re-authors its own windup.
    private static bool InAction(CharacterActor body) => body.State != "loco" || body.StateTime < ReturnFadeS;

    private static void DrivePlayer(PlayerView p, int phase, float dt, long ms)
    {
        var leg = LegAt(ms % PathLoopMs);
        float facing = Mathf.DegToRad(leg.FaceDeg);
        var row = Row(ms, phase);
        // Captured before staging, so Observe can see a state change made by this very frame.
        string before = p.Root.State;
        // For FaceDeg 0 the yaw is Atan2(0, -1), that is π.
        p.StageRemote(PathAt(ms), Mathf.Atan2(Mathf.Sin(facing), -Mathf.Cos(facing)), ms, dt, row, s_sample);
        s_starts[phase]?.Observe(p, before, row, dt, ms);
    }

    /// The SAME authority packet for both phases, offset by half a snapshot: state, facing and
    /// leg agree on every true instant, and each side still RECEIVES its own interpolation window.
    private static RemoteSample Row(long ms, int phase)
    {
        // Rounds ms down to a 20 ms tick, then to the snapshot boundary for this phase. For ms
        // 18310, tick 915 becomes 914 for phase 0 and 915 for phase 1.
        long player = Cosmetic.FloorDiv(ms / 20 - phase, TicksPerSnapshot) * TicksPerSnapshot + phase;
        long loop = PathLoopMs / 20, loopStart = Cosmetic.FloorDiv(player, loop) * loop, tick = player - loopStart;
        // With 1000 ticks per loop, these windows start at ticks 750, 820, 875 and 950.
        long rollAt = RollMs / 20, swingAt = SwingMs / 20, drawAt = DrawMs / 20, looseAt = LooseMs / 20;
        byte flags = 0, attack = 0, pressure = 0;
        uint pair = 0;
        // The roll lasts 12 ticks, 240 ms, and its start is encoded from the absolute tick so that
        // both phases agree on it.
        if (tick >= rollAt && tick < rollAt + 12) { pair = EntityFlags2.StartLow(loopStart + rollAt); attack = 8; flags = (byte)(flags | EntityFlags.Dodging); }
        // The swing bits carry combo step 1. The cast to byte keeps only the low 8 bits of the tick.
        if (tick >= swingAt && tick < swingAt + SwingTicks) { flags = (byte)(flags | 1); pressure = (byte)(loopStart + swingAt); }
        // Assignment, not OR, so during the draw window Drawing replaces every other flag.
        if (tick >= drawAt && tick < looseAt) { pair = EntityFlags2.StartLow(loopStart + drawAt); attack = 8; flags = EntityFlags.Drawing; }
        return new(PlayerId, 0, 0, 1, flags, pressure, 100, player, 0, attack, pair, 0, 0, 0);
    }

    private static bool SampleAt(long ms, out Vector2 ground, out float facingYaw)
    {
        var p = PathAt(ms);
        ground = new(p.X, p.Z);
        float r = Mathf.DegToRad(LegAt(ms % PathLoopMs).FaceDeg);
        facingYaw = Mathf.Atan2(Mathf.Sin(r), -Mathf.Cos(r));
        // Uses the same path and facing conversion as DrivePlayer, and always reports a sample as
        // available.
        return true;
    }

    private static Leg LegAt(long loopMs)
    {
        foreach (var leg in Path)
        {
            if (loopMs < leg.UntilMs)
            {
                return leg;
            }
        }
        // Loop times are always under 20000, so the last leg already matches; this return only
        // covers larger input.
        return Path[^1];
    }

    private static Vector3 PathAt(long ms)
    {
        var ticks = s_ticks ??= Ticks();
        // The clamp keeps at + 1 inside the array. Past the end, the Lerp fraction can exceed 1.
        // For ms 30, at is 1 and the fraction is 0.5.
        long at = Math.Min(ms / 20, ticks.Length - 2);
        return ticks[at].Lerp(ticks[at + 1], (ms - at * 20) / 20f);
    }

    private static Vector3[] Ticks()
    {
        var ticks = new Vector3[EndMs / 20 + 2];
        float step = 0.02f;
        // Position k adds the movement of the leg active at tick k - 1's time. A 0° leg at full
        // share moves 6 * 0.02 = 0.12 units toward -Z per tick, or 24 units over its 4 s.
        for (int k = 1; k < ticks.Length; k++)
        {
            var leg = LegAt((k - 1) * 20L % PathLoopMs);
            var move = Vector3.Zero;
            if (leg.Deg is float deg)
            {
                float r = Mathf.DegToRad(deg);
                move = new Vector3(Mathf.Sin(r), 0f, -Mathf.Cos(r)) * (RunSpeed * leg.Share * step);
            }
            ticks[k] = ticks[k - 1] + move;
        }
        return ticks;
    }
}
