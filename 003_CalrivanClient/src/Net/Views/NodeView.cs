/*
 * Presents one resource node of the room: a tree, bush, rock or fishing-spot prop that the scene
 * already holds. The constructor records the prop's rest scale and yaw and its model tag, and that
 * tag decides the node's behaviour everywhere. Nodes that are neither trees nor spots also get a
 * sparkle emitter in the world. SetCharges and Hide switch what is shown, Shake and Step play the
 * chop wobble or hand a spot to its fishing animation, and Free releases the stump, ore and
 * sparkle. Shared static materials and meshes are built once and used by all views.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// One node of the room as you see it.
/// </summary>
public sealed partial class NodeView
{
    public const float FlightSeconds = 0.55f;

    public const float ArcHeightM = 1.1f;

    public const float LandTowardAngler = 0.2f;

    public const float PlopSeconds = 0.7f;

    private const float PlopRadiusM = 0.55f;

    private const float LineSagM = 0.22f;

    /// <summary>
    /// The horizontal span over which the sag reaches its full depth.
    /// </summary>
    private const float LineSagSpanM = 3.0f;

    /// <summary>
    /// Half the ribbon's thickness, sideways (m).
    /// </summary>
    private const float LineWidthM = 0.02f;

    // How many segments the line is bent into across its length.
    private const int LineSegments = 10;

    /// <summary>
    /// Only the Y value is read here, as the water plane height for the splash ring.
    /// </summary>
    private static readonly Vector3 WaterLevel = new(0f, 0.07f, 0f);
    private static readonly Vector3 LandFallback = new(0.35f, 0f, 0.35f);

    private static StandardMaterial3D? s_line;

    // ============================================================= DATA

    private ImmediateMesh? _line;

    private MeshInstance3D? _lineMesh;
    private MeshInstance3D? _plop;

    private Vector3? _land;

    /// <summary>
    /// LineStep reads this as the start point of the line ribbon on every call.
    /// </summary>
    private Vector3 _lastTip;

    /// <summary>
    /// Seconds into the splash ring, or -1 while no splash is pending.
    /// </summary>
    private float _plopT = -1f;

    // ============================================================= THE WALLS AND THE COPPER

    /// <summary>
    /// How long a chop's wobble lasts (sec).
    /// </summary>
    public const float ShakeSeconds = 0.35f;

    /// <summary>
    /// The fraction of the rest scale that a picked bush shrinks to.
    /// </summary>
    public const float PickedScale = 0.6f;

    private static readonly Color Bark = new(0.42f, 0.29f, 0.19f, 1.0f);
    private static readonly Color CutFace = new(0.86f, 0.7f, 0.48f, 1.0f);

    private static readonly Color Glint = new(1.0f, 0.8f, 0.32f, 1.0f);
    public const float GlintEnergy = 2.5f;
    /// <summary>
    /// Dull and Ready are static, so every node shares one instance of each, and Pulse animates all
    /// Ready overlays at once.
    /// </summary>
    private static readonly StandardMaterial3D Dull = new()
    {
        AlbedoColor = new Color(0.36f, 0.27f, 0.17f, 0.55f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        Roughness = 1.0f,
    };
    /// <summary>
    /// Alpha starts at 0 and is driven by Pulse, and the additive blend turns the overlay into a
    /// brightening tint.
    /// </summary>
    private static readonly StandardMaterial3D Ready = new()
    {
        AlbedoColor = new Color(1.0f, 0.78f, 0.32f, 0.0f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
    };

    // The mote, built once for all glints.
    private static QuadMesh? _mote;
    private static float _pulseT;
    private readonly Node3D _prop;
    private readonly Node3D _world;
    /// <summary>
    /// The rest scale and yaw are captured at construction, and picked bushes and the wobble return
    /// to these values.
    /// </summary>
    private readonly Vector3 _scale;
    private readonly float _yaw;
    private Node3D? _stump;
    private CpuParticles3D? _glint;

    // >0 while the prop is wobbling; the rotation is derived from it and _yaw every
    // frame, never accumulated, so it cannot drift.
    private float _shakeLeft;
    private float _shakeStrength;

    private bool _hidden;

    private const int OreLumps = 12;

    /// <summary>
    /// The fallback palette for any kind not listed in OreColors.
    /// </summary>
    private static readonly Color[] Iron =
    {
        new(0.525f, 0.271f, 0.196f, 1.0f),
        new(0.651f, 0.353f, 0.235f, 1.0f),
    };

    /// <summary>
    /// Entries are keyed by hashed content ids so the lookup matches Kind directly, and each
    /// palette's colours alternate across the lumps.
    /// </summary>
    private static readonly Dictionary<uint, Color[]> OreColors = new()
    {
        [ContentId.Hash("tardale:copper_rock")] =
        [
            new Color(0.851f, 0.541f, 0.227f, 1.0f),
            new Color(0.741f, 0.443f, 0.282f, 1.0f),
        ],
        [ContentId.Hash("tardale:coal_seam")] =
        [
            new Color(0.227f, 0.212f, 0.204f, 1.0f),
            new Color(0.31f, 0.298f, 0.31f, 1.0f),
        ],
        [ContentId.Hash("tardale:ridge_iron_rock")] =
        [
            new Color(0.769f, 0.784f, 0.8f, 1.0f),
            new Color(0.31f, 0.298f, 0.31f, 1.0f),
        ],
    };
    private Node3D? _ore;

    public NodeView(int index, uint kind, Node3D prop, Node3D world)
    {
        Index = index;
        Kind = kind;
        _prop = prop;
        _world = world;
        _scale = prop.Scale;
        _yaw = prop.Rotation.Y;
        // A prop without a model tag gets an empty Model, which matches none of the tree, bush,
        // rock or spot checks.
        Model = prop.HasMeta("model") ? prop.GetMeta("model").AsString() : "";

        if (!IsTree && !IsSpot)
        {
            // The sparkle sits 0.75 of the prop's height scale above its origin. It is added to
            // the world rather than the prop and starts hidden until SetCharges shows it.
            _glint = GlintAt(world, prop.Position + new Vector3(0f, 0.75f * _scale.Y, 0f), index);
        }
    }

    /// <summary>
    /// Charges stays -1 until the first SetCharges, so any first count of zero or more is applied.
    /// </summary>
    public int Charges { get; private set; } = -1;
    public string BobberState { get; private set; } = "none";
    public int Index { get; }
    public uint Kind { get; }
    public string Model { get; }
    public bool Shaking => _shakeLeft > 0f;
    public bool Glinting => _glint?.Visible == true;
    private bool IsTree => Model.StartsWith("tree", StringComparison.Ordinal);
    private bool IsBush => Model.StartsWith("shrub", StringComparison.Ordinal)
        || Model.StartsWith("bush", StringComparison.Ordinal);

    /// <summary>
    /// Show <c>charges</c> charges left on the node. At zero a tree is a stump.
    /// </summary>
    public void SetCharges(int charges)
    {
        // Repeated counts are skipped, but after Hide the same count must still be applied again
        // to show things.
        if (charges == Charges && !_hidden)
        {
            return;
        }

        Charges = charges;
        _hidden = false;

        if (IsSpot)
        {
            _prop.Visible = true;
            return;
        }

        // Only exactly zero counts as gone, so a negative count shows the node as full.
        bool gone = charges == 0;

        if (IsTree)
        {
            _prop.Visible = !gone;
            // The stump is built on the first felling and reused after that.
            if (gone)
            {
                (_stump ??= Stump()).Visible = true;
            }
            else if (_stump is not null)
            {
                _stump.Visible = false;
            }
        }
        else if (IsBush)
        {
            _prop.Visible = true;
            // The scale is taken from the captured rest scale, so repeated picks do not compound.
            _prop.Scale = gone ? _scale * PickedScale : _scale;
            SetOverlay(_prop, gone ? Dull : Ready);
        }
        else if (IsRock)
        {
            // Rocks never hide their prop; only the ore lumps and the glow come and go.
            OreShown(!gone);
            SetOverlay(_prop, gone ? null : Ready);
        }
        else
        {
            // Other models simply hide when empty, and the overlay is set only when they come
            // back.
            _prop.Visible = !gone;
            if (!gone)
            {
                SetOverlay(_prop, Ready);
            }
        }

        if (_glint is not null)
        {
            // The sparkle both hides and stops emitting while the node is empty.
            _glint.Visible = _glint.Emitting = !gone;
        }
    }

    public void Hide()
    {
        // This flag makes the next SetCharges apply even an unchanged count, and it stops Step
        // from animating a spot.
        _hidden = true;

        // Only spot props are hidden here; other props keep their current visibility.
        if (IsSpot)
        {
            _prop.Visible = false;
        }

        if (_stump is not null)
        {
            _stump.Visible = false;
        }

        if (_glint is not null)
        {
            _glint.Visible = _glint.Emitting = false;
        }
    }

    /// <summary>
    /// Start the wobble.
    /// </summary>
    public void Shake(float strength)
    {
        // A new chop restarts the full wobble and replaces the strength rather than adding to it.
        _shakeLeft = ShakeSeconds;
        _shakeStrength = strength;
    }

    /// <summary>
    /// Advance this node's motion.
    /// </summary>
    public void Step(float dt, FishLook? look, CastAnchor? anchor)
    {
        // Spots never wobble, and a hidden spot is not animated at all.
        if (IsSpot)
        {
            if (!_hidden)
            {
                SpotStep(dt, look, anchor);
            }

            return;
        }

        if (_shakeLeft <= 0f)
        {
            return;
        }

        _shakeLeft = Mathf.Max(0f, _shakeLeft - dt);
        float left = _shakeLeft / ShakeSeconds;
        // At 42 rad/s the prop makes about 6.7 wobbles a second, and the amplitude falls linearly
        // with left. Example: strength 1 at 0.175 s in gives left 0.5 and theta 7.35, so wobble is
        // about 0.06 * 0.876 * 0.5 ≈ 0.026 rad.
        float theta = (ShakeSeconds - _shakeLeft) * 42f;
        float wobble = Mathf.Sin(theta) * 0.06f * _shakeStrength * left;
        // X and Z tilt are set outright rather than added, so any other tilt on the prop is
        // overwritten during a wobble.
        _prop.Rotation = new Vector3(wobble, _yaw, wobble * 0.5f);
        if (_shakeLeft <= 0f)
        {
            // On the last step the rotation snaps to the exact rest pose, so no wobble is left
            // over.
            _prop.Rotation = new Vector3(0f, _yaw, 0f);
        }
    }

    /// <summary>
    /// Frees the stump, ore and sparkle; the prop and its other children are left alone.
    /// IsInstanceValid skips nodes that have already been freed.
    /// </summary>
    public void Free()
    {
        if (_stump is not null && GodotObject.IsInstanceValid(_stump))
        {
            _stump.QueueFree();
        }

        _stump = null;
        FreeOre();
        if (_glint is not null && GodotObject.IsInstanceValid(_glint))
        {
            _glint.QueueFree();
        }

        _glint = null;
    }

    // ============================================================== SHARED MATERIALS

    // Set or clear the overlay on every geometry under the node. Null removes it.
    private static void SetOverlay(Node n, Material? m)
    {
        // Every geometry that NodeTree.Descendants yields under n is covered, including nested
        // meshes.
        foreach (GeometryInstance3D g in NodeTree.Descendants<GeometryInstance3D>(n))
        {
            g.MaterialOverlay = m;
        }
    }

    // One world-space emitter, already where the node is.
    private static CpuParticles3D GlintAt(Node3D world, Vector3 at, int index)
    {
        // GlintEnergy scales the colour channels past 1.0, for example red becomes 1.0 * 2.5 =
        // 2.5, for brighter motes.
        Color glow = new(Glint.R * GlintEnergy, Glint.G * GlintEnergy, Glint.B * GlintEnergy, 1f);
        // A mote fades in over the first 30% of its life, holds near full, and fades out by its
        // end.
        Gradient fade = new()
        {
            Offsets = new float[] { 0f, 0.3f, 0.7f, 1f },
            Colors = new[]
            {
                new Color(glow, 0f), new Color(glow, 1f),
                new Color(glow, 0.85f), new Color(glow, 0f),
            },
        };
        // Preprocess matches Lifetime, so the emitter looks fully running the moment it is shown.
        // A fixed seed per index keeps each node's pattern repeatable, and the mote mesh is
        // created once and shared by all emitters.
        CpuParticles3D glint = new()
        {
            Name = "Glint_" + index,
            Mesh = _mote ??= MoteMesh(0.12f),
            Amount = 10,
            Lifetime = 2.0,
            Preprocess = 2.0,
            UseFixedSeed = true,
            Seed = (uint)(31 + index),
            FixedFps = 30,
            Position = at,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.4f, 0.15f, 0.4f),
            Direction = Vector3.Up,
            Spread = 15f,
            Gravity = Vector3.Zero,
            InitialVelocityMin = 0.12f,
            InitialVelocityMax = 0.28f,
            ColorRamp = fade,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
            Emitting = false,
        };
        world.AddChild(glint);
        return glint;
    }

    // A soft square — bright in the middle, gone at the edge — so a plane reads as a mote.
    private static QuadMesh MoteMesh(float size)
    {
        // The gradient is white throughout: opaque at the centre, 0.9 alpha at 35% of the radius,
        // and clear at the edge.
        var gradient = new Gradient();
        gradient.SetColor(0, new Godot.Color(1f, 1f, 1f, 1f));
        gradient.SetColor(1, new Godot.Color(1f, 1f, 1f, 0f));
        gradient.AddPoint(0.35f, new Godot.Color(1f, 1f, 1f, 0.9f));
        // The radial fill runs from the centre to the middle of the top edge, so the fade reaches
        // zero half a texture away from the centre.
        var tex = new GradientTexture2D
        {
            Gradient = gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(0.5f, 0f),
            Width = 16,
            Height = 16,
        };
        // Using vertex colour as albedo lets the particle colour ramp tint the white texture, and
        // particle billboarding turns each quad toward the camera.
        var mat = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoTexture = tex,
            VertexColorUseAsAlbedo = true,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            DisableFog = true,
        };
        return new QuadMesh { Size = new Vector2(size, size), Material = mat };
    }

    // ============================================================== EACH NODE

    private Node3D Stump()
    {
        // A felled tree's trunk: a short dark cylinder with a light cut face across its top.
        var stump = new Node3D
        {
            Name = "Stump_" + Index,
            Position = _prop.Position,
        };

        const float height = 0.38f;
        // The radius uses LandTowardAngler (0.2) as its base: a scale of 1.5 gives 0.3 m at the
        // top and 0.375 m at the base, and scales under 0.8 clamp to 0.16 m.
        float topR = LandTowardAngler * Mathf.Max(0.8f, _scale.X);
        float botR = topR * 1.25f;

        stump.AddChild(new MeshInstance3D
        {
            Name = "Bark",
            Mesh = new CylinderMesh
            {
                TopRadius = topR,
                BottomRadius = botR,
                Height = height,
                RadialSegments = LineSegments,
            },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = Bark,
                Roughness = 0.95f,
            },
            Position = new Vector3(0f, height / 2f, 0f),
        });

        // The cut disc is LineWidthM (2 cm) thick and centred 5 mm above the bark top, so it spans
        // 0.375–0.395 m and covers the top without a gap.
        stump.AddChild(new MeshInstance3D
        {
            Name = "Cut",
            Mesh = new CylinderMesh
            {
                TopRadius = topR * 0.92f,
                BottomRadius = topR * 0.92f,
                Height = LineWidthM,
                RadialSegments = LineSegments,
            },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = CutFace,
                Roughness = 0.9f,
            },
            Position = new Vector3(0f, height + 0.005f, 0f),
        });

        // The stump is added to the world at the prop's position rather than under the prop, so it
        // stays visible when the felled prop is hidden.
        _world.AddChild(stump);
        return stump;
    }

    // =============================================================== ORE

    private bool IsRock => Model.StartsWith("boulder", StringComparison.Ordinal);

    /// <summary>
    /// Whether the ore lumps are on screen right now.
    /// </summary>
    public bool OreVisible => _ore?.Visible == true;

    private void OreShown(bool shown)
    {
        // The rock prop stays visible even when its ore is gone.
        _prop.Visible = true;
        (_ore ??= Ore()).Visible = shown;
    }

    private void FreeOre()
    {
        if (_ore is not null && GodotObject.IsInstanceValid(_ore))
        {
            _ore.QueueFree();
        }

        _ore = null;
    }

    // A cluster of irregular spheres over the authored prop, coloured by the node's kind.
    private Node3D Ore()
    {
        var ore = new Node3D { Name = "Ore_" + Index };

        // The bounds are taken in the prop's own space because the ore cluster is the prop's
        // child.
        Aabb bounds = LocalBounds(_prop);
        int lumps = OreLumps;
        // Kinds without a listed palette fall back to Iron.
        Color[] palette = OreColors.TryGetValue(Kind, out Color[]? chosen) ? chosen : Iron;
        var paint = Array.ConvertAll(
            palette,
            c => new StandardMaterial3D { AlbedoColor = c, Roughness = 0.7f });

        // Seeding from the index means a rebuilt cluster gets the same layout.
        var rng = new Random(Index * 7919 + 17);
        Vector3 centre = bounds.GetCenter();
        // The unit-disc offsets are scaled to 32% of the bounds' width and depth, so the cluster
        // covers the middle of the prop.
        float r0 = bounds.Size.X * 0.32f;
        float r1 = bounds.Size.Z * 0.32f;
        for (int i = 0; i < lumps; i++)
        {
            double a = rng.NextDouble() * 6.283185307179586;
            // The square root spreads lumps evenly over a disc of radius 0.85 instead of bunching
            // them at the centre.
            double mul = Math.Sqrt((double)rng.NextDouble()) * 0.85;
            float dx = (float)(Math.Cos(a) * mul);
            float dz = (float)(Math.Sin(a) * mul);
            float size = 0.17f + (float)rng.NextDouble() * 0.1f;
            // Height follows a dome over the bounds: at offset d a lump sits at bottom + height *
            // sqrt(1 - d²). For example, d = 0.6 gives 80% of the height, and since d never
            // exceeds 0.85 the root stays above 0.52. A small lift proportional to size raises
            // each lump a little further.
            float y = bounds.Position.Y + bounds.Size.Y * MathF.Sqrt(MathF.Max(0f, 1f - dx * dx - dz * dz))
                + (size * 0.15f);

            ore.AddChild(new MeshInstance3D
            {
                Name = "Lump" + i,
                Mesh = new SphereMesh
                {
                    Radius = 1f,
                    Height = 2f,
                    RadialSegments = 5,
                    Rings = 3,
                },
                MaterialOverride = paint[i % paint.Length],
                Position = new Vector3(centre.X + dx * r0, y, centre.Z + dz * r1),
                Rotation = new Vector3(0f, (float)(rng.NextDouble() * 6.283185307179586), 0f),
                Scale = new Vector3(size, size * 0.75f, size * 0.9f),
            });
        }

        _prop.AddChild(ore);

        return ore;
    }

    // A mesh's whole bounds in the prop's own space.
    private static Aabb LocalBounds(Node3D prop)
    {
        Aabb? all = null;
        // Starting from identity leaves out the prop's own transform, so the result is in
        // prop-local space.
        Collect(prop, Transform3D.Identity, ref all);
        // A prop with no meshes gets a 1.6 m by 1 m by 1.6 m box centred over its origin and
        // standing on it.
        return all ?? new Aabb(new Vector3(-0.8f, 0f, -0.8f), new Vector3(1.6f, 1f, 1.6f));
    }

    private static void Collect(Node node, Transform3D toProp, ref Aabb? all)
    {
        foreach (Node child in node.GetChildren())
        {
            // Children that are not Node3D are skipped along with their whole subtree.
            if (child is not Node3D n)
            {
                continue;
            }

            // Transforms compose down the tree, so each mesh's box is expressed in prop space.
            Transform3D at = toProp * n.Transform;

            if (n is MeshInstance3D mi && mi.Mesh is not null)
            {
                // Transforming the mesh box gives the axis-aligned box around its moved corners,
                // so rotated meshes can widen the bounds.
                Aabb here = at * mi.GetAabb();
                all = all is null ? here : all.Value.Merge(here);
            }
            Collect(n, at, ref all);
        }
    }
}
