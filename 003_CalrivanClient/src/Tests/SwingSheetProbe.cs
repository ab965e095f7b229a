using System.Linq;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests
{
    /// <summary>
    /// Issue 4572: the player m1 swings were one switched pose staged in 70 ms —
    /// sword, axe, fist, and a bow drawn like a sword. Every one now plays the
    /// animation sheet's own clip along the stance's clip-set, by swing step.
    /// This plays each real sequence through the real routing (ClipPlan.ForSequence
    /// → StepPlan.Swing through PlayerRoot.Locomote) and checks the clip that showed:
    /// index → expected (the GC pose ids are load order — doctrine 37).
    /// </summary>
    public partial class SwingSheetProbe : Node3D
    {
        private PlayerView _body;

        /// <summary>
        /// Sequence step sent as the press at the heavy's release time, after step 1 has been held
        /// until then.
        /// </summary>
        private const int HeavyStep = 4;
        private const int TailMs = 400;        // mirrors ClientSession.ActionPoseMs

        private static readonly RuneBook Runes = new RuneBook(HgContent.Shipped.All<RuneDef>("runes"));

        // the chosen multiplier (1.0), the axe's 1.2 frame windows, and the heavy's
        // release off the ClientCombatVisual contract
        private const int HeavyReleaseMs = 900;
        private const int AxeReleaseMs = 1060;

        // name → { presses, release-when-held, two-handed, length ms, spell cast? }
        // presses are (at ms, sequence step). The combo runs at the server's own
        // cadence — recovery floor 10 ticks — so every press but the finisher lands
        // at exactly 200 ms.
        private static readonly System.Collections.Generic.Dictionary<string, Scene> Scenes =
            new System.Collections.Generic.Dictionary<string, Scene>(System.StringComparer.Ordinal)
        {
            ["sword_1"] = new Scene(
                new[] { (0, 1) }, 0, false,
                Recovery(0) + TailMs),
            ["combo"] = new Scene(
                new[] { (0, 1), (Recovery(0), 2), (Recovery(0) + Recovery(1), 3) }, 0, false,
                Recovery(0) + Recovery(1) + Recovery(2) + TailMs),
            ["heavy"] = new Scene(
                new[] { (0, 1), (HeavyReleaseMs, HeavyStep) }, HeavyReleaseMs, false,
                1900),
            ["axe"] = new Scene(
                new[] { (0, 1), (Chop(0), 2) }, 0, true,
                Chop(0) + Chop(1) + TailMs),
            ["axe_heavy"] = new Scene(
                new[] { (0, 1), (AxeReleaseMs, HeavyStep) }, AxeReleaseMs, true,
                2460),
            // spell casts: the rune's archetype drives RuneCasting's cast clip — the
            // GODOT sheet's one outgrown pose replaced by the source's own clip
            ["rune_thrust"] = Cast("base:rune_lunging_thrust", false, false),
            ["rune_whirl"] = Cast("base:rune_whirling_edge", false, false),
            ["rune_crack"] = Cast("base:rune_earthsplitter", true, false),
            ["rune_leap"] = Cast("base:rune_leaping_chop", true, false),
            ["rune_tumble"] = Cast("base:rune_tumbling_shot", false, true),
            ["rune_volley"] = Cast("base:rune_volley", false, true),
        };

        /// <summary>
        /// A cast has no presses. Its length is the rune's own clip time plus the tail, so the
        /// outgoing pose is still sampled after the clip ends.
        /// </summary>
        private static Scene Cast(string rune, bool twoHanded, bool bow)
            => new Scene(System.Array.Empty<(int, int)>(), 0, twoHanded,
                ClipPlan.RuneMs(Runes.Of(Calrivan.World.Ports.ContentId.Hash(rune))) + TailMs, rune, bow);

        /// <summary>
        /// Server ticks to milliseconds at 20 ms a tick. For example, 10 recovery ticks give a
        /// press 200 ms after the one before.
        /// </summary>
        private static int Recovery(int hit) => PlayerActions.RecoveryTicks(hit) * 20;
        private static int Chop(int hit) => PlayerActions.RecoveryTicks(hit) * 20;

        public bool Begin()
        {
            var kit = ActorKit.Load();
            // With no kit, _body stays null, and Play and Advance then do nothing.
            if (!kit.Available) return false;
            var host = new Node3D { Name = "Swinger" };
            AddChild(host);
            _body = new PlayerView(host, 9200, true, kit, Looks.Neutral) { SwayForced = true };
            return true;
        }

        public string Names => string.Join(",", Scenes.Keys);

        /// <summary>Presses the scene's call for and runs to its length, frame by frame.</summary>
        public float Play(string name, float faceDeg)
        {
            // Returns 0 for an unknown scene name, or when Begin has not succeeded.
            if (_body == null || !Scenes.TryGetValue(name, out var scene)) return 0f;
            _scene = scene;
            float rad = Godot.Mathf.DegToRad(faceDeg);
            // Maps the facing angle onto the yaw the view expects. For example, 0° gives π, 90°
            // gives π/2 and 180° gives 0.
            _yaw = Godot.Mathf.Atan2(Godot.Mathf.Sin(rad), -Godot.Mathf.Cos(rad));
            _ms = 0;
            _body.Root.PlayLocomotion(0);
            // 30 frames at 60 Hz is half a second with no press, no hold and no cast, so every
            // scene starts from the same settled stance.
            for (int i = 0; i < 30; i++) Step(1 / 60f, 0, 0, false);   // settle to the stance
            // Length in seconds. For example, sword_1 with a 200 ms recovery returns 0.6.
            return scene.LengthMs / 1000f;
        }

        /// <summary>One real frame: press the next combo step when due, hold it while
        /// the scene holds, let go exactly when the server would.</summary>
        public void Advance(float dt)
        {
            if (_body == null || _scene == null) return;
            int step = 0;
            // A press fires in the one frame whose [_ms, _ms + dt) window holds its time, so each
            // press lands exactly once. If two fall in the same frame, the later one wins.
            foreach (var (at, press) in _scene.Presses) if (at >= _ms && at < _ms + dt * 1000f) step = press;
            // Held is the tick count since the start, so 500 ms gives 25. It drops to 0 at
            // HoldUntilMs, which is the release. Scenes with HoldUntilMs 0 never hold.
            long held = _scene.HoldUntilMs > 0 && _ms < _scene.HoldUntilMs ? (long)(_ms / 20f) : 0;
            // Only the first frame carries the cast. Every later frame stages the cast with a null
            // rune.
            Step(dt, step, held, _ms == 0);
            _ms += dt * 1000f;
        }

        private void Step(float dt, int step, long held, bool cast)
        {
            // staging, not a bare Play — Root.Play pins every blend weight to zero,
            // which is exactly the sword-everywhere bug in a new coat
            if (_scene.Rune is null)
                _body.StageSwing(Vector3.Zero, _yaw, dt, step, held, _scene.TwoHanded);
            else
                _body.StageCast(Vector3.Zero, _yaw, dt,
                    cast ? Runes.Of(Calrivan.World.Ports.ContentId.Hash(_scene.Rune)) : null,
                    _scene.TwoHanded, _scene.Bow);
        }

        private float _yaw, _ms;
        private Scene _scene;

        private sealed record Scene(
            (int, int)[] Presses, int HoldUntilMs, bool TwoHanded, int LengthMs,
            string Rune = null, bool Bow = false);

        /// <summary>What the body is actually playing. Read it straight off
        /// PlayerView.StageClipText — a probe that fakes its own
        /// clip id passed four different player swings before the game parted
        /// them in practice.</summary>
        public string Shown => _body?.StageClipText ?? "";
    }
}
