using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Net.Views;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>
/// The character panel's <b>paper doll</b>: the runtime's <c>CharacterActor</c>
/// standing in a second <c>World3D</c> and shot by one small, fixed camera, so a
/// layer of armour is a piece of mesh worn over another rather than a swap of
/// baked maps.
/// </summary>
public partial class DollView : Control
{
    private readonly SubViewportContainer _frame;
    private SubViewport? _viewport;
    private CharacterActor? _actor;
    private readonly Func<Appearance?> _look;
    private readonly Label _fallback;

    // What the actor is standing in right now.  The panel hides and shows a lot
    // and the parts come off a file set, so a rebuild has to be asked for,
    // against what is here already.
    private Appearance? _shown;
    /// <summary>
    /// Marker written into every slot after a build, so the first Dress re-applies each slot
    /// instead of skipping it as unchanged.
    /// </summary>
    private const string Undressed = "<undressed>";
    /// <summary>
    /// The piece last applied per doll slot, 0 to 5. Dress compares against it so Equip and Unequip
    /// run only on a change.
    /// </summary>
    private readonly string[] _pieces = new string[6];
    private BowRig? _bow;
    private Node3D? _greataxe;
    private Node3D? _staff;

    /// <summary>The worn item id for each doll slot, by slot index.</summary>
    public Func<int, string?>? WornId { get; set; }

    /// <summary>Which in-game hand a front would ask for, right now (an intent, see <see cref="DollHand"/>).</summary>
    public Func<DollHand?>? Hand { get; set; }
    private DollHand _shownHand;

    /// <summary>
    /// The yaw the doll shows, in degrees.  Exposed for the screenshot path.
    /// </summary>
    public const float DollYaw = 20f;

    /// <summary>
    /// Static, so every DollView shares one kit and it is loaded once per process.
    /// </summary>
    private static ActorKit? _kit;

    /// <summary>
    /// Used when the look source gives null, so a visible panel still shows a body.
    /// </summary>
    private static readonly Appearance DefaultLook = new Appearance(1, 1, 0, 3, 0, "");

    /// <summary>The look the doll is holding right now, <c>null</c> until one has been built.</summary>
    public Appearance? Shown => _actor is null ? null : _shown;

    public DollView(Func<Appearance?> look, string fallbackText)
    {
        _look = look;
        Name = "DollView";
        // Ignore here and on the frame lets clicks pass through to the controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;

        _frame = new SubViewportContainer { Name = "DollFrame", Stretch = true,
            MouseFilter = MouseFilterEnum.Ignore };
        _frame.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_frame);

        _fallback = new Label { Text = fallbackText, ThemeTypeVariation = "LabelMuted",
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _fallback.SetAnchorsPreset(LayoutPreset.FullRect);
        // Added after the frame so it draws over it. It stays up until a build completes.
        AddChild(_fallback);
    }

    /// <summary>
    /// The doll's yaw re-applied and its springs settled, for a screenshot.
    /// </summary>
    public void ResetPose()
    {
        if (_actor is null)
        {
            return;
        }

        _actor.RotationDegrees = new Vector3(0, DollYaw, 0);
        _actor.ResetSprings();
    }

    /// <summary>
    /// A short description of what the doll is showing, for the screenshot state file:
    /// the worn pieces and what the hand holds.
    /// </summary>
    public string StateText()
    {
        if (_actor is null)
        {
            return "";
        }

        // The bow takes precedence over the greataxe and staff. "sword" is the fallback name
        // whatever is loaded.
        string stick = _bow?.Available == true && _shownHand.Bow ? "bow"
            : _greataxe is { Visible: true } ? "greataxe"
            : _staff is { Visible: true } ? "staff" : "sword";
        // An ordinally sorted set gives a stable order and drops repeats, so state files from
        // separate runs compare equal.
        return $"pieces={string.Join(",", new SortedSet<string>(_actor.Worn.Values, StringComparer.Ordinal))} "
            + $"hand={stick}";
    }

    public override void _Process(double delta)
    {
        // A hidden panel only keeps its body current. No animation step runs.
        if (!IsVisibleInTree())
        {
            BuildHidden();
            return;
        }

        Appearance look = _look() ?? DefaultLook;
        // Rebuild only when the look differs from the last one built, or when no actor stands.
        if (_actor is null || _shown != look)
        {
            Build(look);
        }

        if (_actor is null || _kit is null)
        {
            return;
        }

        Dress(_kit, CharacterLook.Of(look).Build);
        _actor.Step((float)delta, (float)delta, false);
    }

    /// <summary>
    /// A panel that is not on screen still follows its look, so the doll shown at the
    /// moment it appears is already the body the inventory holds.
    /// </summary>
    private void BuildHidden()
    {
        Appearance? look = _look();
        // A null look here does not fall back to DefaultLook, so the last built doll is kept.
        if (look is not null && look != _shown)
        {
            Build(look.Value);
            if (_actor is not null && _kit is not null)
            {
                Dress(_kit, CharacterLook.Of(look.Value).Build);
            }
        }
    }

    /// <summary>
    /// The doll's costume: each worn piece from <see cref="WornId"/>, and the hand the
    /// body is holding from <see cref="Hand"/> -- an intent, not an animation lookup.
    /// </summary>
    private void Dress(ActorKit kit, string build)
    {
        if (WornId is not null)
        {
            for (int index = 0; index < 6; index++)
            {
                string? piece = WornLooks.PieceFor(index, WornId(index), kit.Gear.Items);
                if (piece == _pieces[index])
                {
                    continue;
                }

                // Null is stored too, so an emptied slot is not unequipped again every frame.
                _pieces[index] = piece!;
                if (piece is not null)
                {
                    _actor!.Equip(kit, build, piece);
                }
                else
                {
                    _actor!.Unequip(WornLooks.SlotNames[index]);
                }
            }
        }

        // With no Hand source the default intent is all false, leaving the sword and shield.
        DollHand hand = Hand?.Invoke() ?? default;
        _shownHand = hand;
        _bow?.Update(hand.Bow, false, 0f);

        // A bow intent suppresses both, and a model that failed to load is never shown.
        bool greataxe = hand.TwoHanded && !hand.Bow && _greataxe is not null;
        bool staff = hand.Staff && !hand.Bow && _staff is not null;
        _actor!.TwoHanded = greataxe;
        _actor.Staff = staff;
        if (_greataxe is not null)
        {
            _greataxe.Visible = greataxe;
        }

        if (_staff is not null)
        {
            _staff.Visible = staff;
        }

        // The greataxe or staff takes the hands, so the sword and shield are hidden.
        if (greataxe || staff)
        {
            if (_actor.Items.TryGetValue("sword", out Node3D? sword))
            {
                sword.Visible = false;
            }

            if (_actor.Items.TryGetValue("shield", out Node3D? off))
            {
                off.Visible = false;
            }
        }
    }

    /// <summary>
    /// Reads the actor kit once and keeps it -- the same one every view shares.
    /// </summary>
    private static ActorKit LoadKit() => _kit ??= ActorKit.Load();

    /// <summary>
    /// Reads the actor kit before a panel is asked for, so its first open is not the one
    /// that pays for the load.  Safe to call any time after startup.
    /// </summary>
    public static void Warm() => LoadKit();

    private void Build(Appearance look)
    {
        _shown = look;
        ActorKit kit = LoadKit();
        // Without human clips no body can be built. _shown is already set and the fallback label
        // stays.
        if (kit.HumanClips.Count == 0)
        {
            return;
        }

        // The viewport, lights and camera are made once. Later rebuilds replace only the actor.
        if (_viewport is null)
        {
            // OwnWorld3D keeps the doll and its lights apart from the game world. The transparent
            // background lets the panel show through.
            _viewport = new SubViewport { Name = "Doll", OwnWorld3D = true,
                TransparentBg = true, Msaa3D = Viewport.Msaa.Msaa4X };
            _frame.AddChild(_viewport);

            // Warm daylight key plus a warm ambient, so the doll reads as standing
            // in light rather than pasted over the panel; the background stays
            // clear so it shows the scrim behind.
            Godot.Environment environment = new()
            {
                BackgroundMode = Godot.Environment.BGMode.ClearColor,
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(1.0f, 0.93f, 0.82f),
                AmbientLightEnergy = 0.55f,
            };
            _viewport.AddChild(new WorldEnvironment { Environment = environment });
            _viewport.AddChild(new DirectionalLight3D
            {
                LightColor = new Color(1.0f, 0.90f, 0.76f), LightEnergy = 1.30f,
                RotationDegrees = new Vector3(-35, 30, 0),
            });

            // Tight fov: the body with a sword and shield fills the frame instead
            // of floating small in it.
            Camera3D camera = new() { Fov = 24f, Current = true,
                CullMask = 1048575u };
            _viewport.AddChild(camera);
            // Placed after AddChild, because the look-at works on the global transform, which
            // needs the node in the tree. The camera sits 5.8 in front, aimed slightly down at
            // chest height.
            camera.LookAtFromPosition(new Vector3(0, 1.05f, 5.8f), new Vector3(0, 0.88f, 0),
                Vector3.Up);
        }

        // QueueFree defers the free to the end of the frame.
        _actor?.QueueFree();
        _actor = new CharacterActor { Name = "DollActor" };
        _viewport.AddChild(_actor);

        // Body and head from the toon's own look.
        CharacterLook look_padded = CharacterLook.Of(look);
        // On failure the actor is dropped and the fallback label stays visible.
        if (!_actor.Setup(kit, "human_" + look_padded.Build, look_padded.Slots, Colors.White,
                0f))
        {
            _actor.QueueFree();
            _actor = null;
            return;
        }

        _actor.BuildTree(kit.HumanClips, "idle", "run", Array.Empty<string>());

        // The default loadout: the gear crate's own sword and shield in the
        // runtime's own hand bones.
        Node3D? sword = _actor.LoadItem(kit, "sword");
        if (sword is not null)
        {
            _actor.Attach(sword, "grip.R", Transform3D.Identity);
        }

        Node3D? shield = _actor.LoadItem(kit, "shield");
        if (shield is not null)
        {
            _actor.Attach(shield, "shield.L", Transform3D.Identity);
        }

        // The greataxe: hidden until the hand goes two-handed.
        _greataxe = _actor.LoadItem(kit, "greataxe");
        if (_greataxe is not null)
        {
            // The greataxe and staff share grip.R with the sword. Visibility alone decides which
            // one shows.
            _actor.Attach(_greataxe, "grip.R", Transform3D.Identity);
            _greataxe.Visible = false;
        }

        // The staff: the same hand, hidden until held.
        _staff = _actor.LoadItem(kit, "staff");
        if (_staff is not null)
        {
            _actor.Attach(_staff, "grip.R", Transform3D.Identity);
            _staff.Visible = false;
        }

        // A new rig for each actor, since the old one was built against the freed actor.
        _bow = new BowRig(_actor, kit, false);

        // Freckles only where the look has them.
        _actor.ShowParts("freckles", look.Freckles != 0);

        // Forces the next Dress to re-apply every slot onto the fresh actor.
        Array.Fill(_pieces, Undressed);
        _actor.RotationDegrees = new Vector3(0, DollYaw, 0);
        // Hidden only here, once every step of the build has succeeded.
        _fallback.Visible = false;
    }
}
