using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Village;

/// <summary>A herd of a kind of cow, wandering a meadow by the villages.</summary>
/// <remarks>
/// Shows the server's motion — or the shared plan's, offline — animated like every other cosmetic that rides it:
/// bone-driven clips on the one skeleton, a body-local head answer from the cow's own motion
/// (<see cref="CowTail" />) and a trail-derived turn bank (<see cref="TrailBody" />).
/// </remarks>
public partial class HerdView : Node3D
{
    /// <summary>How quickly a visible cow swings round while it settles (rad/s).</summary>
    const float TurnRate = 8f;
    /// <summary>Walk-blend weight at a cow's walk speed.</summary>
    const float WalkBlendShare = 0.25f;
    /// <summary>The walk clip's own pace — its in-place reference.</summary>
    const float WalkClipFallbackSpeed = 0.9f;
    /// <summary>Don't animate cows past this far from the camera.</summary>
    const float DrawRangeM = 90f;
    /// <summary>Seconds for one pose to ease into the next.</summary>
    const float ClipFade = 0.5f;

    /// <summary>The clip of a cow being petted while it isn't licking.</summary>
    public const string Enjoy = "enjoy";
    /// <summary>The lick toward the cow's left.</summary>
    public const string LickLeft = "lick_l";
    /// <summary>The lick toward the cow's right.</summary>
    public const string LickRight = "lick_r";
    /// <summary>How long a lick runs (ms).</summary>
    private const long LickMs = 1600L;
    /// <summary>The spread of the per-cow loop phases (ms).</summary>
    private const long CycleSpreadMs = 6000L;

    /// <summary>The looping actions a cow's clock seeks into.</summary>
    private static readonly string[] LoopActions = ["graze", "graze_walk", "turn_l", "turn_r", "enjoy"];

    private readonly HerdPlan _plan;
    private readonly List<Cow> _cows = [];
    private readonly ActorKit _kit;
    private readonly NetSimHost _host;
    private readonly Func<long> _offlineClock;

    private sealed class Cow
    {
        public required CharacterActor Actor;
        public required CowTail Tail;
        public required HerdDef Def;
        public required int Index;
        /// <summary>The cow's loop phase ahead — derived once.</summary>
        public long AheadMs;
        public required TrailBody Trail;
        public float Yaw;
        /// <summary>The body's bank this frame (derived from the trail).</summary>
        public float Bend;
        public bool Placed;
        /// <summary>
        /// Starts empty so the first Draw always differs from it and starts a clip.
        /// </summary>
        public string Clip = "";
        public float WalkClipSpeed = WalkClipFallbackSpeed;
        public readonly List<(string Bone, Vector3 Euler)> Pose = [];
        // latched for the lick's whole run (one turn, not two)
        public string Lick = LickRight;
    }

    /// <summary>The ground under a scene position (0,0 = the map centre) — the holding ground, or a plane offline.</summary>
    public Func<float, float, float> GroundHeight { get; set; } = (_, _) => 0f;

    /// <summary>The seated world's players — null while there is none.</summary>
    public Func<NetWorldView> Players { get; init; } = () => null;

    public HerdView(HerdPlan plan, ActorKit kit, NetSimHost host, Func<long> offlineClock)
    {
        Name = "HerdView";
        _plan = plan;
        _kit = kit;
        _host = host;
        _offlineClock = offlineClock;
    }

    public HerdPlan Plan => _plan;

    public override void _Ready()
    {
        for (int i = 0; i < _plan.Count; i++)
        {
            string model = _plan.Model(i);
            CharacterActor actor = new CharacterActor
            {
                Name = $"Cow{i}_{model}",
                Visible = false,
                ClockedLoops = true     // every creature on the server's clock — all cows ride one track
            };
            AddChild(actor);
            // A model that fails setup is freed and skipped, so _cows may hold fewer cows than the
            // plan. Index keeps the plan's index so pets and samples still line up.
            if (!actor.Setup(_kit, model, null, Colors.White, 0f))
            {
                actor.QueueFree();
                continue;
            }
            actor.SetBoneNames(_kit.BonesFor(model));
            actor.PivotOnStance();
            IReadOnlyDictionary<string, ClipMeta> metas = _kit.ClipsFor(model);
            actor.BuildTree(metas, "idle", "walk", LoopActions);
            // each cow's own derived share (its own gait clip's pace), not one hard-coded constant
            float walkClipSpeed = metas.TryGetValue("walk", out ClipMeta walkMeta)
                ? walkMeta.SpeedFor("cycle", WalkClipFallbackSpeed) : WalkClipFallbackSpeed;
            _cows.Add(new Cow
            {
                Actor = actor,
                Tail = new CowTail((uint)i),
                // the turn tracks the cow's own stance
                Trail = new TrailBody(actor.StanceHalfLengthM),
                Def = _plan.Cow(i).Def,
                Index = i,
                WalkClipSpeed = walkClipSpeed,
                AheadMs = Cosmetic.Offset((uint)i, 3083, CycleSpreadMs)      // the herd phase, spread over the cycle
            });
        }
    }

    /// <summary>
    /// The kit is released once, when the view leaves the tree.
    /// </summary>
    public override void _ExitTree() => _kit.Release();

    public override void _Process(double delta)
    {
        // Where the sim says the cows are when here: the server's current motion, with its tick interpolated
        // (so a cow glides between ticks instead of stepping). The offline plan keeps the old clock, so a
        // seatless launch animates too.
        GameClient client = _host?.Client;
        // The server clock and pets are used only once welcomed, with the clock ready and outside
        // an instance. Otherwise the offline clock drives the plan and no cow is petted.
        client = client is { Welcomed: true, ClockReady: true, InInstance: false } ? client : null;
        long now = client?.RenderTime(_host.NowMs) ?? _offlineClock();
        ReadOnlySpan<CowPet> pets = client is null ? ReadOnlySpan<CowPet>.Empty : client.CowPets;
        float dt = (float)delta;
        Vector3? camera = GetViewport()?.GetCamera3D()?.GlobalPosition;

        foreach (Cow cow in _cows)
        {
            // Cows past the end of the pet list count as not petted.
            CowPet pet = cow.Index < pets.Length ? pets[cow.Index] : CowPet.None;
            HPose pose = _plan.Sample(cow.Index, pet.PlanClockMs(now));
            if (pet.PettedAt(now))
            {
                pose = pose with { Clip = PetClip(cow, in pet, in pose, now, client) };  // animate from the arrived head
            }
            Draw(cow, pose, now, dt, camera);
        }

        // face whoever is stroking each cow, server-side — the same rule for every cow of a species
        if (client is not null)
        {
            FaceScratchers(client, now);
        }
    }

    /// <summary>Each player scratching a cow gets that cow's position to face — none otherwise.</summary>
    private void FaceScratchers(GameClient client, long now)
    {
        NetWorldView world = Players();
        if (world is null) return;
        foreach (PlayerView e in world.Players)
        {
            int cow = client.ScratchingCow(e.Id, now);
            // The unsigned cast sends negative and out-of-range results to null. For example, -1
            // becomes 4294967295, which is never below the count.
            e.ScratchAt = (uint)cow < (uint)_cows.Count ? _cows[cow].Actor.GlobalPosition : null;
        }
    }

    /// <summary>
    /// The clip for a cow that is being scratched: a lick latched to the side the scratcher stands on,
    /// over the cow's frame, or the enjoy clip outside a lick.
    /// </summary>
    private static string PetClip(Cow c, in CowPet pet, in HPose pose, long now, GameClient client)
    {
        // The lick tick is scaled by 20 into clock units, and the lick lasts LickMs from there.
        // For example, LickTick 100 gives a lick from 2000 to 3600.
        bool licking = pet.Licks && now >= pet.LickTick * 20L && now < pet.LickTick * 20L + LickMs;
        if (!licking)
        {
            return Enjoy;
        }
        // The side is chosen only on the lick's first frame. After that c.Clip is already a lick
        // and the stored side is reused. With no client the last stored side stands.
        if (c.Clip is not (LickLeft or LickRight) && client is not null)         // latch once for the lick run
        {
            // If neither prediction nor sample is available, the scratcher is taken as standing at
            // 0,0.
            int hx = 0, hz = 0;
            RemoteSample o = default;
            if (pet.By.Index == client.Self && client.HasPrediction)
            {
                (hx, hz) = (client.Predicted.X, client.Predicted.Y);
            }
            else if (client.TrySample(pet.By.Index, now, out o))
            {
                (hx, hz) = (o.X, o.Y);
            }
            // This is the sign of the cross product of the heading with the cow-to-scratcher
            // vector; the long casts keep the millimetre products from overflowing int. For
            // example, heading (0,1) with the scratcher 1000 to the -X side gives 0·0 − 1·(−1000)
            // = 1000 > 0, so the cow licks left.
            c.Lick = ((long)pose.HeadX * (hz - pose.Pos.Z) - (long)pose.HeadZ * (hx - pose.Pos.X)) > 0
                ? LickLeft : LickRight;
        }
        return c.Lick;
    }

    /// <summary>The cows' actors, in herd order — the smokes position each against the scene's real ground.</summary>
    public IReadOnlyList<CharacterActor> Actors => _cows.ConvertAll(static c => c.Actor);

    /// <summary>Each cow's actor name, visibility, current clip and position — the surface's probe.</summary>
    public string ProbeText()
    {
        StringBuilder sb = new StringBuilder("herds");
        foreach (Cow c in _cows)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, " {0}:{1}:{2}@{3:0.0},{4:0.0}",
                c.Actor.Name, c.Actor.Visible ? 1 : 0, c.Clip, c.Actor.Position.X, c.Actor.Position.Z);
        }
        return sb.ToString();
    }

    private void Draw(Cow c, HPose pose, long now, float dt, Vector3? eye)
    {
        CharacterActor a = c.Actor;
        Vector3 pos = WorldSpace.ToScene(pose.Pos.X, pose.Pos.Z);
        a.Position = pos with { Y = GroundHeight(pos.X, pos.Z) };
        // With no camera every cow is visible.
        a.Visible = !eye.HasValue || eye.Value.DistanceTo(a.Position) < DrawRangeM;
        if (!a.Visible)
        {
            c.Placed = false;   // back in range: settle again, don't animate toward a cold target
            // The trail restarts as well, so the bank isn't derived from positions before the cow
            // left range.
            c.Trail.Reset();
            return;
        }
        // the trail before the heading's turning, so the turn rate tracks the cow's own motion
        float trailYaw = c.Trail.Follow(pos.X, pos.Z, c.Yaw);
        // A zero heading leaves the yaw as it was.
        if (pose.HeadX != 0 || pose.HeadZ != 0)                         // heading = atan2(X, -Z) in Y-up
        {
            // Heading (0,-1) gives 0 and heading (1,0) gives π/2.
            float target = Mathf.Atan2(pose.HeadX, -pose.HeadZ);
            if (c.Placed && pose.Moving)
            {
                // clip-to-frame: the body catches the stride a few frames back
                c.Yaw = TrailBody.Toward(target, trailYaw);
            }
            else
            {
                // stationary cows settle visibly (a grazing cow turns its own weight over time)
                c.Yaw = c.Placed ? ViewMath.TurnTowards(c.Yaw, target, TurnRate, dt) : target;
            }
        }
        c.Placed = true;
        a.Rotation = new Vector3(0, c.Yaw, 0);
        // A generic turn is resolved to its side before comparing with the current clip.
        string clip = pose.Clip == "turn" ? Clips.TurnFor(pose.TurnWay) : pose.Clip;
        // The clip is started only on a change, so the fade isn't restarted every frame.
        if (clip != c.Clip)
        {
            // the cow's own looping motions play as clips; anything else, or a clip the model lacks, falls back to locomotion
            bool loops = clip is "graze" or Enjoy or "graze_walk"
                or "turn_l" or "turn_r" or LickLeft or LickRight;
            if (loops && a.HasClip(clip))
            {
                a.Play(clip, ClipFade);
            }
            else
            {
                a.PlayLocomotion(ClipFade);
            }
            c.Clip = clip;
        }
        // the sample both fades walk↔idle and paces the stride
        if (a.State == "loco")
        {
            // With WalkMmPerS 1000 and a speed of 250, blend is 0.25; divided by WalkBlendShare
            // that is full walk. The stride rate for 900 mm/s with a 0.9 clip pace is 900/1000/0.9
            // = 1.0.
            float blend = (float)pose.SpeedMmPerS / c.Def.WalkMmPerS;   // 1.0 at the kind's walk speed
            a.SetLocomotion(pose.Moving ? Mathf.Clamp(blend / WalkBlendShare, 0f, 1f) : 0f,
                pose.Moving ? pose.SpeedMmPerS / 1000f / c.WalkClipSpeed : 1f);
        }
        // the head motion over the track; the body bank through it
        c.Pose.Clear();                                             // every frame, every herd — no per-draw allocation
        c.Pose.AddRange(c.Tail.Pose(now));
        c.Bend = Mathf.Lerp(c.Bend, pose.Moving ? c.Trail.Bend(c.Yaw) : 0f, ViewMath.Damp(6f, dt));
        if (Mathf.Abs(c.Bend) > 0.05f)
        {
            MonsterBody.AddBend(c.Pose, c.Bend);                    // composes with the head motion on the same spine bone
        }
        a.SetOverlay(c.Pose, 1f);
        float normal = a.TurnDegPerS(a.State);
        // This is the kind's turn rate relative to the actor's rate for its state, clamped to
        // 0.35–2.5. It is 1 when the actor reports none. For example, 45 against 90 gives 0.5.
        float move = normal > 0 ? Mathf.Clamp(c.Def.TurnDegPerS / normal, 0.35f, 2.5f) : 1f;
        // a cow's loop phase follows the clock, with the cow's own offset ahead
        long cyclePos = now + c.AheadMs;
        a.ClockLoops(cyclePos, c.AheadMs / (float)CycleSpreadMs);   // the per-cow offset (ms), as a fraction of the spread
        if (Array.IndexOf(LoopActions, a.State) >= 0)
        {
            // With move 0.5 and cyclePos 8000, the loop is sought to 4000.
            a.SeekLoop(a.State, (long)(cyclePos * (double)move));   // a slower cow is seen further back on its own loop
        }
        // The animation advances at the same move factor as the seek.
        a.Step(dt * move, dt, false);    // the tree follows the sample
    }
}
