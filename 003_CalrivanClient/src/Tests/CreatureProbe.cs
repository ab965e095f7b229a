using System.Collections.Generic;
using System.Globalization;
using Godot;
using Godot.Collections;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Village;

namespace Calrivan.Client.Tests;

/// <summary>Proof that a creature's rig holds together under the motion it will actually play,
/// without a server, a save and ten minutes of walking. One CharacterActor per creature, the
/// clips played the way lives play them, overlays driven bone by bone.</summary>
public partial class CreatureProbe : Node3D
{
    public override void _Process(double delta)
    {
        foreach (var actor in _actors) actor.Step((float)delta, (float)delta);
        // Deviation is measured only once both actors exist and each has reported a tip from at
        // least one skeleton update.
        if (_sprung is null || _plain is null || _relSprung is not { } a || _relPlain is not { } b) return;
        _lastDev = (a - b).Length();
        _maxDev = Mathf.Max(_maxDev, _lastDev);
        // One series entry per 15 frames, while _samples below counts every frame.
        if (_samples % 15 == 0) _series.Add(_lastDev);
        _samples++;
    }

    public override void _ExitTree() => _kit?.Release();

    ActorKit Kit => _kit ??= ActorKit.Load();

    /// <summary>A real creature actor: rig, materials, the right clip tree, last known parked.</summary>
    public Node3D Spawn(string model, bool spring)
    {
        var actor = new CharacterActor { Name = $"Creature{_actors.Count}" };
        AddChild(actor);
        if (!actor.Setup(Kit, model, null, Colors.White, 0f)) return null;
        actor.SetBoneNames(Kit.BonesFor(model));
        var clips = Kit.ClipsFor(model);
        // Falls back to "prowl" for creatures without a walk clip.
        actor.BuildTree(clips, "idle", clips.ContainsKey("walk") ? "walk" : "prowl", []);
        actor.SetTailSpring(spring);
        _actors.Add(actor);
        return actor;
    }

    /// <summary>Two of the same creature, one with the tail spring and one plain; each records
    /// its tail tip on every skeleton update.</summary>
    public Array<Node3D> SpringBegin(string model)
    {
        _sprung = Spawn(model, true) as CharacterActor;
        _plain = Spawn(model, false) as CharacterActor;
        _relSprung = _relPlain = null;
        _maxDev = _lastDev = 0;
        _samples = 0;
        _series.Clear();
        if (_sprung?.Skeleton is not { } sa || _plain?.Skeleton is not { } sb ||
            !_sprung.HasTailSpring) return null;
        var (s, p) = (_sprung, _plain);
        sa.SkeletonUpdated += () => { if (_sprung == s) _relSprung = Tip(s, sa); };
        sb.SkeletonUpdated += () => { if (_plain == p) _relPlain = Tip(p, sb); };
        return new Array<Node3D> { _sprung, _plain };
    }

    public string SpringResult() => string.Create(CultureInfo.InvariantCulture,
        $"max={_maxDev:F3} end={_lastDev:F3} samples={_samples} every15={string.Join(',', _series.ConvertAll(d => d.ToString("F2", CultureInfo.InvariantCulture)))}");

    /// <summary>The tip of the last tail bone, relative to the hip. Skeleton-relative, so it reads
    /// the same whether the creature is parked at the origin or standing on the terrain.</summary>
    static Vector3 Tip(CharacterActor actor, Skeleton3D skel)
    {
        var end = actor.FindBone("tail2");
        // Walks tail3, tail4 and so on until a lookup fails, so the last bone in an unbroken run
        // is the tip. If there is no tail3, the tip stays at tail2.
        for (var k = 3; actor.FindBone($"tail{k}") >= 0; k++) end = actor.FindBone($"tail{k}");
        var hip = skel.GetBoneGlobalPose(actor.FindBone("hips"));
        // Takes a point 0.1 along the bone's local Y, then moves it into hip space so that where
        // the creature stands cancels out.
        return hip.AffineInverse() * (skel.GetBoneGlobalPose(end) * new Vector3(0, 0.1f, 0));
    }

    // ── the cow tail ──────────────────────────────────────────────────────────
    //
    // The swat overlay is hung on the live Skeleton3D and the probe records where the tip lands.

    /// <summary>One cow, one swat. Nulls the tip before the first update so a stale sample can't skip it.</summary>
    public Node3D CowBegin(string model)
    {
        var node = Spawn(model, false);
        if (node is not CharacterActor actor || actor.Skeleton is not { } skel || actor.FindBone("tail3") < 0)
            return null;
        _cow?.SetVisible(false);
        _cow = actor;
        // Until the new cow's first update, CowResult reports nan rather than the previous cow's
        // numbers.
        _cowHead = _cowTip = null;
        skel.SkeletonUpdated += () =>
        {
            // Handlers on earlier cows stay subscribed, and this guard keeps them from overwriting
            // the current cow's sample.
            if (_cow != actor) return;
            // Bone poses are skeleton-space. Going through the skeleton's global transform and
            // then ToLocal gives actor-space points.
            var hip = skel.GlobalTransform;
            _cowHead = actor.ToLocal(hip * skel.GetBoneGlobalPose(actor.FindBone("tail1")).Origin);
            _cowTip = actor.ToLocal(hip * (skel.GetBoneGlobalPose(actor.FindBone("tail3")) * new Vector3(0, 0.3f, 0)));
        };
        return actor;
    }

    /// <summary>
    /// A side of zero clears the overlay with an empty list.
    /// </summary>
    public void CowSlap(float side) => _cow?.SetOverlay(side != 0 ? CowTail.Slap(side) : [], 1);

    /// <summary>
    /// Drop is positive when the tip hangs below the tail root.
    /// </summary>
    public string CowResult() => _cowHead is not { } head || _cowTip is not { } tip
        ? "drop=nan fwd=nan left=nan"
        : string.Create(CultureInfo.InvariantCulture, $"drop={head.Y - tip.Y:F3} fwd={tip.Z - head.Z:F3} left={tip.X - head.X:F3}");

    /// <summary>The whole behaviour, off the clock: swats over the given seconds of tending, and how
    /// far the tip travels down-tail.</summary>
    public static string CowSwats(float seconds)
    {
        var tail = new CowTail(3);
        int swats = 0;
        bool was = false;
        float span = 0;
        // Steps of 33 ms, about 30 Hz. Two seconds gives 61 steps, from 0 to 1980.
        for (long ms = 0; ms < (long)(seconds * 1000); ms += 33)
        {
            foreach (var (bone, rot) in tail.Pose(ms))
                if (bone == "tail3") span = Mathf.Max(span, Mathf.Abs(rot.Z));
            bool swatting = tail.Swatting(ms);
            // Counts rising edges, so one long swat counts once.
            if (swatting && !was) swats++;
            was = swatting;
        }
        return string.Create(CultureInfo.InvariantCulture, $"swats={swats} tip={span:F1}");
    }

    /// <summary>Whether a creature spawned with the tail spring actually took it.</summary>
    public bool SpringTaken(string model) => Spawn(model, true) is CharacterActor actor && actor.HasTailSpring;

    /// <summary>The feature end to end on the creature that carries it: the limping wolf, with the
    /// extras on and then off, and off is the control. Counts the shaking bouts and the peak hip
    /// roll, so a hurt wolf is recognisably hurt from across a field.</summary>
    public static string Shake(bool extras, float seconds)
    {
        // This flag is global. The previous value is put back once the loop ends.
        var was = CreatureExtras.On; CreatureExtras.On = extras;
        var life = new MonsterLife(7, MonsterMotion.Wolf);
        int bouts = 0; bool was2 = false; float peak = 0;
        var pose = new List<(string, Vector3)>();
        for (long ms = 0; ms < (long)(seconds * 1000); ms += 33)
        {
            life.Step(ms, 0.033f, 0, 0, free: true, attacking: false, watching: false, alive: true);
            if (life.Shaking && !was2) bouts++;
            was2 = life.Shaking;
            foreach (var (bone, rot) in life.With(pose, true))
                if (bone == "hips") peak = Mathf.Max(peak, Mathf.Abs(rot.Z));
        }
        CreatureExtras.On = was;
        return string.Create(CultureInfo.InvariantCulture, $"shakes={bouts} hips={peak:F2}");
    }

    CharacterActor _sprung, _plain;
    Vector3? _relSprung, _relPlain;
    float _maxDev, _lastDev;
    int _samples;
    readonly List<CharacterActor> _actors = [];
    readonly List<float> _series = [];
    CharacterActor _cow;
    Vector3? _cowHead, _cowTip;
    ActorKit _kit;
}
