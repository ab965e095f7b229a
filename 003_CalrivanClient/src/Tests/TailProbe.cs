using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Tests;

/// <summary>
/// Plays a body actor through the whole locomotion set and measures its tail chain on every step: the chain's length, and how
/// far the tail's tip sits from the chain's base along the actor's Z axis, as a range per clip.
/// </summary>
public partial class TailProbe : Node3D
{
    static readonly string[] Loco = { "idle", "walk", "prowl", "run", "gallop", "turn_l", "turn_r", "turn", "graze", "graze_walk" };
    const float StepSeconds = 1.0f / 30.0f;

    ActorKit? _kit;
    /// <summary>
    /// Loaded on first use and shared by every Check call. _ExitTree releases it only if some call
    /// loaded it.
    /// </summary>
    ActorKit Kit => _kit ??= ActorKit.Load();

    public override void _ExitTree() => _kit?.Release();

    /// <summary>Returns <c>len={chainLength} {locomotion}=min,max</c>, or <c>none</c> when the model has no skeleton or no chain.</summary>
    public string Check(string model)
    {
        var a = new CharacterActor { Name = model };
        AddChild(a);
        if (!a.Setup(Kit, model, null, Colors.White, 0f) || a.Skeleton is not { } skel)
            return "none";
        a.SetBoneNames(Kit.BonesFor(model));

        var clips = Kit.ClipsFor(model);
        // A model without a walk clip uses prowl as its ambient gait. Idle and the ambient clip
        // are then reached through the locomotion blend, not through Play.
        var ambient = clips.ContainsKey("walk") ? "walk" : "prowl";
        a.BuildTree(clips, "idle", ambient, System.Array.Empty<string>());

        var chain = Chain(a);
        if (chain.Count == 0)
            return "none";

        var outcomes = new List<string>();
        float length = 0;
        foreach (var clip in Loco)
        {
            if (!a.HasClip(clip))
                continue;
            // Idle and ambient belong to the blend built above, so they are picked by blend value:
            // 1 gives the ambient clip, 0 gives idle.
            if (clip == "idle" || clip == ambient)
            {
                a.PlayLocomotion(0);
                a.SetLocomotion(clip == ambient ? 1 : 0, 1);
            }
            else
            {
                a.Play(clip, 0);
            }
            var min = float.MaxValue;
            var max = float.MinValue;
            // The 0.001 slack keeps the final frame after float drift. For example, a 1 s clip
            // sampled every 1/30 s gives 31 samples, t = 0 through 1. At t = 0 the loop always
            // runs once, so min and max are always set.
            for (float t = 0; t <= a.ClipLength(clip) + 0.001f; t += StepSeconds)
            {
                a.Step(StepSeconds, StepSeconds);
                var pose = Measure(a, skel, chain);
                // Overwritten on every step, so the reported length comes from the last sample of
                // the last clip played. It stays 0 only if no listed clip exists.
                length = pose.Length;
                // How far the tip sits behind the chain's base along the actor's Z axis.
                var lag = pose.Base.Z - pose.Tip.Z;
                min = Mathf.Min(min, lag);
                max = Mathf.Max(max, lag);
            }
            outcomes.Add($"{clip}={min.ToString("F3", CultureInfo.InvariantCulture)},{max.ToString("F3", CultureInfo.InvariantCulture)}");
        }
        a.QueueFree();
        return $"len={length.ToString("F3", CultureInfo.InvariantCulture)} {string.Join(' ', outcomes)}";
    }

    /// <summary>The connected chain a body actor binds: tail1, tail2, ... until no further bone is found.</summary>
    static List<int> Chain(CharacterActor a)
    {
        var bones = new List<int>();
        for (int i = 1; ; i++)
        {
            var bone = a.FindBone($"tail{i}");
            if (bone < 0) break;
            bones.Add(bone);
        }
        return bones;
    }

    /// <summary>
    /// Measures <paramref name="chain"/> in the actor's local space. Length is the summed head-to-head distance from the root to
    /// the last bone, plus an estimate of the last bone's own length (the previous segment's, or 0.1 for a single bone), so the
    /// tip lies that far along the last bone's pose Y.
    /// </summary>
    static (Vector3 Base, Vector3 Tip, float Length) Measure(CharacterActor a, Skeleton3D skel, List<int> chain)
    {
        var to = skel.GlobalTransform;
        // Converts a bone head from skeleton space through the skeleton's global transform into
        // the actor's local space, so all readings share one frame.
        Vector3 Head(int bone) => a.ToLocal(to * skel.GetBoneGlobalPose(bone).Origin);

        var root = Head(chain[0]);
        float length = 0;
        for (int i = 1; i < chain.Count; i++)
            length += Head(chain[i]).DistanceTo(Head(chain[i - 1]));

        var last = skel.GetBoneGlobalPose(chain[^1]);
        float tail = chain.Count > 1 ? Head(chain[^1]).DistanceTo(Head(chain[^2])) : 0.1f;
        // Dividing by the Y basis length cancels bone scale. For example, with a scale of 2 and
        // tail 0.3 the pose offset is 0.15, which is 0.3 again in skeleton space.
        var tip = a.ToLocal(to * (last * new Vector3(0, tail / last.Basis.Y.Length(), 0)));
        return (root, tip, length + tail);
    }
}
