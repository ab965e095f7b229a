using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
///     A billboard core, a glow halo, an omni light and drifting motes dressing
///     a spell. Built in code, like the entity views, rather than loaded from a
///     scene, and top level so it stands in world space whatever it is
///     parented under.
/// </summary>
public sealed partial class SpellGlow : Node3D
{
    /// <summary>
    ///     Halo quad size against the core's.
    /// </summary>
    private const float HaloScale = 3.2f;

    /// <summary>
    /// Halo emission as a share of the core's, so the halo reads fainter than the core it
    /// surrounds.
    /// </summary>
    private const float HaloEnergy = 0.5f;

    /// <summary>
    ///     Light reach against the core radius.
    /// </summary>
    private const float LightRangePerRadius = 14f;

    /// <summary>
    ///     Light reach floor, so a small spell still lights something.
    /// </summary>
    private const float MinLightRangeM = 2.5f;

    /// <summary>
    ///     Pool behind <see cref="_motes" />. <see cref="Gather" /> thins how
    ///     much of it spawns.
    /// </summary>
    private const int MaxMotes = 28;

    /// <summary>
    ///     Mote life in seconds.
    /// </summary>
    private const float MoteLifeS = 0.45f;

    /// <summary>
    ///     Radius of the sphere the motes spawn on.
    /// </summary>
    private const float MoteReachM = 0.42f;

    /// <summary>
    ///     Mote billboard edge.
    /// </summary>
    private const float MoteSizeM = 0.05f;

    private readonly MeshInstance3D _core;
    private readonly MeshInstance3D _halo;
    private readonly OmniLight3D _light;
    private readonly GpuParticles3D _motes;
    private readonly ShaderMaterial _moteProcess;

    public SpellGlow()
    {
        Name = "SpellGlow";
        // Set places the glow by GlobalPosition, so it keeps world placement under a moving
        // parent.
        TopLevel = true;

        // Core, halo and mote quads share this one material; each takes its tint and energy as
        // instance parameters, so the halo can glow at half the core's energy.
        var material = NewGlowMaterial();
        _core = Quad("Core", material);
        _halo = Quad("Halo", material);

        _light = new OmniLight3D { Name = "Light" };
        _light.ShadowEnabled = false;
        AddChild(_light);

        // The sparks' process shader, motes spawned on a sphere around the
        // core and drawn inward, fading in and out along the ramp.
        _moteProcess = new ShaderMaterial { Shader = GD.Load<Shader>("res://scene/fire/fire_sparks.gdshader") };
        _moteProcess.SetShaderParameter("emission_sphere_radius", MoteReachM);
        // Negative radial speeds draw the motes in toward the core rather than flinging them out.
        _moteProcess.SetShaderParameter("radial_velocity_min", -1.4f);
        _moteProcess.SetShaderParameter("radial_velocity_max", -0.9f);
        _moteProcess.SetShaderParameter("damping_min", 0f);
        _moteProcess.SetShaderParameter("scale_min", 0.6f);
        _moteProcess.SetShaderParameter("scale_max", 1.3f);
        // Alpha ramps from 0 up to full by a quarter of the life, then eases to 0.6, so motes fade
        // in rather than pop.
        _moteProcess.SetShaderParameter("color_ramp",
            Ramp(
                new[] { 0f, 0.25f, 1f },
                new[] { new Color(1, 1, 1, 0), new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.6f) }));
        // Amount is the whole pool and AmountRatio thins it. Local coordinates keep the motes
        // moving with the spell, and the 2 m box around the origin covers the 0.42 m spawn sphere
        // plus drift.
        _motes = new GpuParticles3D
        {
            Name = "Motes", ProcessMaterial = _moteProcess,
            DrawPass1 = new QuadMesh { Size = Vector2.One * MoteSizeM, Material = material },
            Amount = MaxMotes,
            Lifetime = MoteLifeS,
            LocalCoords = true, Emitting = false,
            FixedFps = 30, Interpolate = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(-Vector3.One, 2f * Vector3.One)
        };
        AddChild(_motes);
    }

    /// <summary>
    ///     How much of <see cref="MaxMotes" /> spawns, in 0..1; 0 stops the
    ///     emitter. <see cref="Set" /> writes it.
    /// </summary>
    public float Gather { get; private set; }

    /// <summary>
    ///     Sets where and in what colour the spell stands: the core grows to
    ///     twice <paramref name="radiusM" />, the halo with it, and the light's
    ///     reach follows the core so a wider spell lights wider;
    ///     <paramref name="energy" /> is the glow's emission,
    ///     <paramref name="light" /> the light's energy and
    ///     <paramref name="gather" /> the share of motes that spawn.
    /// </summary>
    public void Set(Vector3 at, float radiusM, Color colour, float energy, float light,
        float gather)
    {
        GlobalPosition = at;
        // The quads are unit size, so scale is the diameter: radius 0.1 gives a 0.2 m core and a
        // 0.64 m halo.
        _core.Scale = Vector3.One * radiusM * 2f;
        _halo.Scale = Vector3.One * radiusM * 2f * HaloScale;
        Paint(_core, colour, energy);
        Paint(_halo, colour, energy * HaloEnergy);
        _light.LightColor = colour;
        _light.LightEnergy = light;
        // Radius 0.1 gives 1.4 m, raised to the 2.5 m floor; radius 0.25 gives 3.5 m.
        _light.OmniRange = Mathf.Max(radiusM * LightRangePerRadius, MinLightRangeM);

        Gather = Mathf.Clamp(gather, 0f, 1f);
        // Emitting is only written when it changes, so stopping lets the
        // existing motes drain out over their life rather than cutting them.
        var emitting = Gather > 0f;
        // Only written while emitting, so a drop to 0 keeps the last ratio while the remaining
        // motes drain.
        if (emitting)
            _motes.AmountRatio = Gather;
        if (emitting != _motes.Emitting)
            _motes.Emitting = emitting;
        // The motes draw with the glow material, so they take the spell colour the same way as the
        // core and halo.
        _motes.SetInstanceShaderParameter(s_tint, colour);
        _motes.SetInstanceShaderParameter(s_energy, energy);
    }

    /// <summary>
    ///     Puts the core, halo and motes on the given render layers.
    /// </summary>
    public void SetLayers(uint layers)
    {
        _core.Layers = layers;
        _halo.Layers = layers;
        _motes.Layers = layers;
    }

    /// <summary>
    /// Cached names spare a string conversion on every per-frame paint.
    /// </summary>
    private static readonly StringName s_tint = "tint";

    private static readonly StringName s_energy = "energy";

    /// <summary>
    ///     Paints one glow node through the shared material's two per-instance
    ///     parameters: the material is shared, every paint a buffer write.
    /// </summary>
    public static void Paint(GeometryInstance3D node, Color colour, float energy)
    {
        node.SetInstanceShaderParameter(s_tint, colour);
        node.SetInstanceShaderParameter(s_energy, energy);
    }

    /// <summary>
    ///     The spell glow material, a factory so other glows can be another
    ///     instance of the same one.
    /// </summary>
    public static ShaderMaterial NewGlowMaterial()
    {
        // Each call makes a new material over the same shader.
        return new ShaderMaterial { Shader = GD.Load<Shader>("res://scene/spell/spell_glow.gdshader") };
    }

    /// <summary>
    ///     A unit quad under <paramref name="material" /> that casts no shadow.
    /// </summary>
    public static MeshInstance3D GlowQuad(string name, ShaderMaterial material)
    {
        return new MeshInstance3D
        {
            Name = name,
            Mesh = new QuadMesh { Size = Vector2.One, Material = material },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
    }

    /// <summary>
    ///     An HDR <see cref="GradientTexture1D" /> over <paramref name="offsets" />
    ///     and <paramref name="colours" />.
    /// </summary>
    public static GradientTexture1D Ramp(float[] offsets, Color[] colours)
    {
        return new GradientTexture1D
            { Gradient = new Gradient { Offsets = offsets, Colors = colours }, UseHdr = true };
    }

    private MeshInstance3D Quad(string name, ShaderMaterial material)
    {
        var quad = GlowQuad(name, material);
        AddChild(quad);
        return quad;
    }
}
