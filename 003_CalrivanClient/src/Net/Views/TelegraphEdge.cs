using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>One outline for every telegraph. It is a noise-jittered opaque band at the edge over a faint
/// interior glow.
/// Stays numeric.</summary>
public static class TelegraphEdge
{
    /// <summary>Texture density of a telegraph outline, in pixels per metre.</summary>
    public const float PxPerMetre = 48f;

    /// <summary>No capsule texture side is longer than this. A longer lane lowers the density instead.</summary>
    public const int MaxPx = 512;

    /// <summary>
    /// These sizes are in metres and become pixels through the density, so the band keeps its world
    /// width when a long lane lowers the density.
    /// </summary>
    private const float BandMetres = 0.1f;
    private const float WobbleMetres = 0.03f;
    private const float GlowMetres = 0.25f;
    private const float BandAlpha = 0.85f;
    private const float GlowAlpha = 0.22f;
    private const float InsideAlpha = 0.08f;
    private const float WobblePerMetre = 3f;
    /// <summary>Emission energy of a lane that has not started charging.</summary>
    public const float EmissionRest = 0.12f;

    /// <summary>Emission energy of a fully charged lane.</summary>
    public const float EmissionStrike = 0.32f;

    /// <summary>Every atlas side is a multiple of this block.</summary>
    public const int AtlasBlockPx = 32;

    /// <summary>One emission curve for every layer of a lane. It runs from EmissionRest to EmissionStrike as the
    /// charge progresses.</summary>
    public static float Emission(float progress)
    {
        var p = Mathf.Clamp(progress, 0f, 1f);
        // The curve is quadratic: p 0.5 gives 0.12 + 0.2 × 0.25 = 0.17.
        return EmissionRest + (EmissionStrike - EmissionRest) * p * p;
    }

    /// <summary>Rounded up to its block (see AtlasBlockPx).</summary>
    public static int AtlasSide(int px) => (px + AtlasBlockPx - 1) / AtlasBlockPx * AtlasBlockPx;

    public static int SidePx(float metres) => Mathf.Clamp(Mathf.CeilToInt(metres * TelegraphEdge.PxPerMetre), 8, MaxPx);

    // Seeded noise that wobbles the outline band.
    private static readonly FastNoiseLite s_noise = new() { Seed = 17, Frequency = 3f };

    /// <summary>
    /// A one-pixel ramp: -0.5 maps to 0 and 0.5 maps to 1.
    /// </summary>
    public static float Aa(float insidePx) => Mathf.Clamp(insidePx + 0.5f, 0f, 1f);

    public static float Outline(float insidePx, int x, int y, float pxPerMetre)
    {
        // Aa is already zero here.
        if (insidePx <= -0.5f)
        {
            return 0f;
        }

        var band = BandMetres * pxPerMetre;
        var wobble = WobbleMetres * pxPerMetre;
        // Noise is only sampled near the band. Deeper pixels use an unjittered glow distance.
        var seed = insidePx < (band + 2f * wobble + 1f)
            ? s_noise.GetNoise2D(x / pxPerMetre, y / pxPerMetre) * wobble
            : 0f;
        var glow = insidePx - band - seed;
        // Interior alpha falls from 0.22 at the band's inner edge to 0.08 over 0.25 m.
        var interior = InsideAlpha + 0.14f * (1f - Mathf.SmoothStep(0f, GlowMetres * pxPerMetre, glow));
        // Alpha is 0.85 up to the band's inner edge, then the interior value. The outer edge is
        // antialiased last.
        return Mathf.Lerp(BandAlpha, interior, Aa(glow)) * Aa(insidePx);
    }

    public static ImageTexture Texture(int w, int h, float[] alpha, bool premultiplied)
    {
        // alpha holds w × h values, row by row.
        var bytes = new byte[w * h * 4];
        for (var i = 0; i < alpha.Length; i++)
        {
            var a = (byte)Mathf.Clamp(Mathf.RoundToInt(alpha[i] * 255f), 0, 255);
            var c = premultiplied ? a : (byte)255;
            bytes[i * 4] = bytes[i * 4 + 1] = bytes[i * 4 + 2] = c;
            bytes[i * 4 + 3] = a;
        }
        return ImageTexture.CreateFromImage(Image.CreateFromData(w, h, false, Image.Format.Rgba8, bytes));
    }
}
