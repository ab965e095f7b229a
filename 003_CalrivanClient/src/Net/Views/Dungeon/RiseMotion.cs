using Godot;

namespace Calrivan.Client.Net.Views.Dungeon;

/// A body brought up out of the floor: an eased rise, a rock that settles, and a ring of dust.
public static class RiseMotion
{
    /// Place the body at this point of its rise, 0 sunk and hidden, 1 up and still.
    public static void Place(Node3D body, float baseY, float sunkM, float rise, float rockRad)
    {
        // Cubic ease-out: rise 0.5 gives 0.875.
        var eased = 1f - (1f - rise) * (1f - rise) * (1f - rise);
        var position = body.Position;
        // sunkM below baseY at rise 0, exactly baseY at 1.
        position.Y = baseY - sunkM * (1f - eased);
        body.Position = position;
        // The wobble shrinks with (1 - rise) and is zero at rise 1; sin(40 rise) gives about 6.4
        // swings over the rise.
        var rock = rockRad * (1f - rise) * Mathf.Sin(rise * 40f);
        var rotation = body.Rotation;
        rotation.X = rock;
        // Z rocks at 0.7 of X, so the tilt is not about a single axis.
        rotation.Z = rock * 0.7f;
        body.Rotation = rotation;
        // Hidden only at rise 0 or below.
        body.Visible = rise > 0f;
    }

    /// A one-shot ring of dust around the rise, fading in and out over its life.
    public static CpuParticles3D Dust(Mesh quad, Color smoke, float riseSeconds, float ringM = 0.5f, int amount = 28)
    {
        // Each puff fades in over the first 10% of its life and out over the rest.
        var ramp = new Gradient { Offsets = new[] { 0f, 0.1f, 1f } };
        ramp.Colors = new[] { new Color(smoke, 0f), new Color(smoke, 0.8f), new Color(smoke, 0f) };
        var dust = new CpuParticles3D
        {
            Mesh = quad,
            Amount = amount,
            Lifetime = riseSeconds + 0.6f,
            OneShot = true,
            Emitting = false,
            UseFixedSeed = true,
            Explosiveness = 0.35f,
            Direction = Vector3.Up,
            Spread = 75f,
            Gravity = new Vector3(0f, -0.3f, 0f),
            InitialVelocityMin = 0.4f,
            InitialVelocityMax = 1.2f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = ringM,
            EmissionRingInnerRadius = ringM * 0.4f,
            EmissionRingHeight = 0.05f,
            ScaleAmountMin = 0.6f,
            ScaleAmountMax = 1.4f,
            ColorRamp = ramp,
        };
        // Dust casts no shadow.
        dust.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return dust;
    }

    /// A soft round billboard puff for the dust.
    public static QuadMesh SmokeQuad()
    {
        var falloff = new Gradient();
        falloff.SetColor(0, new Color(1f, 1f, 1f, 1f));
        falloff.SetColor(1, new Color(1f, 1f, 1f, 0f));
        var texture = new GradientTexture2D
        {
            Gradient = falloff,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(0.5f, 0f),
            Width = 64,
            Height = 64,
        };
        var quad = new QuadMesh();
        var material = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoTexture = texture,
            VertexColorUseAsAlbedo = true,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        quad.Material = material;
        return quad;
    }
}
