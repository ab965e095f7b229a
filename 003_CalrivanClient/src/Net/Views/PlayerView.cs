using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Hud.Model;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// One player's body in the world: the character actor dressed in the player's look, what it
/// holds, and the one pass per frame that drives it - from the server's samples for everyone
/// else, from the prediction for the own body, or from a staged motion for the probes. Everything
/// it shows is read back through the members the world view's probes print.
/// </summary>
public sealed class PlayerView
{
    /// <summary>How much of a body the crowd budget lets the view draw.</summary>
    public enum Detail { Full, Reduced, Hidden }

    /// <summary>The walking speed the walk clip is authored at, metres per second.</summary>
    private const float WalkMps = WorldUnits.WalkSpeedMmPerTick * 50 / 1000f;
    private const float TurnRate = 14f;
    private const int TrailKeep = 8;
    private const float ReachM = 3f;
    private const float EmberEveryS = 0.1f;
    private const float GhostTint = 0.6f;

    private readonly ActorKit _kit;
    private readonly Label3D _name;
    private readonly Label3D _brand;
    private readonly List<Vector3> _trail = new();
    private readonly BodySway _sway = new();
    private readonly ShotStance _stance = new();
    private readonly WeaponImbue _imbue = new();
    private Node3D? _weapon;
    private string _weaponItem = "";
    private BowRig? _bow;
    private Vector3 _last;
    private bool _placed;
    private float _speed;
    private float _yaw;
    private int _swing;
    private string _clip = CharacterActor.Loco;
    private float _doorTo;
    private float _doorRate;
    private float _emberT;
    private (long Tick, string Outcome, string Timing)? _strike;
    private Detail _detail = Detail.Full;

    public PlayerView(Node3D parent, uint id, bool own, ActorKit kit, Appearance look)
    {
        Id = id;
        IsOwn = own;
        Look = look;
        _kit = kit;
        Root = new CharacterActor { Name = $"Player{id}" };
        parent.AddChild(Root);
        var dress = CharacterLook.Of(look);
        Ready = kit.Available && Root.Setup(kit, "human_" + dress.Build, dress.Slots, Colors.White, 0f);
        if (Ready)
        {
            Root.BuildTree(kit.HumanClips, Clips.Idle, Clips.Walk, ClipPlan.Timed, run: Clips.Run);
            Root.ShowParts("freckles", look.Freckles != 0);
            Hold("sword");
        }
        _name = new Label3D
        {
            Name = "Nickname", Visible = false, Position = new Vector3(0f, 2.1f, 0f), FontSize = 40, OutlineSize = 10,
            PixelSize = 0.005f, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true,
        };
        _brand = new Label3D
        {
            Name = "Brand", Visible = false, Text = "✦", Position = new Vector3(0f, 1.5f, 0f), FontSize = 64,
            PixelSize = 0.005f, Modulate = new Color(1f, 0.55f, 0.18f), Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
        };
        Root.AddChild(_name);
        Root.AddChild(_brand);
    }

    public CharacterActor Root { get; }
    public uint Id { get; }
    public bool IsOwn { get; }
    public Appearance Look { get; }

    /// <summary>Whether the actor was set up; a body that is not shows nothing.</summary>
    public bool Ready { get; }

    /// <summary>The yaw the body turns toward.</summary>
    public float TurnTarget { get; private set; }

    /// <summary>Metres between where the body is drawn and where its sample puts it.</summary>
    public float TravelGap { get; private set; }

    /// <summary>The positions kept of the body's recent travel.</summary>
    public int TrailPoints => _trail.Count;

    /// <summary>Seconds left of the one-shot the body plays; 0 in locomotion.</summary>
    public float GraceLeft => _clip == CharacterActor.Loco ? 0f : Mathf.Max(0f, Root.ClipLength(_clip) - Root.StateTime);

    /// <summary>The staff charge level shown, 0 without a charge.</summary>
    public int ChargeShown { get; private set; }

    /// <summary>Whether the charge ring stands under the body.</summary>
    public bool RingShown => ChargeShown > 0;

    /// <summary>The attunement the body shows.</summary>
    public DamageType AttunementShown { get; private set; }

    /// <summary>The rhythm the body shows.</summary>
    public int RhythmShown { get; private set; }

    /// <summary>Heavy swings the body has shown.</summary>
    public int HeavyShown { get; private set; }

    /// <summary>Own swings started with no live monster in reach.</summary>
    public int Whiffs { get; private set; }

    /// <summary>How far the upper body twists toward a drawn bow's aim, degrees.</summary>
    public float AimTwistDeg { get; private set; }

    /// <summary>The bearing a staff bolt is cast at, degrees; 0 outside a cast.</summary>
    public float BoltShownDeg { get; private set; }

    /// <summary>The ground marks under the body.</summary>
    public BodyMarks Marks { get; } = new();

    /// <summary>Whether the body stands in river water.</summary>
    public bool Wading { get; private set; }

    /// <summary>How much the ground slows the body's stride, 0 to 1.</summary>
    public float Trudge { get; private set; }

    /// <summary>How far the body has faded through a door, 0 (seen) to 1 (gone).</summary>
    public float DoorFade { get; private set; }

    public bool WispShown { get; private set; }
    public bool HasBrand { get; private set; }
    public bool MendGlowing { get; private set; }
    public int MendEmbers { get; private set; }
    public DamageType? ImbueShown { get; private set; }
    public bool ImbueMotes => _imbue.MotesOn;

    /// <summary>The food the body eats, empty when it eats none.</summary>
    public string FoodInHand { get; private set; } = "";

    /// <summary>Where the body turns to scratch a cow, when it does.</summary>
    public Vector3? ScratchAt { get; set; }

    /// <summary>Sway the body whatever it is: the probes' way to see another body sway like the own.</summary>
    public bool SwayForced { get; set; }

    /// <summary>Whether the own guard is up.</summary>
    public bool GuardUp { get; private set; }

    /// <summary>An own swing is in its contact window.</summary>
    public bool AwaitsContact => IsOwn && _swing != 0 && _clip != CharacterActor.Loco && !Root.ActionFinished;

    /// <summary>The own swing awaits contact on this monster: it stands within the swing's reach.</summary>
    public bool AwaitsContactOn(WolfView wolf) =>
        AwaitsContact && wolf.Root.GlobalPosition.DistanceTo(Root.GlobalPosition) <= ReachM;

    /// <summary>The sound of the own weapon's hit; null until the own gear is known.</summary>
    public string? WeaponHitSound { get; private set; }

    /// <summary>What the body plays, for the probes: the clip and its time.</summary>
    public string StageClipText => FormattableString.Invariant($"{Root.State}@{Root.StateTime:F2}");

    // ----- one frame ----------------------------------------------------------

    /// <summary>Another player, drawn from the server's sample.</summary>
    public void UpdateRemote(ViewFrame f, in RemoteSample s)
    {
        var at = f.OnGround(WorldSpace.ToScene(s.X, s.Y));
        TravelGap = _placed ? new Vector2(at.X - Root.Position.X, at.Z - Root.Position.Z).Length() : 0f;
        AttunementShown = s.Attunement;
        RhythmShown = s.Rhythm;
        var flags = s.Flags;
        var pose = new Pose((flags & EntityFlags.Down) != 0, (flags & EntityFlags.Dodging) != 0,
            (flags & EntityFlags.Guarding) != 0, flags & EntityFlags.SwingMask,
            (flags & EntityFlags.Bow) != 0 ? Weapon.Bow : Weapon.SwordAndShield, (s.Flags2 & EntityFlags2.Staff) != 0,
            (s.Flags2 & EntityFlags2.TwoHanded) != 0, (flags & EntityFlags.Drawing) != 0 ? WorldUnits.FullDrawTicks : 0, s.Work);
        FoodInHand = s.Work == (byte)WorkKind.Eat ? "food" : "";
        Body(f, at, ViewMath.YawOfOctant(s.Facing), f.Dt, pose, s.Aim);
        Marks.Update(f, s.X, s.Y, Root, rotWeakens: true, alive: !pose.Down, wading: Wading);
    }

    /// <summary>The own body, drawn from the prediction: it answers on the frame the player acts.</summary>
    public void UpdateOwn(ViewFrame f, GameClient client)
    {
        var p = client.Predicted;
        var a = client.PredictedActions;
        var at = f.OnGround(WorldSpace.ToScene(p.X, p.Y));
        TravelGap = 0f;
        var guarding = PlayerActions.Guarding(in a, client.NextTick);
        GuardUp = guarding;
        ChargeShown = StaffCharge.Level(in a, client.NextTick, client.PredictedRunes.Focus);
        FoodInHand = client.EatingFood?.Id ?? "";
        WeaponHitSound = !client.HasGear ? null
            : a.Weapon == Weapon.Bow ? Sfx.HitArrow
            : a.Staff ? Sfx.HitStaff
            : a.TwoHanded ? Sfx.HitAxe
            : Sfx.HitSword;
        var pose = new Pose(client.OwnDown, p.DodgeUntil > client.NextTick, guarding, a.ComboStep, a.Weapon,
            a.Staff, a.TwoHanded, a.Drawing ? (int)(client.NextTick - a.DrawStart) : 0, 0);
        var yaw = f.OwnAimX != 0 || f.OwnAimY != 0 ? ViewMath.YawOf(f.OwnAimX, f.OwnAimY) : _yaw;
        Body(f, at, yaw, f.Dt, pose, 0);
        Marks.Update(f, p.X, p.Y, Root, rotWeakens: true, alive: !pose.Down, wading: Wading);
        if (_strike is { } strike && client.ServerTimeEstimate(f.NowMs) / 20 >= strike.Tick)
        {
            // The awaited strike has landed: its predicted outcome and the press's timing float up.
            _strike = null;
            f.Fx.Text(Root.GlobalPosition + new Vector3(0f, 2.3f, 0f),
                f.Text(strike.Outcome) + (strike.Timing.Length > 0 ? " " + strike.Timing : ""), Colors.White);
        }
    }

    /// <summary>A monster's strike the own body waits on, with the outcome the presses predict.</summary>
    public void AwaitStrike(ViewFrame f, long strikeTick, string outcome, string timing) =>
        _strike = (strikeTick, outcome, timing);

    /// <summary>The probes' staging: a body driven by a scripted sample and sampler instead of a client.</summary>
    public void StageRemote(Vector3 at, float yaw, long ms, float dt, in RemoteSample row, GaitClock.Sampler sample)
    {
        AttunementShown = row.Attunement;
        RhythmShown = row.Rhythm;
        var flags = row.Flags;
        var pose = new Pose((flags & EntityFlags.Down) != 0, (flags & EntityFlags.Dodging) != 0,
            (flags & EntityFlags.Guarding) != 0, flags & EntityFlags.SwingMask, Weapon.SwordAndShield, false, false, 0, row.Work);
        Body(null, at, yaw, dt, pose, row.Aim);
    }

    /// <summary>The probes' staging: plain motion, with a swing on the frame one is due.</summary>
    public void StageMotion(Vector3 at, float yaw, float dt, bool swingDue) =>
        Body(null, at, yaw, dt, new Pose(false, false, false, swingDue ? (_swing % 3) + 1 : _swing, Weapon.SwordAndShield,
            false, false, 0, 0), 0);

    /// <summary>The probes' staging: one swing step held in place, a staff hold drawn while <paramref name="held"/>.</summary>
    public void StageSwing(Vector3 at, float yaw, float dt, int step, long held, bool twoHanded) =>
        Body(null, at, yaw, dt, new Pose(false, false, false, step, Weapon.SwordAndShield, false, twoHanded, (int)held, 0), 0);

    /// <summary>The probes' staging: a rune cast on the frame it is given, locomotion otherwise.</summary>
    public void StageCast(Vector3 at, float yaw, float dt, RuneDef? rune, bool twoHanded, bool bow)
    {
        if (rune is not null && RuneClip(rune) is { } clip && Root.HasClip(clip))
        {
            Root.Play(clip);
            _clip = clip;
        }
        Body(null, at, yaw, dt, new Pose(false, false, false, 0, bow ? Weapon.Bow : Weapon.SwordAndShield, false,
            twoHanded, 0, 0), 0);
    }

    /// <summary>The dungeon graybox's staging: a body standing in a surface's look.</summary>
    public void Stage(SurfaceStage.BodyLook look) =>
        Root.StageSurfaceLook(look == SurfaceStage.BodyLook.Tar, look == SurfaceStage.BodyLook.Wet,
            look == SurfaceStage.BodyLook.Rot, look == SurfaceStage.BodyLook.Burning);

    private readonly record struct Pose(bool Down, bool Dodging, bool Guard, int Swing, Weapon Weapon, bool Staff,
        bool TwoHanded, int DrawTicks, byte Work);

    /// <summary>The one drive every path shares: place, turn, hold, pick the clip, sway and step.</summary>
    private void Body(ViewFrame? f, Vector3 at, float yaw, float dt, in Pose pose, byte aim)
    {
        Root.Position = at;
        var moved = _placed ? new Vector2(at.X - _last.X, at.Z - _last.Z) : Vector2.Zero;
        _speed = Mathf.Lerp(_speed, dt > 0f ? moved.Length() / dt : 0f, ViewMath.Damp(10f, dt));
        _last = at;
        if (moved.LengthSquared() > 0.0001f)
        {
            _trail.Add(at);
            if (_trail.Count > TrailKeep) _trail.RemoveAt(0);
        }
        else if (_trail.Count > 0 && _speed < 0.05f) _trail.RemoveAt(0);

        if (ScratchAt is { } cow) yaw = Mathf.Atan2(cow.X - at.X, cow.Z - at.Z);
        TurnTarget = yaw;
        _yaw = _placed ? ViewMath.TurnTowards(_yaw, yaw, TurnRate, dt) : yaw;
        _placed = true;
        Root.Rotation = new Vector3(0f, _yaw, 0f);

        Wield(pose);
        var clip = ClipOf(pose);
        if (pose.Swing != _swing && pose.Swing != 0)
        {
            // A new swing restarts its clip even when it repeats the last one.
            if (pose.Swing == 4) HeavyShown++;
            if (IsOwn && f is not null && !MonsterInReach(f)) Whiffs++;
            Root.Play(clip);
            _clip = clip;
        }
        else if (clip != _clip)
        {
            if (clip == CharacterActor.Loco) Root.PlayLocomotion();
            else Root.Play(clip);
            _clip = clip;
        }
        _swing = pose.Swing;
        if (_clip == CharacterActor.Loco)
            Root.SetLocomotion(LocoBlend(_speed * (1f - 0.5f * Trudge)), Mathf.Max(_speed, 0.1f) / WalkMps);
        BoltShownDeg = pose.Staff && pose.Swing != 0 ? aim * 360f / 256f : 0f;

        var bowDrawn = pose.Weapon == Weapon.Bow && pose.DrawTicks > 0;
        _bow?.Update(pose.Weapon == Weapon.Bow, bowDrawn, BowRig.Fraction(Math.Min(pose.DrawTicks, WorldUnits.FullDrawTicks)));
        _stance.Target(bowDrawn, _yaw, pose.DrawTicks * 20 / 1000f, _yaw, _speed, dt);
        AimTwistDeg = Mathf.RadToDeg(_stance.Twist(_yaw));

        if (IsOwn || SwayForced)
        {
            _sway.Step(_yaw, dt > 0f ? moved / dt : Vector2.Zero, dt, 1f, 1f, PlayerSwayTab.Tune);
            Root.SetSway(_sway.Pose);
        }
        else Root.SetSway(null);

        if (f is not null)
        {
            Wading = f.Water.Wade(at.X, at.Z) > 0.05f;
            Trudge = Mathf.MoveToward(Trudge, Wading || Marks.OnTar ? 1f : 0f, dt * 4f);
        }
        DoorStep(dt);
        Root.Step(f is null ? dt : f.AnimDtOf(IsOwn ? HeldBody.Own : HeldBody.Other, Id), dt);
    }

    private static bool MonsterInReach(ViewFrame f)
    {
        foreach (var w in f.Wolves)
            if (w.Alive && IntGeometry.DistSq(w.SampleX, w.SampleY, f.OwnX, f.OwnY) <= (long)(ReachM * 1000) * (long)(ReachM * 1000))
                return true;
        return false;
    }

    /// <summary>Swaps what the hands hold to the pose's weapon.</summary>
    private void Wield(in Pose pose)
    {
        Root.Staff = pose.Staff;
        Root.TwoHanded = pose.TwoHanded;
        if (pose.Weapon == Weapon.Bow)
        {
            _bow ??= Ready ? new BowRig(Root, _kit, IsOwn) : null;
            if (_weapon is not null) _weapon.Visible = false;
            return;
        }
        Hold(pose.Staff ? "staff" : pose.TwoHanded ? "greataxe" : "sword");
    }

    private void Hold(string item)
    {
        if (_weaponItem == item && _weapon is not null)
        {
            _weapon.Visible = true;
            return;
        }
        if (_weapon is not null) ViewMath.Retire(_weapon);
        _weaponItem = item;
        _weapon = Root.LoadItem(_kit, item);
        if (_weapon is not null) Root.Attach(_weapon, "grip.R", Transform3D.Identity);
    }

    /// <summary>The clip a pose plays; locomotion when it plays none.</summary>
    private string ClipOf(in Pose pose)
    {
        string clip;
        if (pose.Down) clip = Clips.Death;
        else if (pose.Dodging) clip = Clips.DodgeRoll;
        else if (pose.Swing != 0)
            clip = pose.Staff ? StaffClipOf(Math.Max(0, pose.Swing - 1))
                : pose.Swing == 5 ? Clips.ShoulderBash
                : pose.TwoHanded ? pose.Swing == 4 ? Clips.GreataxeHeavy : "greataxe_" + Math.Min(pose.Swing, 3)
                : pose.Swing == 4 ? Clips.SwordHeavy : "sword_" + Math.Min(pose.Swing, 3);
        else if (pose.Guard) clip = pose.TwoHanded ? Clips.BlockGreataxe : Clips.Block;
        else if (pose.Weapon == Weapon.Bow && pose.DrawTicks > 0) clip = Clips.BowShoot;
        else clip = (WorkKind)pose.Work switch
        {
            WorkKind.Chop or WorkKind.Mine => Clips.Chop,
            WorkKind.Forage or WorkKind.Kindle => Clips.Forage,
            WorkKind.Craft => Clips.CraftBench,
            WorkKind.Cook => Clips.CookStir,
            WorkKind.Eat => Clips.Eat,
            WorkKind.Fish => Clips.FishWait,
            _ => CharacterActor.Loco,
        };
        return clip == CharacterActor.Loco || Root.HasClip(clip) ? clip : CharacterActor.Loco;
    }

    private static string? RuneClip(RuneDef rune)
    {
        foreach (var (id, clip) in ClipPlan.RuneClips)
            if (ContentId.Hash(id) == rune.Hash) return clip;
        return null;
    }

    // ----- what the crowd and the session set ---------------------------------

    public void SetDetail(Detail level)
    {
        _detail = level;
        Root.Visible = level != Detail.Hidden && DoorFade < 0.99f;
        Root.SetShadows(level == Detail.Full);
    }

    public void SetNickname(string? name)
    {
        _name.Visible = !string.IsNullOrEmpty(name);
        _name.Text = name ?? "";
    }

    /// <summary>A body this player has chosen to leave as a wisp is drawn pale.</summary>
    public void SetWisp(bool wisp)
    {
        if (wisp == WispShown) return;
        WispShown = wisp;
        Root.SetTint(new Color(0.75f, 0.85f, 1f), wisp ? GhostTint : 0f);
    }

    public void SetBrand(bool brand)
    {
        HasBrand = brand;
        _brand.Visible = brand;
    }

    /// <summary>The body's rune read: its mend's glow and embers, and its weapon's imbue.</summary>
    public void RuneFrame(ViewFrame f, RuneEventFeed? feed, byte work)
    {
        if (feed is null) return;
        MendGlowing = feed.MendLeftMs(Id, f.NowMs) > 0 || work == (byte)WorkKind.Rune && MendGlowing;
        Root.SetGlow(MendGlowing ? 1f : 0f);
        if (MendGlowing && (_emberT += f.Dt) >= EmberEveryS)
        {
            _emberT -= EmberEveryS;
            MendEmbers++;
            f.Fx.Spark(Root.GlobalPosition + new Vector3(0f, 1f, 0f), CastFx.ColourOf(DamageType.Physical), 2);
        }
        var (imbue, _) = feed.ImbueOf(Id, f.NowMs, f.Client.RuneDefs);
        var kind = imbue?.DamageType;
        if (kind != ImbueShown)
        {
            ImbueShown = kind;
            if (kind is { } k && (_weapon ?? _bow?.Bow) is { } held) _imbue.Put(held, k, _bow);
            else _imbue.Clear(_bow);
        }
        if (ImbueShown is not null) _imbue.Glow(f.NowMs, Id);
    }

    /// <summary>A body crossing a door fades out on the way in and back on arrival.</summary>
    public void DoorFrame(byte warp, bool nearDoor, float arriveSeconds, float dt)
    {
        if (warp == 0 || !nearDoor) return;
        // Toward the trial the body goes; from it, it comes back.
        _doorTo = warp == 1 ? 1f : 0f;
        _doorRate = 1f / Mathf.Max(arriveSeconds, 0.01f);
    }

    /// <summary>The server's door fade: the body fades out over its ticks.</summary>
    public void DoorOut(float seconds)
    {
        _doorTo = 1f;
        _doorRate = 1f / Mathf.Max(seconds, 0.01f);
    }

    private void DoorStep(float dt)
    {
        if (DoorFade == _doorTo) return;
        DoorFade = Mathf.MoveToward(DoorFade, _doorTo, _doorRate * dt);
        Root.SetTint(Colors.Black, DoorFade);
        Root.Visible = _detail != Detail.Hidden && DoorFade < 0.99f;
        // Once faded out, the next door the body uses brings it back in.
        if (DoorFade >= 1f) _doorTo = 0f;
    }

    /// <summary>The equipped slots as the screen names them: "head=...,feet=...".</summary>
    public string WornText()
    {
        var parts = new List<string>();
        foreach (var (slot, piece) in Root.Worn) parts.Add(slot + "=" + piece);
        parts.Sort(StringComparer.Ordinal);
        return string.Join(",", parts);
    }

    // ----- the warm-up --------------------------------------------------------

    /// <summary>Stands the own body at the warm-up point, or back where it was with null.</summary>
    public void WarmOwn(Vector3? at)
    {
        if (at is { } point) Root.Position = point;
        else Root.Position = _last;
    }

    /// <summary>Builds the bow once so its materials compile, then warms its copies under <paramref name="parent"/>.</summary>
    public void WarmBow(Node3D parent)
    {
        _bow ??= Ready ? new BowRig(Root, _kit, IsOwn) : null;
        _bow?.WarmCopies(parent);
    }

    // ----- shared reads -------------------------------------------------------

    /// <summary>The idle-to-walk blend for a speed in metres per second.</summary>
    public static float LocoBlend(float speed) => Mathf.Clamp(speed / WalkMps, 0f, 1f);

    /// <summary>The clip of a staff row: a lone bolt's index, the flare, or 3 + a charged release's.</summary>
    public static string StaffClipOf(int move) => move switch
    {
        0 => Clips.StaffBolt1,
        1 => Clips.StaffBolt2,
        2 => Clips.StaffFlare,
        3 => Clips.StaffRelease1,
        4 => Clips.StaffRelease2,
        _ => Clips.StaffRelease3,
    };

    /// <summary>The frame a staff clip is cocked at: where the gather may take over.</summary>
    public static float StaffCockFrame(int move) =>
        ActorKit.Load().HumanClips.TryGetValue(StaffClipOf(move), out var m) && m.DrawFrom >= 0 ? m.DrawFrom : ClipPlan.GatherHoldFrame;

    /// <summary>The frame a staff clip lets its bolt go at.</summary>
    public static float StaffReleaseFrame(int move) =>
        ActorKit.Load().HumanClips.TryGetValue(StaffClipOf(move), out var m) && m.Contact >= 0 ? m.Contact : ClipPlan.GatherHoldFrame;

    /// <summary>The gather's frame after a hold of <paramref name="heldTicks"/>: it climbs at 30 frames a second,
    /// then holds on <see cref="ClipPlan.GatherHoldFrame"/>.</summary>
    public static float GatherFrame(long heldTicks) =>
        Mathf.Min(heldTicks * 20 / 1000f * ClipPlan.Fps, ClipPlan.GatherHoldFrame);
}
