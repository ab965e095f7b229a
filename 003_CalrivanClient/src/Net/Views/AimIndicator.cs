using Godot;
using Calrivan.Client.Game;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The swing preview: what a locked input would do, drawn on the ground
/// before the player commits. Only ever <i>derived</i> - it reads
/// <see cref="AimShape"/>, keeps no gameplay rules, and never alters the swing
/// that follows. Drawn flat on the ground with projected decals, one per strip:
/// a lane is two sides and a tip with an optional translucent fill, a shot is a
/// centre streak with an end tick, and an area is a single textured arc.
/// </summary>
public partial class AimIndicator : Node3D
{
    // the bar: drawn from just ahead of the avatar out along its line
    const float TickFromMetres = 1.1f;
    const float TickStepMetres = 0.35f;
    const float TickShare = 0.6f;       // of the lane's half width
    const float TickEdges = 1.6f;       // a little thicker than the edges
    const float ShotLineShare = 0.6f;
    const float ShotMarkMetres = 0.32f; // length of the end tick on a shot line
    const float DepthMetres = 4f;       // the projector box's height
    const float StepFlash = 0.8f;       // a new level flashes this much brighter, then settles
    const float StepFlashSeconds = 0.15f;
    // a drawn bow's strength climbs from this to full as the draw grows
    const float DrawStrengthFrom = 0.75f;
    const float DrawStrengthTo = 1f;
    const float ReticleCameraMetres = 10f; // the field the point is sized at; zoom out and it gets smaller

    // The reticle is a flat quad at the aim point, drawn without a depth test and at a raised render
    // priority so geometry does not hide it.
    private const int ReticlePriority = 10;

    /// <summary>
    /// This is indexed by level clamped to 0..3, so higher levels read as full.
    /// </summary>
    static readonly float[] LevelStrength = { 0.7f, 0.8f, 0.9f, 1f };
    static readonly Color FullDrawGold = new(1f, 0.88f, 0.5f, 1f);

    readonly Decal _fill, _left, _right, _end, _centre, _area;

    /// <summary>
    /// There are three tick decals, which caps TicksShown at 3 whatever the level.
    /// </summary>
    readonly Decal[] _ticks = new Decal[3];

    public AimShape Shown { get; private set; }

    /// <summary>True if the shown shape is the input-charge preview (dimmer than a held shape).</summary>
    public bool ShownPreview { get; private set; }

    /// <summary>How many ticks are shown: the held input's level, clamped to the bar's count.</summary>
    public int TicksShown { get; private set; }

    int _lastLevel = -1;
    float _flash;

    public AimIndicator()
    {
        // TopLevel detaches this node from its parent's transform, so every GlobalTransform set
        // below is a plain world position.
        Name = "AimIndicator"; TopLevel = true;
        _fill   = Add("Fill");
        _left   = Add("Left");
        _right  = Add("Right");
        _end    = Add("End");
        _centre = Add("Centre");
        _area   = Add("Area");
        for (int i = 0; i < _ticks.Length; i++) { _ticks[i] = Add("Tick" + (i + 1)); }
        _reticleMat = Mats.Unshaded(Colors.White, false);
        _reticleMat.NoDepthTest = true;
        _reticleMat.CullMode    = BaseMaterial3D.CullModeEnum.Disabled;
        _reticleMat.RenderPriority = ReticlePriority;
        _reticle = new MeshInstance3D
        {
            Name = "Reticle",
            Mesh = new PlaneMesh { Size = Vector2.One },
            MaterialOverride = _reticleMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 4, // a layer the aim decals leave out of their cull mask
            Visible = false,
        };
        AddChild(_reticle);
    }

    /// <summary>The aim point's quad and its material, shown and hidden by <see cref="ShowReticle"/>.</summary>
    private readonly MeshInstance3D _reticle;
    private readonly StandardMaterial3D _reticleMat;
    private AimLookStyle? _reticleStyle;

    public void Show(ViewFrame f, in AimShape shape, bool preview, Vector3 from, Vector3 dir, float opacity, AimLook look)
    {
        // Every call hides all decals first, so strips the new kind does not use stay hidden.
        // HideShape touches only Decal children, so the reticle is left alone.
        HideShape();
        Shown = shape;
        ShownPreview = preview;
        if (shape.Kind == AimShapeKind.None) { return; }
        float strength = opacity * (preview ? AimLook.PreviewShare : 1f);

        var colour = look.Colour;
        if (shape.Kind == AimShapeKind.Shot)
        {
            // a drawn bow's strength climbs with its draw; a full draw turns gold
            float draw = DrawFraction(in shape);
            strength *= Mathf.Lerp(DrawStrengthFrom, DrawStrengthTo, draw);
            // Any level of 2 or more counts as a full draw.
            if (shape.Level >= 2) { colour = FullDrawGold; }
            Shot(f, in shape, 0, from, dir, colour, strength, look);
            return;
        }

        // a held shape's strength follows its level, flashing as a new level arrives; a preview is at full share
        strength *= preview ? LevelStrength[3]
            : LevelStrength[Mathf.Clamp(shape.Level, 0, LevelStrength.Length - 1)] * (1f + StepFlash * Flash(f, in shape));
        int ticks = preview ? 0 : shape.Level;
        if (shape.Kind == AimShapeKind.Dash && shape.Move.BoltMm > 0)
        {
            // a strike move shows its reach and where the burst lands - a streak, not a footprint.
            Shot(f, in shape, ticks, from, dir, colour, strength, look);
            return;
        }

        if (shape.Kind == AimShapeKind.Dash) { Lane(f, in shape, ticks, filled: !preview, from, dir, colour, strength, look); return; }
        Area(f, in shape, from, dir, colour, strength, look);
    }

    /// <summary>
    /// Flashes when a dash's level steps up, then decays to nothing over <see cref="StepFlashSeconds"/>.
    /// </summary>
    float Flash(ViewFrame f, in AimShape shape)
    {
        // A dash's first frame never flashes, because _lastLevel is -1 until one dash frame has
        // been seen. A level drop does not flash either.
        if (shape.Kind == AimShapeKind.Dash && _lastLevel >= 0 && shape.Level > _lastLevel) { _flash = 1f; }
        else { _flash = Mathf.Max(_flash - f.Dt / StepFlashSeconds, 0f); }
        _lastLevel = shape.Kind == AimShapeKind.Dash ? shape.Level : -1;
        return _flash;
    }

    public void HideShape()
    {
        Shown = AimShape.None;
        TicksShown = 0;
        foreach (var child in GetChildren())
        {
            if (child is Decal d) { d.Visible = false; }
        }
    }

    /// <summary>
    /// The precise aim point: a small flat quad at <paramref name="at"/>, sized with the camera distance. Null hides it; that does not touch
    /// the swing's decals, which keep their own lines.
    /// </summary>
    public void ShowReticle(Vector3? at, float cameraMetres, float opacity, AimLook look)
    {
        _reticle.Visible = at.HasValue;
        if (at is not Vector3 spot) { return; }
        // The style starts as null, so the first shown reticle always loads its texture. After
        // that the texture is only rebuilt on a style change.
        if (_reticleStyle != look.Style)
        {
            _reticleStyle = look.Style;
            _reticleMat.AlbedoTexture = AimTextures.Reticle(look);
        }
        var c = look.Colour;
        c.A = opacity;
        _reticleMat.AlbedoColor = c;

        // The size follows the camera distance. For example, 0.55 m at a 20 m camera gives 1.1 m.
        float size = look.ReticleMetres * cameraMetres / ReticleCameraMetres;
        _reticle.GlobalTransform = new Transform3D(Basis.Identity.Scaled(new Vector3(size, 1f, size)), spot);
    }

    public bool ReticleShown => _reticle.Visible;

    /// <summary>
    /// How drawn the bow reads now, 0…1, over the arrow's reach band; a band of no width reads as fully drawn.
    /// </summary>
    static float DrawFraction(in AimShape shape)
    {
        var ms = CombatTuning.Default;
        var r = ms.ArrowRangeMaxMm - ms.ArrowRangeMinMm;
        // With a band of 5000 to 15000 mm, a 10000 mm reach reads as 0.5, which scales strength by
        // Lerp(0.75, 1, 0.5) = 0.875. A reach outside the band clamps to 0 or 1.
        return r > 0 ? Mathf.Clamp((float)(shape.Move.ReachMm - ms.ArrowRangeMinMm) / r, 0f, 1f) : 1f;
    }

    void Lane(ViewFrame f, in AimShape shape, int ticks, bool filled,
        Vector3 from, Vector3 dir, Color colour, float strength, AimLook look)
    {
        float start = shape.StartMm / 1000f, reach = shape.ReachMm / 1000f, half = shape.HalfWidthMm / 1000f;
        float edge = look.EdgeMetres;
        // This is dir turned a quarter turn about Y. Its length equals dir's ground length, so dir
        // must be a flat unit vector for half to come out in metres.
        Vector3 side = new(dir.Z, 0, -dir.X);
        Vector3 a = from + dir * start, b = from + dir * reach;
        // both edges and the tip span edge-width inside the lane, so the corners read as the same weight as the sides
        Strip(f, _left, a + side * (half - edge * 0.5f), b + side * (half - edge * 0.5f), edge, AimTextures.Bar, colour, strength);
        Strip(f, _right, a - side * (half - edge * 0.5f), b - side * (half - edge * 0.5f), edge, AimTextures.Bar, colour, strength);
        // The tip strip is pulled back by half an edge so it ends at reach instead of overshooting
        // it.
        Strip(f, _end, b - dir * (edge * 0.5f) + side * half, b - dir * (edge * 0.5f) - side * half, edge, AimTextures.Bar, colour, strength);
        // a held input also fills the lane, at the look's fill alpha
        if (filled && look.FillAlpha > 0f)
        {
            Strip(f, _fill, a, b, half * 2f, AimTextures.Flat, colour, strength * look.FillAlpha);
        }

        // ticks sit across the centre line and never touch the outside edges
        TicksShown = Mathf.Clamp(ticks, 0, _ticks.Length);
        for (int i = 0; i < TicksShown; i++)
        {
            // Ticks land at 1.1, 1.45 and 1.8 m past the lane's start. A short lane can put them
            // beyond its tip.
            var at = a + dir * (TickFromMetres + i * TickStepMetres);
            float half2 = half * TickShare;
            Strip(f, _ticks[i], at + side * half2, at - side * half2, edge * TickEdges, AimTextures.Bar, colour, strength);
        }
    }

    /// <summary>
    /// A shot: one streak along the course from its start to its reach, a short tick across its end,
    /// and a tick per held level along the way.
    /// </summary>
    void Shot(ViewFrame f, in AimShape shape, int ticks,
        Vector3 from, Vector3 dir, Color colour, float strength, AimLook look)
    {
        float start = shape.StartMm / 1000f, reach = shape.ReachMm / 1000f;
        float edge = look.EdgeMetres * ShotLineShare;
        float width = ShotMarkMetres * 0.5f;
        Vector3 side = new(dir.Z, 0, -dir.X);
        Vector3 a = from + dir * start, b = from + dir * reach;
        Strip(f, _centre, a, b, edge, AimTextures.Bar, colour, strength);
        // the streak's end is a TICK - a short line across it - so a strike reads as "this hits here"
        // and not "this continues"
        Strip(f, _end, b + side * width, b - side * width, edge * TickEdges, AimTextures.Bar, colour, strength);
        TicksShown = Mathf.Clamp(ticks, 0, _ticks.Length);
        for (int i = 0; i < TicksShown; i++)
        {
            var at = a + dir * (TickFromMetres + i * TickStepMetres);
            Strip(f, _ticks[i], at + side * width, at - side * width, edge * TickEdges, AimTextures.Bar, colour, strength);
        }
    }

    void Area(ViewFrame f, in AimShape shape,
        Vector3 from, Vector3 dir, Color colour, float strength, AimLook look)
    {
        float range = shape.ReachMm / 1000f;
        // the arc texture comes from the look, the range and how far the move reaches behind
        var arc = AimTextures.Area(look, range, shape.Move.ArcBackPerMille);
        _area.TextureAlbedo = arc.Albedo; _area.TextureEmission = arc.Glow;
        // size by the padding the texture came back with, so its rim lands at the range
        _area.Size = new Vector3(range * 2f * arc.Padded, DepthMetres, range * 2f * arc.Padded);
        // The yaw from Atan2(x, z) turns the decal's length axis (Size.Z) onto dir.
        _area.GlobalTransform = new Transform3D(
            new Basis(Vector3.Up, Mathf.Atan2(dir.X, dir.Z)),
            f.OnGround(from));
        Tint(_area, colour, strength);
    }

    static void Strip(ViewFrame f, Decal d, Vector3 a, Vector3 b, float width, AimTexture tex, Color colour, float strength)
    {
        // Y is dropped so the length and yaw are measured on the ground plane.
        var dir = b - a; dir.Y = 0;
        float length = dir.Length();
        // Under 1 cm the decal is left as HideShape set it, which is hidden.
        if (length < 0.01f) { return; }
        d.TextureAlbedo = tex.Albedo; d.TextureEmission = tex.Glow;
        d.Size = new Vector3(width, DepthMetres, length);
        // from ground-following height (not dir's Y), so the box projects in whole on slopes
        d.GlobalTransform = new Transform3D(
            new Basis(Vector3.Up, Mathf.Atan2(dir.X, dir.Z)),
            f.OnGround((a + b) * 0.5f));
        Tint(d, colour, strength);
    }

    // EmissionEnergy lifts the emission map with the strength, so the tint glows a little.
    static void Tint(Decal d, Color colour, float strength)
    {
        // Only the alpha is clamped. Strength above 1 still shows through EmissionEnergy as extra
        // glow.
        d.Modulate = colour with { A = Mathf.Clamp(strength, 0f, 1f) };
        d.EmissionEnergy = 0.3f * strength;
        d.Visible = true;
    }

    Decal Add(string name)
    {
        // CullMask keeps all twenty render layers except the reticle's value 4: 1048575 - 4 =
        // 1048571. Without this the decals would project onto the reticle quad.
        var d = new Decal
        {
            Name = name,
            // every layer but the reticle's (4)
            CullMask = 1048571u,
            UpperFade = 0.3f, LowerFade = 0.3f,
            Visible = false,
        };
        AddChild(d);
        return d;
    }
}
