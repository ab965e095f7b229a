using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The telegraphed churn's safe ring: a warm disc read on the floor around the safe spot.
/// The ring stands from the first telegraph beat and its glow ramps over the cast, calm at
/// the start and full as the wave lands.
/// </summary>
public partial class SafeRingDecal : Node3D
{
    private static readonly Color Warm = new(1.0f, 0.78f, 0.36f, 1.0f);
    /// <summary>
    /// Built once and shared by every ring.
    /// </summary>
    private static (ImageTexture Albedo, ImageTexture Emission)? s_textures;

    private readonly Decal _decal;

    public SafeRingDecal()
    {
        Name = nameof(SafeRingDecal);
        var (albedo, emission) = Textures();
        _decal = new Decal
        {
            TextureAlbedo = albedo,
            TextureEmission = emission,
            EmissionEnergy = 0.3f,
            CullMask = 1048571u,
            UpperFade = 0.3f,
            LowerFade = 0.3f,
            Modulate = Warm,
            SortingOffset = 1f, // over the room's other floor decals
        };
        AddChild(_decal);
        Visible = false;
    }

    /// <summary>
    /// Float a ring at <paramref name="centre"/>, its glow riding the cast
    /// <paramref name="progress"/> (calm at 0, full at 1). Hidden at a radius below 0.01.
    /// </summary>
    public void Show(Vector3 centre, float radius, float progress)
    {
        // A radius under 0.01 hides the ring instead of projecting a degenerate box.
        if (radius < 0.01f)
        {
            Visible = false;
            return;
        }

        Visible = true;
        // The box spans the diameter: radius 3 gives a 6 × 2 × 6 box.
        _decal.Size = new Vector3(radius * 2f, 2f, radius * 2f); // Y spans the floored room
        _decal.GlobalTransform = new Transform3D(Basis.Identity, centre);
        // Glow runs from 0.3 to 0.6. The clamp stops progress outside 0..1 from overshooting
        // either end.
        _decal.EmissionEnergy = 0.3f + 0.3f * Mathf.Clamp(progress, 0f, 1f);
    }

    /// <summary>
    /// One radial sheet: a bright band at the rim fading inward over a few texels, a faint
    /// fill further in, and nothing outside the disc. The albedo is white under that alpha;
    /// the emission carries the same alpha.
    /// </summary>
    private static (ImageTexture Albedo, ImageTexture Emission) Textures()
    {
        if (s_textures is { } cached)
        {
            return cached;
        }

        var albedo = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        var emission = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        // 63.5 is the exact middle of texel indices 0..127.
        const float centre = 63.5f;
        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                var dx = x - centre;
                var dy = y - centre;
                // Texels inward from the rim: 63.5 minus the Euclidean distance. It is negative
                // outside the disc, and those texels stay clear.
                var chebyshev = centre - Mathf.Sqrt((dx * dx) + (dy * dy));
                // Full up to 2 texels inside the rim, gone by 7 texels in.
                var body = chebyshev < 0f ? 0f : 1f - Mathf.SmoothStep(2f, 7f, chebyshev);
                // The faint inner fill rises from 0 at the rim to 0.22 by 6 texels in.
                var stripe = chebyshev < 0f ? 0f : 0.22f * Mathf.SmoothStep(0f, 6f, chebyshev);
                // The result is 0.95 at the rim and 0.22 deep inside.
                var alpha = Mathf.Max(body * 0.95f, stripe);
                albedo.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                emission.SetPixel(x, y, new Color(alpha, alpha, alpha, alpha));
            }
        }

        var result = (ImageTexture.CreateFromImage(albedo), ImageTexture.CreateFromImage(emission));
        s_textures = result;
        return result;
    }
}
