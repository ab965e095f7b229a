using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Tests;

/// <summary>
/// Stages two bodies on either side of one scripted scene. The first keeps the
/// default sway and the second has it forced on, so the feet of both can be
/// compared for how far they slide while planted.
/// </summary>
public partial class SwayStageProbe : Node3D
{
    private readonly PlayerView[] _bodies = new PlayerView[2];
    private Vector3 _start, _at;
    private System.Func<float, float, float> _height = (_, _) => 0f;
    private Leg[] _legs = System.Array.Empty<Leg>();
    private int _leg;
    private float _legTime, _yaw;
    private bool _swingDue;
    private bool _bareArm;

    /// <summary>
    /// Sideways offset of each body from the scripted path: the first body stands
    /// at minus this offset, the second at plus.
    /// </summary>
    public Vector3 Side { get; set; } = new(1.2f, 0f, 0f);

    /// <summary>Creates both bodies under this node; false if the actor kit is not available.</summary>
    public bool Begin(Node world, float x, float z)
    {
        var kit = ActorKit.Load();
        if (!kit.Available) return false;
        // Any other world keeps flat ground at height 0.
        if (world is NetWorldView net) _height = net.GroundHeight;
        _start = new Vector3(x, 0, z);
        // The first body keeps the default sway, the second has it forced on.
        for (int b = 0; b < 2; b++)
        {
            var holder = new Node3D { Name = b == 0 ? "Before" : "After" };
            AddChild(holder);
            _bodies[b] = new PlayerView(holder, (uint)(9100 + b), true, kit, Looks.Neutral)
            { SwayForced = b == 1 };
        }
        return true;
    }

    /// <summary>Starts a named scene and returns its length in seconds; 0 if the name is unknown.</summary>
    public float Play(string name)
    {
        // An unknown name leaves the current scene running as it was.
        if (!Scenes.TryGetValue(name, out var l)) return 0f;
        _legs = l;
        _leg = 0;
        _legTime = 0f;
        _at = _start;
        _yaw = 0f;
        _swingDue = l[0].Swing;
        _bareArm = name == "sword";
        // Reset on every Play, so the first body has sway forced only in the sword scene.
        _bodies[0].SwayForced = _bareArm;
        float total = 0f;
        foreach (var leg in l) total += leg.Seconds;
        return total;
    }

    public Vector3 Centre { get => _at with { Y = _height(_at.X, _at.Z) }; }
    public Vector3 Drawn => (_bodies[0].Root.GlobalPosition + _bodies[1].Root.GlobalPosition) * 0.5f;

    /// <summary>One frame of the scene, both bodies staged with one loop.</summary>
    public void Advance(float dt)
    {
        if (_legs.Length == 0) return;
        var leg = _legs[System.Math.Min(_leg, _legs.Length - 1)];
        if (leg.Deg is float d)
        {
            float r = Mathf.DegToRad(d);
            // A heading of 0 degrees runs toward -Z and 90 degrees toward +X.
            var v = new Vector3(Mathf.Sin(r), 0, -Mathf.Cos(r));
            _at += v * RunSpeed * dt;
            _yaw = Octant(Mathf.Atan2(v.X, v.Z));
        }
        else _yaw = Octant(Mathf.Atan2(Mathf.Sin(Mathf.DegToRad(leg.FaceDeg)),
                                       -Mathf.Cos(Mathf.DegToRad(leg.FaceDeg))));
        // Each body stands on its own side of the path.
        for (int b = 0; b < 2; b++)
        {
            var at = _at + (b == 0 ? -Side : Side);
            at.Y = _height(at.X, at.Z);
            _bodies[b].StageMotion(at, _yaw, dt, _swingDue);
        }
        // In the bare-arm scene the first body carries no sword.
        if (_bareArm) _bodies[0].Root.SwordCarry = 0f;
        // A swing is due only on the first frame of its leg.
        _swingDue = false;
        _legTime += dt;
        // The last leg never ends: it keeps running or standing for as long as frames keep coming.
        if (_legTime >= leg.Seconds && _leg < _legs.Length - 1)
        {
            _leg++;
            _legTime = 0f;
            _swingDue = _legs[_leg].Swing;
        }
    }

    /// <summary>Sums how far each body's planted feet slid, in centimetres, and the foot locks seen.</summary>
    public string SkateResult()
    {
        // Only horizontal slide counts, in centimetres: a planted foot moving 0.005 m adds 0.5 cm.
        var summarizes = new float[2];
        for (int b = 0; b < 2; b++)
            for (int f = 0; f < 2; f++)
            {
                var seen = _feetSeen[b, f];
                // With no samples the floor stays at float.MaxValue and nothing is summed.
                float floor = float.MaxValue;
                foreach (var p in seen) floor = Mathf.Min(floor, p.Y);
                // Skip the run-up; a step counts when both samples lie near the lowest point.
                for (int i = 16; i < seen.Count; i++)
                    if (seen[i - 1].Y < floor + PlantedM && seen[i].Y < floor + PlantedM)
                        summarizes[b] += Mathf.Sqrt(
                            (seen[i].X - seen[i - 1].X) * (seen[i].X - seen[i - 1].X)
                            + (seen[i].Z - seen[i - 1].Z) * (seen[i].Z - seen[i - 1].Z)) * 100f;
            }
        return string.Create(CultureInfo.InvariantCulture,
            $"today={summarizes[0]:F0}cm sway={summarizes[1]:F0}cm locks={_locks}");
    }

    /// <summary>Starts a scene for foot sampling and returns how many frames of <paramref name="dt"/> it runs.</summary>
    public int SkateBegin(string name, float dt)
    {
        float total = Play(name);
        for (int b = 0; b < 2; b++)
            for (int f = 0; f < 2; f++)
                _feetSeen[b, f].Clear();
        _skating = false;
        _locks = 0;
        // Rounds up so the whole scene is covered: 5.6 s at dt 0.5 gives 12 frames.
        return (int)Mathf.Ceil(total / dt);
    }

    public void SkateStep(float dt)
    {
        // Samples are stored before advancing, so each step records the feet read in the step
        // before; the first step after SkateBegin records nothing.
        if (_skating)
            for (int b = 0; b < 2; b++)
                for (int f = 0; f < 2; f++)
                    _feetSeen[b, f].Add(_feetNow[b, f]);
        Advance(dt);

        for (int f = 0; f < 2; f++)
        {
            // Locks are counted only on the second body, once per foot each time it goes from free
            // to locked.
            bool now = _bodies[1].Root.FootLocked(f);
            if (now && !_wasLocked[f]) _locks++;
            _wasLocked[f] = now;
        }
        for (int b = 0; b < 2; b++)
        {
            ReadFeet(b);
            if (_ikHooked[b]) continue;
            var mod = _bodies[b].Root.Skeleton?.GetNodeOrNull<SkeletonModifier3D>("LegIK");
            if (mod is null) continue;
            // A for loop shares one variable across passes, so this copy keeps each handler on its
            // own body instead of the value b has after the loop.
            int body = b;
            // Reads the feet again once LegIK has run, so the stored positions follow the IK pass;
            // each body is hooked only once.
            mod.ModificationProcessed += () => ReadFeet(body);
            _ikHooked[b] = true;
        }
        _skating = true;
    }

    private void ReadFeet(int b)
    {
        var c = _bodies[b].Root;
        var skel = c.Skeleton;
        var tf = skel.GlobalTransform;
        // Bone poses are in skeleton space; the skeleton's global transform brings them into world
        // space.
        _feetNow[b, 0] = tf * skel.GetBoneGlobalPose(c.FindBone("foot.L")).Origin;
        _feetNow[b, 1] = tf * skel.GetBoneGlobalPose(c.FindBone("foot.R")).Origin;
    }

    /// <summary>
    /// Snaps a yaw to the nearest multiple of 45 degrees, so 100 degrees becomes 90.
    /// </summary>
    private static float Octant(float yaw) => Mathf.Round(yaw / (Mathf.Pi / 4)) * (Mathf.Pi / 4);

    private readonly Vector3[,] _feetNow = new Vector3[2, 2];
    private readonly List<Vector3>[,] _feetSeen =
    {
        { new(), new() }, { new(), new() },
    };
    private readonly bool[] _ikHooked = new bool[2];
    private readonly bool[] _wasLocked = new bool[2];

    private static readonly float RunSpeed = 6f;

    private static readonly Dictionary<string, Leg[]> Scenes = new(System.StringComparer.Ordinal)
    {
        // Stand, run, stand, run back, stand facing back
        ["run_stop"] = new Leg[]
        {
            new(0.6f, null), new(1.6f, 0f), new(1.4f, null), new(0.8f, 180f), new(1.2f, null, 180f),
        },
        // Run with right-angle turns to either side, then stand
        ["turns"] = new Leg[]
        {
            new(0.4f, null), new(0.8f, 0f),
            new(0.6f, 90f), new(0.6f, 0f), new(0.6f, 270f), new(0.6f, 0f), new(1.0f, null),
        },
        // Run, reverse, run again, then stand
        ["reverse"] = new Leg[]
        {
            new(0.4f, null), new(0.9f, 0f), new(0.9f, 180f), new(0.9f, 0f), new(1.0f, null),
        },
        // Bare-arm run, then stand
        ["sword"] = new Leg[] { new(0.4f, null), new(2.4f, 0f), new(0.6f, null) },
        // Run, then swings while standing and turning
        ["combat"] = new Leg[]
        {
            new(0.4f, null), new(0.9f, 0f), new(0.8f, null, 180f, true),
            new(0.6f, 90f), new(0.8f, null, 270f, true), new(0.8f, null, 270f),
        },
    };

    /// <summary>
    /// One leg of a scene: run at a heading for some seconds, or stand facing a
    /// direction; a swing may start with it.
    /// </summary>
    private readonly record struct Leg(float Seconds, float? Deg, float FaceDeg = 0f, bool Swing = false);

    /// <summary>
    /// A foot counts as planted within 2 cm of the lowest height that foot reached over the whole
    /// scene.
    /// </summary>
    private const float PlantedM = 0.02f;
    private const int SkateSettleFrames = 15;
    private bool _skating;
    private int _locks;
}
