using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Views;

// `LootDropView` renders loot grants as dropped loot: a small glowing token
// arcs out from the kill spot, rests where it lands, then flies to the player
// it was granted to - or fades once its pile is gone from the server.
public sealed partial class LootDropView : Node3D
{
    // `sound` is a provider, not an `IWorldSfx` captured once. It is resolved
    // on every use, so a swapped sink is heard without rebuilding the view.
    public LootDropView(LootLook look, Func<IWorldSfx> sound)
    {
        _look = look;
        _sound = sound;
        Name = "LootDropView";
    }

    // The clips played when a drop lands and when it reaches the player.
    public const string DropSound = "loot_drop";

    public const string PickUpSound = "item_pickup";

    private const float FadeSeconds = 0.3f;

    private readonly LootLook _look;
    private readonly Func<IWorldSfx> _sound;
    private int _pickedUp;
    private int _landed;
    private readonly TimedFx<Drop> _drops = new();
    private readonly HashSet<uint> _pilesNow = new();
    /// <summary>
    /// One slot per grade, indexed by `(int)grade`, in the order `Probe` reports them: common,
    /// fine, masterwork.
    /// </summary>
    private readonly int[] _byGrade = new int[3];

    // One piece of granted loot. Spawns at `from`, grade-tinted, and carries
    // the item's NAME as a label that shows once it has landed.
    public void Spawn(
        Vector3 from, Vector3 land, LootGrade grade,
        string name, bool toPlayer, uint pile, uint def, int row = 0
    )
    {
        ( Node3D root, Label3D label,
          StandardMaterial3D material, OmniLight3D glow ) = Build(_look, grade, name, row);

        // The suffix counts earlier spawns and `Clear` never resets it, so names keep rising:
        // after two common and one fine drop the next is "Drop3".
        root.Name = $"Drop{_byGrade[0] + _byGrade[1] + _byGrade[2]}";
        AddChild(root);
        root.Position = from;

        _drops.Add(new Drop
        {
            Root = root,
            Name = label,
            Material = material,
            Glow = glow,
            From = from,
            Land = land,
            ToPlayer = toPlayer,
            Pile = pile,
            Def = def,
            Grade = grade,
        });
        _byGrade[(int)grade]++;
    }

    // The look of one drop, separate from the timing that animates it. A
    // grade with a glow also gets a light; one without carries no light at
    // all, so a wall of loot does not become a wall of light.
    public static ( Node3D root, Label3D label,
                    StandardMaterial3D material, OmniLight3D glow ) Build(
        LootLook lootLook, LootGrade grade, string name, int row = 0
    )
    {
        LootGradeLook g = lootLook.Look(grade);
        float s = lootLook.SizeMetres;

        var root = new Node3D();

        // Emission rises with the grade's glow: 0.35 for Common, 0.79 at a glow of 1.1, 1.07 at
        // 1.8. Alpha transparency is what lets the fade lower `AlbedoColor.A`. Each drop gets its
        // own material, so fading one leaves the others untouched.
        var material = new StandardMaterial3D
        {
            AlbedoColor = g.Colour,
            EmissionEnabled = true,
            Emission = g.Colour,
            EmissionEnergyMultiplier = 0.35f + g.Glow * 0.4f,
            Roughness = 0.45f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        };

        // A flattened gem raised to sit just above the root: at the default 0.3 m it is 0.3 m wide
        // and 0.24 m tall.
        var gem = new MeshInstance3D
        {
            Name = "Gem",
            Mesh = new SphereMesh
            {
                Radius = s * 0.5f,
                Height = s * 0.8f,
                RadialSegments = 8,
                Rings = 3,
            },
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0f, s * 0.5f, 0f),
        };
        root.AddChild(gem);

        // The NAME, not the item id, hidden until the drop lands.
        var label = new Label3D
        {
            Name = "Name",
            Text = name,
            FontSize = 32,
            OutlineSize = 10,
            Modulate = g.Colour,
            OutlineModulate = new Color(0.12f, 0.05f, 0.02f, 1f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            PixelSize = lootLook.LabelPixelMetres,
            Position = new Vector3(0f, s + lootLook.LabelMetres, 0f),
            // Offset by `row`, so several labels at one spot stack instead of
            // drawing over each other.
            Offset = new Vector2(0f, row * 40f),
            Visible = false,
        };
        // `Offset` is in pixels and is scaled by `PixelSize`, so each row shifts the label 40 ×
        // 0.01 = 0.4 m at the default.
        root.AddChild(label);

        // Stays null for a zero or negative glow, and the fade checks for that.
        OmniLight3D glow = null;

        if (g.Glow > 0f)
        {
            glow = new OmniLight3D
            {
                Name = "Glow",
                LightColor = g.Colour,
                LightEnergy = g.Glow,
                OmniRange = g.Range,
                ShadowEnabled = false,
                Position = new Vector3(0f, s + 0.25f, 0f),
            };

            root.AddChild(glow);
        }

        return ( root, label, material, glow );
    }

    // A pickup trigger is walking onto a pile whose grants are still arcing
    // or resting: send a drop within reach early rather than keep it waiting.
    //
    // True if a drop of the pile was sent, so the caller can tell a pickup
    // that still had something to fly from one that had not.
    public bool PickUpPile(uint def, Vector3 player, float reach)
    {
        foreach ( Drop drop in _drops )
        {
            // A drop with pile 0 is tied to no pile and is never sent early. Matching is by `Def`,
            // not by pile id.
            if ( drop.Pile == 0 || drop.Def != def )
            {
                continue;
            }

            if ( drop.Phase is Phase.Arc or Phase.Rest )
            {
                // Reach is measured from where the drop is now, mid-arc included. Only the first
                // drop in reach is sent per call.
                if ( drop.Root.Position.DistanceTo(player) <= reach )
                {
                    Begin(drop, Phase.Fly);
                    return true;
                }
            }
        }

        return false;
    }

    // `piles` is what the server still holds. A drop still arcing or resting
    // whose pile is no longer among them was taken elsewhere, and fades out
    // rather than being left hanging where it stood.
    public void SyncPiles(IReadOnlyList<LootGrantedPacket> piles)
    {
        // The set is reused across syncs. An empty list fades every pile-tied drop still arcing or
        // resting.
        _pilesNow.Clear();

        foreach ( LootGrantedPacket p in piles )
        {
            _pilesNow.Add(p.Pile);
        }

        foreach ( Drop drop in _drops )
        {
            // Flying and fading drops are left alone, so a flight already under way still
            // completes.
            if ( drop.Pile == 0 || drop.Phase is not (Phase.Arc or Phase.Rest) )
            {
                continue;
            }

            if ( !_pilesNow.Contains(drop.Pile) )
            {
                Begin(drop, Phase.Fade);
            }
        }
    }

    public void Tick(float dt, Vector3 player)
    {
        // `Step` returns true once a drop is spent, and the second callback then frees its node.
        _drops.Tick(
            (View: this, Player: player), dt,
            (s, d, step) => s.View.Step(d, step, s.Player),
            (_, d) => d.Root.QueueFree()
        );
    }

    // Advance one drop; true once it is spent.
    private bool Step(Drop d, float dt, Vector3 player)
    {
        switch ( d.Phase )
        {
            case Phase.Arc:
                // The 0.01 s floor keeps a zero or negative `ArcSeconds` from dividing by zero;
                // such a drop lands almost at once.
                float a = Mathf.Clamp(d.Age / Mathf.Max(_look.ArcSeconds, 0.01f), 0f, 1f);

                // 4a(1 − a) is 0 at both ends and 1 at a = 0.5, so the arc peaks at `RiseMetres`
                // (1.1 m by default) halfway along.
                d.Root.Position =
                    d.From.Lerp(d.Land, a) + Vector3.Up * (_look.RiseMetres * 4f * a * (1f - a));

                // Spin slows from 9 rad/s to none at landing.
                d.Root.RotateY(9f * (1f - a) * dt);

                if ( a >= 1f )
                {
                    _landed += 1;
                    _sound().Play(DropSound, d.Land);
                    // `Begin` restarts `Age`, so the bob and `RestSeconds` count from the landing.
                    Begin(d, Phase.Rest);
                    d.Name.Visible = true;
                }

                return false;

            case Phase.Rest:
                // Bobbing, and waiting: a drop whose grant is somebody else's
                // does not move again until the pile sync fades it.
                d.Root.Position = d.Land + Vector3.Up * (0.05f * Mathf.Sin(d.Age * 3f));

                if ( d.ToPlayer && d.Age >= _look.RestSeconds )
                {
                    Begin(d, Phase.Fly);
                }

                return false;

            case Phase.Fly:
                float b = Mathf.Clamp(d.Age / Mathf.Max(_look.FlySeconds, 0.01f), 0f, 1f);
                d.Name.Visible = false;
                // Eases in toward a point a metre above the player, shrinking
                // as it goes.
                d.Root.Position = d.FlyFrom.Lerp(player + Vector3.Up, b * b);
                // Scale falls from 1 to 0.3 on arrival.
                d.Root.Scale = Vector3.One * Mathf.Max(0.2f, 1f - b * 0.7f);

                if ( b >= 1f )
                {
                    _pickedUp += 1;
                    _sound().Play(PickUpSound, player);
                    return true;
                }

                return false;

            default:
                // Fade: opacity falls from 1 to 0 over a fixed 0.3 s that `LootLook` does not
                // tune.
                float t = 1f - Mathf.Clamp(d.Age / FadeSeconds, 0f, 1f);
                Color c = d.Material.AlbedoColor;
                c.A = t;
                d.Material.AlbedoColor = c;
                Color l = d.Name.Modulate;
                l.A = t;
                d.Name.Modulate = l;

                if ( d.Glow != null )
                {
                    // Scaled from the grade's configured glow, not the current energy, so repeated
                    // ticks do not compound.
                    d.Glow.LightEnergy = _look.Look(d.Grade).Glow * t;
                }

                return t <= 0f;
        }
    }

    // Each phase is clocked by `Age` from its own zero; a flight remembers
    // where it set off from.
    private static void Begin(Drop d, Phase phase)
    {
        d.Phase = phase;
        d.Age = 0f;

        if ( phase == Phase.Fly )
        {
            // The flight leaves from wherever the drop is, mid-arc or mid-bob, not from `Land`.
            d.FlyFrom = d.Root.Position;
        }
    }

    // A pickup with no drop of its own to fly: counts it and plays the
    // pickup sound at the player.
    public void PickUpOnly(Vector3 player)
    {
        // Keeps `picked=` in `Probe` counting pickups that had no drop to fly.
        _pickedUp++;

        _sound().Play(PickUpSound, player);
    }

    // Standalone-harness comparator against the networked path: the same
    // spawn must leave the same counts.
    public string Probe()
    {
        int arcing = 0;
        int resting = 0;
        int flying = 0;

        // Fading drops count toward `drops=` but fall in no phase column.
        foreach ( Drop drop in _drops )
        {
            if ( drop.Phase == Phase.Arc )
            {
                arcing++;
            }
            else if ( drop.Phase == Phase.Rest )
            {
                resting++;
            }
            else if ( drop.Phase == Phase.Fly )
            {
                flying++;
            }
        }

        return
            $"drops={_drops.Count} arcing={arcing} resting={resting} flying={flying} " +
            $"landed={_landed} picked={_pickedUp} " +
            $"common={_byGrade[0]} " +
            $"fine={_byGrade[1]} " +
            $"masterwork={_byGrade[2]}";
    }

    // Cleared wholesale: a world change takes whatever was left on the
    // ground out with it rather than carrying it into the next map.
    public void Clear()
    {
        // The landed, picked and per-grade counts are not reset.
        _drops.Clear(0, (_, d) => d.Root.QueueFree());
    }

    private sealed class Drop : TimedItem
    {
        public required Node3D Root;
        public required Label3D Name;
        public required StandardMaterial3D Material;
        public OmniLight3D Glow;
        public Vector3 From;
        public Vector3 Land;
        public Vector3 FlyFrom;
        public Phase Phase;
        public bool ToPlayer;
        public uint Pile;
        public uint Def;
        public LootGrade Grade;
    }

    private enum Phase
    {
        Arc,
        Rest,
        Fly,
        Fade,
    }
}
