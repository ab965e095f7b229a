using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The prowl chase's warning colour: the room the boss is about to strike, read on the floor.
/// Two texture-only Godot decals (no mesh rebuild) project over the room's whole footprint in
/// world space. The outline shows the room's <em>shape</em>; the faint noisy fill makes the
/// cast room a reliable read across the floor even where the outline alone gets lost in the
/// texture variation. Dryrot swaps the palette to its violet.
/// </summary>
public partial class RoomFloorDecal : Node3D
{
    private static readonly Color RedOrange = new(1.0f, 0.22f, 0.10f, 1.0f);
    private static readonly Color Dryrot = new(0.80f, 0.35f, 1.0f, 1.0f);
    /// <summary>
    /// Built on first construction and shared by every instance, so later decals reuse the same two
    /// textures instead of regenerating them.
    /// </summary>
    private static (ImageTexture Outline, ImageTexture Fill)? s_textures;

    private readonly Decal _outline;
    private readonly Decal _fill;

    public RoomFloorDecal()
    {
        Name = nameof(RoomFloorDecal);
        var (outlineTex, fillTex) = Textures();
        _outline = Make(outlineTex);
        _fill = Make(fillTex);
        AddChild(_outline);
        AddChild(_fill);
        Visible = false;
    }

    /// <summary>
    /// Project the decal over an axis-aligned room footprint (world space), its colour riding
    /// the cast <paramref name="progress"/>.
    /// </summary>
    public void Show(Vector3 min, Vector3 max, float progress, bool dryrot)
    {
        // Abs lets min and max arrive in either order. A footprint thinner than 0.01 on X or Z
        // hides the whole node rather than projecting a sliver.
        var size = (max - min).Abs();
        if (size.X < 0.01f || size.Z < 0.01f)
        {
            Visible = false;
            return;
        }

        Visible = true;
        var p = Mathf.Clamp(progress, 0f, 1f);
        var centre = (min + max) * 0.5f;
        // The box is 2 units tall around the centre, so it projects 1 unit above and 1 unit below
        // the footprint's middle height.
        var box = new Vector3(size.X, 2f, size.Z); // Y reaches well past the floor
        foreach (Decal decal in new[] { _outline, _fill })
        {
            decal.Size = box;
            decal.GlobalTransform = new Transform3D(Basis.Identity, centre);
        }
        var tint = dryrot ? Dryrot : RedOrange;
        _outline.Modulate = tint;
        // The fill's alpha rises with the cast, from 0.18 at progress 0 to 0.60 at progress 1. At
        // progress 0.5 it is 0.39.
        _fill.Modulate = new Color(tint, 0.18f + 0.42f * p);
        // Both decals always share one emission energy, taken from the clamped progress.
        _outline.EmissionEnergy = _fill.EmissionEnergy = TelegraphEdge.Emission(p);
    }

    /// <summary>
    /// The albedo texture doubles as emission, so the glow keeps exactly the outline or fill shape.
    /// The cull mask matches the one on SafeRingDecal.
    /// </summary>
    private static Decal Make(ImageTexture albedo) => new()
    {
        TextureAlbedo = albedo,
        TextureEmission = albedo,
        EmissionEnergy = 0.12f,
        CullMask = 1048571u,
        UpperFade = 0.3f,
        LowerFade = 0.3f,
    };

    /// <summary>
    /// The outline decal (tight rectangular ring at the edge) and the fill decal (the
    /// footprint with a faint per-texel noise and a slightly stronger wash at the edge).
    /// </summary>
    private static (ImageTexture Outline, ImageTexture Fill) Textures()
    {
        if (s_textures is { } cached)
        {
            return cached;
        }

        var noise = new FastNoiseLite { Seed = 23, Frequency = 0.09f };
        var outline = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        var fill = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                // Texel distance to the nearest image border: 0 on the border, 63 at the middle.
                var edge = Mathf.Min(Mathf.Min(x, y), Mathf.Min(127 - x, 127 - y));
                // Fully opaque up to 1 texel in and clear from 3.5 texels in. At edge 2 this gives
                // about 0.65.
                var o = 1f - Mathf.SmoothStep(1f, 3.5f, edge); // tight rectangular ring
                // Remaps noise from -1..1 to 0..1.
                var n = 0.5f + 0.5f * noise.GetNoise2D(x, y);  // 0..1
                // The interior stays between 0.35 and 0.60 depending on noise. Within 14 texels of
                // the border up to 0.30 more is added, so the border texels reach 0.65 to 0.90.
                var f = 0.35f + 0.25f * n + 0.30f * (1f - Mathf.SmoothStep(3f, 14f, edge)); // wash at the edge
                // RGB equals alpha, so the decal's Modulate alone decides the hue.
                outline.SetPixel(x, y, new Color(o, o, o, o));
                fill.SetPixel(x, y, new Color(f, f, f, f));
            }
        }

        var result = (ImageTexture.CreateFromImage(outline), ImageTexture.CreateFromImage(fill));
        s_textures = result;
        return result;
    }
}
