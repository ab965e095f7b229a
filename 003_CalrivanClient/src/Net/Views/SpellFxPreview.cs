using Godot;
using Calrivan.Client.World;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// A wizard with a staff casting at a dummy: two lone bolts, then a charged burst.
/// </summary>
public partial class SpellFxPreview : Node3D
{
    #region Staff maths
    /// <summary>When each lone bolt's cast begins, seconds.</summary>
    private static readonly float[] BoltStarts = { 0.6f, 1.8f };

    /// <summary>How long the charge must be held to reach each level, seconds.</summary>
    private static readonly float[] LevelAtS = { 0.4f, 0.8f, 1.2f };

    /// <summary>How long the whole show runs, seconds.</summary>
    public const float ShowSeconds = 7.2f;   // one full sequence: two lone bolts and one charged burst

    /// <summary>When the charge begins — after the two lone bolts.</summary>
    private const float ChargeStart = 3.0f;

    /// <summary>How long the charge is held, seconds.</summary>
    private const float HoldS = 1.9f;

    /// <summary>The distance the dummy stands off.</summary>
    public const float TargetM = 8f;

    /// <summary>How far short of the dummy the bolts aim, metres.</summary>
    private const float TargetFrontM = 0.3f;

    // The move the charged burst plays.
    private const int BurstMove = 5;

    /// <summary>The burst's level — the highest charge.</summary>
    private const int BurstLevel = 3;

    /// <summary>How wide the burst's splash spreads when it lands, metres.</summary>
    private const float BurstSplashM = 2.5f;

    /// <summary>
    /// Frames the mesh lags behind the keyed pose; the release is cued this
    /// many frames late.
    /// </summary>
    private const int PoseLagFrames = 1;

    /// <summary>The height of the wizard's chest, metres.</summary>
    private const float ChestM = 1.1f;
    #endregion

    private CharacterActor _actor;
    private Node3D _staff;
    private Vector3 _tipLocal;
    private float _t;
    private int _move;
    private bool _released;
    private int _level;

    /// <summary>How long the show runs, seconds.</summary>
    public float Seconds => ShowSeconds;

    /// <summary>How far the target stood from the wizard, metres.</summary>
    public float TargetDistance => TargetM;

    /// <summary>How many bolts the staff let loose — never more than one per cast.</summary>
    public int Releases { get; private set; }

    /// <summary>How many bolts were actually fired.</summary>
    public int BoltsFlown => _fx.BoltsFlown;

    /// <summary>How many impacts landed.</summary>
    public int Flashes => _fx.Flashes;

    /// <summary>How many bolts are still in the air.</summary>
    public int BoltsAlive => _fx.BoltsAlive;

    /// <summary>The nearest a release got to the wizard's chest, metres.</summary>
    public float NearestToChestM { get; private set; } = float.MaxValue;

    private readonly CombatFx _fx = new();
    private readonly SpellGlow _glow = new();

    /// <summary>How far the staff tip sits from the grip, metres.</summary>
    public float TipFromGripM => _tipLocal.Length();

    /// <summary>The cast under way: -1 until the first cast, then 0, 1, 2.</summary>
    private int _cast = -1;

    /// <summary>
    /// Build the wizard and the target.  Returns false when the caster or
    /// the staff cannot be loaded.
    /// </summary>
    public bool Build()
    {
        AddChild(_fx);
        AddChild(_glow);

        // The charge glow stays hidden until a charge begins.
        _glow.Visible = false;

        ActorKit kit = ActorKit.Load();
        CharacterLook look = CharacterLook.Of(Appearance.Default(0));

        // _actor is set before Setup, so a failed Setup leaves _staff null and _Process stays
        // idle.
        _actor = new CharacterActor { Name = "Caster" };
        AddChild(_actor);
        if (!_actor.Setup(kit, "human_" + look.Build, look.Slots, Colors.White, 0f))
            return false;

        // The gather clip joins the tree beside idle and run.
        _actor.BuildTree(kit.HumanClips, "idle", "run",
            new[] { "staff_gather" });
        _staff = _actor.LoadItem(kit, "staff");
        if (_staff == null)
            return false;

        _actor.Attach(_staff, "grip.R", Transform3D.Identity);
        _actor.Staff = true;

        // Yawed to face the dummy: +X in the scene is facing 0.
        _actor.Rotation = new Vector3(0f, 1.5707964f, 0f);

        // The target at eight metres, facing back down the string.
        Node3D dummy = kit.Instance("grey_wolf");
        if (dummy != null)
        {
            dummy.Position = new Vector3(TargetM, 0f, 0f);
            dummy.Rotation = new Vector3(0f, -1.5707964f, 0f);
            AddChild(dummy);
        }

        // Where the staff tip sits in the staff's own space.
        _tipLocal = StaffTip.Find(_staff) ?? Vector3.Zero;

        return true;
    }

    /// <summary>
    /// Leaving the scene shuts the shared world kit down.
    /// </summary>
    public override void _ExitTree()
    {
        Calrivan.Client.World.CozyKit.Shutdown();
    }

    public override void _Process(double delta)
    {
        // Nothing to animate until Build has succeeded.
        if (_actor == null || _staff == null)
            return;

        float dt = (float)delta;
        _t += dt;
        _actor.Step(dt * ClipTiming.Rate(_actor), dt, false);

        Cue();
        // Ticking after Cue moves a bolt fired this frame in the same frame.
        _fx.Tick(dt);
    }

    /// <summary>
    /// Play each cast's clip in turn, and let loose one bolt per cast at
    /// its release frame.
    /// </summary>
    private void Cue()
    {
        // Only the next cast is tested, so at most one cast starts per frame; after the charged
        // cast t0 is float.MaxValue and no fourth cast ever starts.
        int cast = _cast + 1;    // the next cast — 0, 1, or 2

        // Each lone bolt starts at its own time; the charged cast starts at
        // ChargeStart.
        float t0 = cast < BoltStarts.Length ? BoltStarts[cast]
                 : cast == BoltStarts.Length ? ChargeStart
                 : float.MaxValue;
        if (_t >= t0)
        {
            _cast = cast;
            // The charged cast opens on move 0's clip and turns into BurstMove only once the hold
            // ends.
            _move = cast < BoltStarts.Length ? cast : 0;
            _released = false;
            _level = 0;
            _actor.Play(PlayerView.StaffClipOf(_move));
        }

        if (_cast < 0)
            return;

        // The clip's frame, at 30 frames a second.
        bool charging = _cast == BoltStarts.Length;
        // Frame counts are fractional, e.g. StateTime 0.5 s gives frame 15.
        float at = _actor.StateTime * 30f;

        // While the charge is held, the gather clip stands on the frame the
        // hold has reached.
        float held = _t - ChargeStart;
        // The hold runs from 3.0 s to 4.9 s of the show.
        bool gathering = charging && held < HoldS;
        // Gathering takes over only once the opening clip reaches its cock frame, or keeps on if
        // already in the gather clip.
        if (gathering
            && (_actor.State == "staff_gather" || at >= PlayerView.StaffCockFrame(_move)))
        {
            if (_actor.State != "staff_gather")
                _actor.Play("staff_gather", 0.08f);
            // The hold is counted in 20 ms steps with integer division, e.g. 0.47 s gives 470 / 20
            // = 23.
            _actor.Seek("staff_gather",
                PlayerView.GatherFrame((long)(held * 1000) / 20) / 30f);
        }
        else if (charging && !gathering && _move != BurstMove)
        {
            // Turn now into the burst.
            _move = BurstMove;
            _actor.Play(PlayerView.StaffClipOf(_move));
            // StateTime still belongs to the gather clip this frame; zeroing it keeps the release
            // from firing against the old clip's time.
            at = 0;
        }

        Vector3 tip = _actor.PointOn(_staff, _tipLocal);
        if (gathering)
        {
            // The flare's level climbs from the measured thresholds as the hold goes on.
            int reached = held >= LevelAtS[2] ? 3 : held >= LevelAtS[1] ? 2 : held >= LevelAtS[0] ? 1 : 0;
            // Sparks and the ring fire once per level gained, with 6 + 5 × level sparks, e.g. 21
            // at level 3.
            if (reached > _level)
            {
                _fx.Spark(tip, StaffLook.Colours[reached], 6 + 5 * reached);
                _fx.Ring(_actor.GlobalPosition + new Vector3(0f, 0.15f, 0f), StaffLook.Colours[reached]);
            }
            _level = reached;
            _glow.Visible = true;
            _glow.Set(tip, StaffLook.GlowM[reached], StaffLook.Colours[reached],
                StaffLook.GlowEnergy[reached], StaffLook.GlowLight[reached], StaffLook.GlowGather[reached]);
        }
        else
        {
            // The glow is hidden at the burst and during lone bolts.
            _glow.Visible = false;
        }

        // The one release per cast.  While the charge is still held nothing
        // is let go, even as the mesh passes the clip's release frame.
        if (_released || gathering || at < PlayerView.StaffReleaseFrame(_move) + PoseLagFrames)
            return;

        // The release waits PoseLagFrames past the clip's release frame so the tip is read where
        // the mesh shows it, and _released keeps it to one per cast.
        _released = true;
        Releases++;

        // Measured from the tip to a point ChestM above the wizard's origin.
        NearestToChestM = Mathf.Min(NearestToChestM,
            tip.DistanceTo(_actor.GlobalPosition + Vector3.Up * ChestM));

        // A charged cast is the burst; a lone bolt is level 0.
        int level = charging ? _level : 0;
        // The burst takes the level reached when the hold ended; HoldS of 1.9 s exceeds the 1.2 s
        // threshold, so it is 3.
        BoltLook look = StaffLook.Bolts[level];

        // The tip flashes on release.
        _fx.Flare(tip, StaffLook.Colours[level], look.FlashM * 0.55f);

        // Aim a little short of the dummy.
        Vector3 to = new(TargetM - TargetFrontM, 0.9f, 0f);
        // Only a level 3 bolt splashes.
        _fx.Bolt(tip, to, StaffLook.Colours[level], look,
            level == 3 ? BurstSplashM : 0f);
    }
}
