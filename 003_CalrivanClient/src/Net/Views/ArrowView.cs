using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>The nocked and loosed arrow: one node, pooled by the game.
/// The shaft meshes run along the node's Z axis (head at 0.46), so showing
/// the arrow just toggles <see cref="Node3D.Visible"/> and sets this node's
/// position and yaw. A burning arrow swaps its head to an ember material,
/// and every shown arrow leaves a thin ribbon trail drawn as an
/// ImmediateMesh.</summary>
public sealed partial class ArrowView
{
    private const int TrailPoints = 7;
    private const float HeadRadiusM = 0.06f;
    private const float TrailWidth = 0.05f;
    public static readonly Color EmberColour = new(1f, 0.55f, 0.18f);
    private static readonly Color HotTrail = new(1f, 0.8f, 0.35f);
    private static readonly Color PaleTrail = new(1f, 0.97f, 0.9f);
    private readonly Node3D _node;
    private readonly MeshInstance3D _trailMesh;
    private readonly MeshInstance3D _head;
    private readonly ImmediateMesh _trail = new();
    private readonly System.Collections.Generic.List<Vector3> _history = new();
    private bool _burning;
    /// <summary>Mesh children are shared: built once from the first kit seen,
    /// whichever of the arrow or the stub asks first. The head's steel→ember
    /// swap is a per-instance override and stays off these.</summary>
    private static Mesh s_shaft, s_head, s_feather, s_stub;
    private static StandardMaterial3D s_wood, s_steel, s_fletch, s_trail, s_ember;

    public ArrowView(Node3D parent, ActorKit kit)
    {
        // Materials runs before any part is built because Part reads the shared statics. Each
        // material and mesh is set once per process with ??=, so the first kit's swatches stay in
        // use for every later arrow and stub.
        Materials(kit);
        _node = new Node3D { Name = "Arrow", Visible = false };
        // CylinderMesh spans ±h/2 along its own Y; +Z must be the tip half,
        // so the mesh rolls +90° about X: ±Y → ±Z.
        var roll = new Basis(Vector3.Right, Mathf.Pi / 2f);
        _node.AddChild(Part(s_shaft, s_wood, new Transform3D(roll, Vector3.Zero)));
        // With the roll, the head's tapered end points to +Z. Centred at 0.46 with height 0.14, it
        // spans 0.39 to 0.53, so it overlaps the shaft's end at 0.40 by a centimetre.
        _head = Part(s_head, s_steel, new Transform3D(roll, new Vector3(0, 0, 0.46f)));
        _node.AddChild(_head);
        // Two flights at right angles about the shaft, at the nock end (-Z).
        Basis fin = new Basis(Vector3.Right, -Mathf.Pi / 2f);
        // The fin basis maps the quad's 0.16 length onto -Z, so at -0.33 it spans -0.41 to -0.25,
        // just past the nock end of the shaft at -0.40.
        _node.AddChild(Part(s_feather, s_fletch, new Transform3D(fin, new Vector3(0, 0, -0.33f))));
        // The second flight is the first one turned a further 90° about the shaft. The fin
        // rotation is applied first, then the turn about Z.
        _node.AddChild(Part(s_feather, s_fletch,
            new Transform3D(new Basis(Vector3.Back, Mathf.Pi / 2f) * fin, new Vector3(0, 0, -0.33f))));
        parent.AddChild(_node);
        // The ribbon's vertices are world points, so the mesh instance sits
        // apart from the arrow as a top-level node, on layer 4 like its parts.
        _trailMesh = new MeshInstance3D
        {
            Name = "ArrowTrail", Mesh = _trail, MaterialOverride = s_trail,
            TopLevel = true, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 0b100,
        };
        parent.AddChild(_trailMesh);
    }

    public bool Visible => _node.Visible;

    /// <summary>Show at <paramref name="position"/>, turned to
    /// <paramref name="yaw"/>, appending a trail sample. Returns true on the
    /// call that first sets the arrow burning.</summary>
    public bool Show(Vector3 position, float yaw, bool burning = false)
    {
        // A pooled arrow coming back from hidden must not join its last flight's trail or keep its
        // burning flag. Without this reset the ribbon would streak from the old spot and ignite
        // would not fire again.
        if (!_node.Visible) { _history.Clear(); _burning = false; _head.MaterialOverride = s_steel; }
        // This is true only on the unlit-to-lit edge, so the caller's one-off ignition effect
        // plays once per flight.
        bool ignite = burning && !_burning;
        // The override is touched only on a change, not on every frame.
        if (burning != _burning)
            _head.MaterialOverride = burning ? s_ember : s_steel;
        _burning = burning;
        _node.Visible = true;
        _node.Position = position;
        _node.Rotation = new Vector3(0, yaw, 0);
        _history.Add(position);
        while (_history.Count > TrailPoints) _history.RemoveAt(0);
        DrawTrail(yaw);
        return ignite;
    }

    public void Hide()
    {
        // Hide is idempotent. A hidden arrow skips the clears, and Show relies on the hidden state
        // to start a fresh flight.
        if (!_node.Visible) return;
        _node.Visible = false;
        _history.Clear();
        _trail.ClearSurfaces();
    }

    public void Free()
    {
        ViewMath.Retire(_node);
        ViewMath.Retire(_trailMesh);
    }

    /// <summary>An arrow stuck in world geometry: the same shared swatches
    /// on a shorter shaft, shifted back so the head projects along the prop's
    /// facing. The caller positions, turns and attaches it.</summary>
    public static Node3D Stub(ActorKit kit)
    {
        Materials(kit);
        var node = new Node3D { Name = "StuckArrow" };
        var roll = new Basis(Vector3.Right, Mathf.Pi / 2f);
        // The 0.4 m stub centred at -0.18 spans -0.38 to 0.02. The node's origin sits at the stuck
        // end, and the feathers keep the full arrow's -0.33 nock position.
        node.AddChild(Part(s_stub, s_wood, new Transform3D(roll, new Vector3(0, 0, -0.18f))));
        Basis fin = new Basis(Vector3.Right, -Mathf.Pi / 2f);
        node.AddChild(Part(s_feather, s_fletch, new Transform3D(fin, new Vector3(0, 0, -0.33f))));
        node.AddChild(Part(s_feather, s_fletch,
            new Transform3D(new Basis(Vector3.Back, Mathf.Pi / 2f) * fin, new Vector3(0, 0, -0.33f))));
        return node;
    }

    private static MeshInstance3D Part(Mesh mesh, Material mat, Transform3D t)
    {
        var mi = new MeshInstance3D { Mesh = mesh };
        mi.MaterialOverride = mat;
        mi.Transform = t;
        mi.Layers = 0b100;
        mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return mi;
    }

    private static void Materials(ActorKit kit)
    {
        s_wood ??= new StandardMaterial3D
        {
            AlbedoColor = kit.Swatch("plank_light", new Color(0.82f, 0.66f, 0.45f)),
            Roughness = 0.9f,
        };
        s_steel ??= new StandardMaterial3D
        {
            AlbedoColor = kit.Swatch("steel", new Color(0.77f, 0.78f, 0.8f)),
            Roughness = 0.35f, Metallic = 0.6f,
            // A faint glow so the point carries across the room.
            EmissionEnabled = true, Emission = new Color(1f, 0.95f, 0.85f), EmissionEnergyMultiplier = 0.6f,
        };
        s_fletch ??= new StandardMaterial3D
        {
            AlbedoColor = kit.Swatch("white", new Color(0.95f, 0.93f, 0.88f)),
            CullMode = BaseMaterial3D.CullModeEnum.Disabled, Roughness = 0.9f,
        };
        s_trail ??= Mats.Ribbon();
        s_ember ??= new StandardMaterial3D
        {
            AlbedoColor = EmberColour,
            EmissionEnabled = true, Emission = EmberColour, EmissionEnergyMultiplier = 2.5f,
        };
        // Y span 0.8 m: the whole shaft.
        s_shaft ??= new CylinderMesh
        {
            TopRadius = 0.028f, BottomRadius = 0.028f, Height = 0.8f, RadialSegments = 6,
        };
        s_stub ??= new CylinderMesh
        {
            TopRadius = 0.028f, BottomRadius = 0.028f, Height = 0.4f, RadialSegments = 6,
        };
        // Steel point at the +Z end.
        s_head ??= new CylinderMesh
        {
            TopRadius = 0f, BottomRadius = HeadRadiusM, Height = 0.14f, RadialSegments = 6,
        };
        // Tail fins.
        s_feather ??= new QuadMesh { Size = new Vector2(0.07f, 0.16f) };
    }
}
