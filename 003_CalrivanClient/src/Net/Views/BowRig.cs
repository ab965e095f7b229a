using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The bow as you hold it: the prop parented in the hand, with its string drawn as two
/// segments between the tip points the scene exposes and the draw hand. <see cref="Update"/>
/// runs once per rendered frame.
/// The nocked arrow is shown only while drawing, beside a loose glint ahead of the bow hand
/// and an optional draw meter above the actor.
/// </summary>
public sealed class BowRig
{
    private readonly CharacterActor _actor;
    private readonly Node3D _bow;
    private readonly Node3D _tipA, _tipB;
    private readonly MeshInstance3D _stringA, _stringB;
    private readonly Node3D _nocked;
    private readonly MeshInstance3D _cueBack, _cueFill;
    private readonly StandardMaterial3D _flashMat =
        Mats.Unshaded(new Color(1.0f, 0.86f, 0.45f, 0f), false);
    private readonly StandardMaterial3D _cueMat;
    private readonly MeshInstance3D _glint;
    private readonly StandardMaterial3D _glintMat;
    private Material _restOverlay;
    private bool _flashing;
    /// <summary>
    /// Starts empty so Flash and RestOverlay loop over nothing when no bow loaded.
    /// </summary>
    private readonly MeshInstance3D[] _bowMeshes = System.Array.Empty<MeshInstance3D>();
    public BowRig(CharacterActor actor, ActorKit kit, bool cue)
    {
        _actor = actor;
        _bow = actor.LoadItem(kit, "bow");
        if (_bow != null)
        {
            // Parent at the hand with an identity offset: the prop's own scene
            // transform is the grip pose.
            actor.Attach(_bow, "grip.L", Transform3D.Identity);
            _tipA = _bow.FindChild("tip_a", true, false) as Node3D;
            _tipB = _bow.FindChild("tip_b", true, false) as Node3D;
            var bowParts = new System.Collections.Generic.List<MeshInstance3D>();
            // Recursive, with owned false, so meshes of instanced sub-scenes are included as well.
            foreach (Node d in _bow.FindChildren("*", "MeshInstance3D", true, false))
                if (d is MeshInstance3D sub) bowParts.Add(sub);
            if (_bow is MeshInstance3D own) bowParts.Add(own);
            _bowMeshes = bowParts.ToArray();
            _flashMat.BlendMode = BaseMaterial3D.BlendModeEnum.Add;   // a flash, never a dim
        }

        var cyl = new CylinderMesh { TopRadius = 0.009f, BottomRadius = 0.009f, Height = 1f, RadialSegments = 4 };
        var white = new StandardMaterial3D();
        white.AlbedoColor = new Color(0.95f, 0.92f, 0.84f);
        white.Roughness = 0.9f;
        StandardMaterial3D stringMat = white;
        _stringA = Segment(cyl, stringMat);
        _stringB = Segment(cyl, stringMat);

        // The arrow rides the same rig as a top-level node; the mesh's own base offset
        // carries the nock to the node origin.
        _nocked = new Node3D { Name = "NockedArrow", TopLevel = true, Visible = false };
        actor.AddChild(_nocked);
        var arrow = actor.LoadItem(kit, "arrow");
        if (arrow != null)
        {
            // Detached from wherever it was loaded so it follows only the nock node.
            arrow.GetParent()?.RemoveChild(arrow);   // Attach-style reparent onto the nock
            _nocked.AddChild(arrow);
            arrow.Transform = Transform3D.Identity;
            arrow.Visible = true;
        }

        // The loose glint: a self-lit bead ahead of the bow hand, along the nocked
        // arrow's flight.
        _glintMat = Mats.Unshaded(new Color(1.0f, 0.95f, 0.8f, 0.85f), false);
        _glint = new MeshInstance3D
        {
            Name = "NockGlint",
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 8, Rings = 4 },
            MaterialOverride = _glintMat,
            TopLevel = true,
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _glint.Layers = 4u;
        actor.AddChild(_glint);

        if (!cue) return;
        _cueMat = Flat(new Color(1.00f, 0.93f, 0.7f));
        // A dark backing track so the meter reads on any ground, just behind the fill.
        _cueBack = Bar(Flat(new Color(0.10f, 0.07f, 0.05f, 0.6f)), 0.62f, 0.09f, -0.001f);
        _cueFill = Bar(_cueMat, 0.58f, 0.06f, 0f);
    }
    public bool Available => _bow != null;
    /// Must run after the skeleton has its final pose for the frame. <paramref name="draw"/>
    /// is the draw meter, normalized 0..1; the glint follows it.
    public void Update(bool bow, bool drawing, float draw)
        => Update(bow, drawing, draw, draw);
    /// Must run after the skeleton has its final pose for the frame. <paramref name="draw"/>
    /// is the draw meter, normalized 0..1. <paramref name="glint"/> sizes and warms the
    /// loose bead: 0..1 growing, 1 full, negative hides it.
    public void Update(bool bow, bool drawing, float draw, float glint)
    {
        if (_actor.Items.TryGetValue("sword", out Node3D sword)) sword.Visible = !bow;
        if (_actor.Items.TryGetValue("shield", out Node3D shield)) shield.Visible = !bow;
        if (_bow != null) _bow.Visible = bow;
        bool strung = bow && _tipA != null && _tipB != null;
        _stringA.Visible = strung; _stringB.Visible = strung;
        _nocked.Visible = strung && drawing;
        if (strung)
        {
            Vector3 a = _tipA.GlobalPosition, b = _tipB.GlobalPosition;
            Vector3 mid = (a + b) * 0.5f;
            // Needs both hands. Otherwise the string stays straight between the tips even while
            // drawing.
            if (drawing && Bone("grip.R") is Vector3 dr && Bone("grip.L") is Vector3 grip)
            {
                // Draw hand wins the midpoint: string meets hand. The arrow sits at the
                // draw hand with +Z pointing at the bow hand, along the flight.
                mid = dr;
                Vector3 dir = (grip - dr).Normalized();
                Vector3 side = Vector3.Up.Cross(dir).Normalized();
                // With the draw line vertical, Up × dir is zero; the arrow then keeps last frame's
                // transform.
                if (side.LengthSquared() > 1e-6f)
                    _nocked.GlobalTransform = new Transform3D(
                        new Basis(side, dir.Cross(side), dir), dr);
            }
            Place(_stringA, a, mid);
            Place(_stringB, mid, b);
        }

        _glint.Visible = strung && drawing && glint >= 0f;
        if (_glint.Visible && Bone("grip.L") is Vector3 gp)
        {
            float q = Mathf.Clamp(glint, 0f, 1f);
            // The bead sits 0.12 ahead of the bow hand along the arrow's +Z. When not drawing it
            // is hidden, so a stale arrow basis is never shown.
            Vector3 tip = gp + _nocked.GlobalTransform.Basis.Z.Normalized() * 0.12f;
            // The unit-diameter sphere is scaled to 0.035 at q = 0 and 0.085 at q = 1.
            _glint.GlobalTransform = new Transform3D(
                Basis.Identity.Scaled(Vector3.One * (0.035f + 0.05f * q)), tip);
            _glintMat.AlbedoColor = q >= 1
                ? new Color(1.00f, 0.78f, 0.25f, 0.95f)
                : new Color(1.00f, 0.95f, 0.8f, 0.5f + 0.4f * q);
        }

        // The meter exists only when the rig was built with cue set.
        if (_cueFill == null || _cueBack == null || _cueMat == null) { return; }
        // A negative draw hides the meter but leaves the string and arrow as they are.
        bool show = bow && drawing && draw >= 0;
        _cueFill.Visible = show; _cueBack.Visible = show;
        if (!show) { return; }
        float f = Mathf.Clamp((float)draw, 0, 1);
        // Width is the draw; the fill warms at full draw.
        _cueFill.Scale = new Vector3(Mathf.Max(f, 0.02f), 1, 1);
        _cueMat.AlbedoColor = f >= 1 ? new Color(1.00f, 0.78f, 0.25f) : new Color(1.00f, 0.93f, 0.7f);
    }
    /// <summary>The bow prop itself (visibility owner) and its flash/dim overlay.</summary>
    public Node3D Bow => _bow;
    /// <summary>
    /// The steady overlay for the whole bow. A flash rides on top transiently and yields
    /// back to THIS.
    /// </summary>
    public Material RestOverlay
    {
        get => _restOverlay;
        set
        {
            _restOverlay = value;
            // While a flash is showing, the new rest overlay is only stored. Flash(0) puts it on
            // the meshes.
            if (_flashing) return;
            foreach (var m in _bowMeshes) m.MaterialOverlay = value;
        }
    }
    /// <summary>Flash overlay: k above zero lights the bow by k, 0 yields back to the rest overlay.</summary>
    public void Flash(float k)
    {
        // Any k at or below 0.01 counts as no flash and restores the rest overlay, which may be
        // null.
        _flashing = k > 0.01f;
        Material m = _flashing ? _flashMat : _restOverlay;
        if (m != null)
        {
            Color c = _flashMat.AlbedoColor;
            // Additive blend, so alpha scales the added light: k = 0.5 gives alpha 0.425, and k =
            // 0 adds nothing.
            c.A = Mathf.Clamp(k, 0f, 1f) * 0.85f;
            _flashMat.AlbedoColor = c;
        }
        foreach (var mi in _bowMeshes) mi.MaterialOverlay = m;
    }
    /// <summary>Draw ticks as a fraction of a full 30-tick draw.</summary>
    public static float Fraction(int drawTicks) => drawTicks / 30f;
    private Vector3? Bone(string name)
    {
        if (_actor.Skeleton is not { } sk) return null;
        int i = _actor.FindBone(name);
        // The bone pose is skeleton-relative, so the skeleton's global transform is applied to get
        // a world point. Returns null when the skeleton or the bone is absent.
        return i < 0 ? null : (sk.GlobalTransform * sk.GetBoneGlobalPose(i)).Origin;
    }
    private MeshInstance3D Segment(Mesh mesh, Material mat)
    {
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, TopLevel = true, Visible = false };
        mi.Layers = 4u;
        _actor.AddChild(mi);
        return mi;
    }
    /// <summary>
    /// Copies of every rig mesh under <paramref name="parent"/>: the bow parts wearing the
    /// flash overlay, the string, the glint, and the meter bars fully transparent.
    /// </summary>
    public void WarmCopies(Node3D parent)
    {
        foreach (var m in _bowMeshes) parent.AddChild(Copy(m, _flashMat));
        // Both string segments share one mesh and material, so one copy covers them.
        parent.AddChild(Copy(_stringA, null));
        parent.AddChild(Copy(_glint, null));
        foreach (var bar in new[] { _cueBack, _cueFill })
        {
            if (bar?.MaterialOverride is not StandardMaterial3D mat) continue;
            // A separate shallow duplicate, so zeroing alpha here leaves the live meter material
            // untouched.
            var clear = (StandardMaterial3D)mat.Duplicate(false);
            Color c = clear.AlbedoColor;
            c.A = 0f;
            clear.AlbedoColor = c;
            var copy = Copy(bar, null);
            copy.MaterialOverride = clear;
            parent.AddChild(copy);
        }
    }
    private static MeshInstance3D Copy(MeshInstance3D m, Material overlay)
    {
        // Mesh and materials are shared by reference, not duplicated, so the copy reflects later
        // edits to them.
        var copy = new MeshInstance3D
        {
            Mesh = m.Mesh,
            MaterialOverride = m.MaterialOverride,
            MaterialOverlay = overlay ?? m.MaterialOverlay,
            CastShadow = m.CastShadow,
            Layers = m.Layers,
        };
        for (int i = 0; i < m.GetSurfaceOverrideMaterialCount(); i++)
            copy.SetSurfaceOverrideMaterial(i, m.GetSurfaceOverrideMaterial(i));
        return copy;
    }
    private static void Place(MeshInstance3D mi, Vector3 a, Vector3 b)
    {
        Vector3 span = b - a;
        float len = span.Length();
        // A span shorter than 1 mm returns early, so the segment keeps last frame's transform
        // instead of collapsing to a zero basis.
        if (len < 0.001f) return;
        Vector3 dir = span / len;
        // Crossing with a fixed skewed vector gives some axis perpendicular to the string; the
        // cylinder is round, so its roll does not matter.
        Vector3 z = dir.Cross(new Vector3(0.3f, 0.5f, 0.8f)).Normalized();
        Vector3 x = dir.Cross(z).Normalized();
        // The unit-height cylinder runs along Y, so the span itself stretches it end to end.
        mi.GlobalTransform = new Transform3D(new Basis(x, span, z), (a + b) * 0.5f);
    }
    private MeshInstance3D Bar(StandardMaterial3D mat, float w, float h, float zOffset)
    {
        var mi = new MeshInstance3D
        {
            Name = "DrawCue",
            Mesh = new QuadMesh { Size = new Vector2(w, h) },
            MaterialOverride = mat,
            Position = new Vector3(0f, 2.05f, zOffset),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
        };
        mi.Layers = 4u;
        _actor.AddChild(mi);
        return mi;
    }
    private static StandardMaterial3D Flat(Color c)
    {
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = c;
        mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        mat.BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled;
        mat.BillboardKeepScale = true;
        mat.NoDepthTest = true;
        mat.DisableFog = true;
        mat.RenderPriority = 1;
        return mat;
    }
}
