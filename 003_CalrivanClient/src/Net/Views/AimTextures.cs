using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Game;
using static Calrivan.Client.Game.AimLookStyle;

namespace Calrivan.Client.Net.Views;

/// <summary>Textures for an aiming indicator: an Albedo and a matching Glow.</summary>
/// <remarks>Texture alpha is the opacity; glow is opacity within the Glow channel, set as scene-side intensity.</remarks>
public sealed record AimTexture(ImageTexture Albedo, ImageTexture Glow, float Padded = 1);

/// <summary>Procedural textures for aiming indicators, composed per look. Glow takes its colour from the owner's emission; the Albedo carries the tint.</summary>
public static class AimTextures
{
    private const int BarPx = 16;
    private const int ReticlePx = 64;

    private const float ReticleCorePx = 1.6f;
    private const float ReticleOutlinePx = ReticleCorePx * 2;
    private const float ReticleOutlineAlpha = 0.55f;
    private const float RingPx = 20;
    private const float TickFromPx = 11;
    private const float TickToPx = 26;
    private const float DotPx = 2.4f;

    /// <summary>A full-square decal for a bar - the outermost columns fade to half tone.</summary>
    public static AimTexture Bar => field ??= Decal(BarPx, 4, (x, _) => x is 0 or BarPx - 1 ? 0.5f : 1);

    /// <summary>A flat, full-square decal for a ground marking - full tone throughout, no rim.</summary>
    public static AimTexture Flat => field ??= Decal(4, 4, (_, _) => 1);

    private static readonly Dictionary<(int Radius, int ArcBack, AimLookStyle Style), AimTexture> s_areas = [];

    /// <summary>A ground marking for an area of the given radius, cached per radius, back arc and look style.</summary>
    /// <remarks>An <paramref name="arcBackPerMille"/> below 1000 cuts the back of the disc away; the decal is padded square to the atlas side, recorded in <see cref="AimTexture.Padded"/>.</remarks>
    public static AimTexture Area(AimLook look, float radiusMetres, int arcBackPerMille)
    {
        // The radius is keyed in whole centimetres, so radii within half a centimetre share a
        // texture.
        var key = (Mathf.RoundToInt(radiusMetres * 100), arcBackPerMille, look.Style);
        if (s_areas.TryGetValue(key, out var cached)) return cached;
        // Once the cache holds more than 16 entries it is dropped whole; textures already returned
        // stay with their holders.
        if (s_areas.Count > 16) s_areas.Clear();

        var px = TelegraphEdge.SidePx(radiusMetres * 2);
        var side = TelegraphEdge.AtlasSide(px);
        var pxPerMetre = px / (radiusMetres * 2);
        var edgePx = look.EdgeMetres * pxPerMetre;
        var radiusPx = px * 0.5f;
        // Centring on side rather than px leaves equal padding on every edge.
        var centre = side * 0.5f;
        // The wedge half-angle is measured from +y. 1000 gives acos(-1) = π, the whole disc. 500
        // gives 2π/3, a 240° arc. 0 or below clamps to π/2, keeping the half where dy ≥ 0.
        var cutRad = Mathf.Acos(-Mathf.Clamp(arcBackPerMille / 1000f, 0, 1));
        var texture = Decal(side, side, (x, y) =>
        {
            var dx = x + 0.5f - centre;
            var dy = y + 0.5f - centre;
            var distance = Mathf.Sqrt(dx * dx + dy * dy);
            // The angle is taken from the +y axis and folded by |dx|, so the cut is mirrored left
            // and right.
            var angle = Mathf.Atan2(Mathf.Abs(dx), dy);
            // Distance to the nearer flank of the back cut; beyond the arc counts as outside.
            var armPx = arcBackPerMille >= 1000 ? float.MaxValue
                : angle > cutRad ? -1 : distance * Mathf.Sin(Mathf.Min(cutRad - angle, Mathf.Pi * 0.5f));
            // Taking the smaller of rim and flank distance keeps only pixels inside both the disc
            // and the wedge.
            return Shade(look, Mathf.Min(radiusPx - distance, armPx), edgePx);
        }) with { Padded = side / (float)px };
        s_areas[key] = texture;
        return texture;
    }

    private static readonly Dictionary<AimLookStyle, ImageTexture> s_reticles = [];

    /// <summary>A centre dot with a ring, or with four ticks for the crisp look - a white fill over a translucent outline, cached per look style.</summary>
    public static ImageTexture Reticle(AimLook look)
    {
        if (s_reticles.TryGetValue(look.Style, out var cached)) return cached;
        // Only Crisp draws ticks; every other style draws the ring.
        var crisp = look.Style == Crisp;
        var grey = new float[ReticlePx * ReticlePx];
        var alpha = new float[grey.Length];
        for (var y = 0; y < ReticlePx; y++)
        for (var x = 0; x < ReticlePx; x++)
        {
            var distance = ReticleDistance(x + 0.5f - ReticlePx / 2f, y + 0.5f - ReticlePx / 2f, crisp);
            // This is a one-pixel ramp: full within 1.1 px of a stroke, none beyond 2.1 px.
            var fill = Mathf.Clamp(ReticleCorePx - distance + 0.5f, 0, 1);
            var outline = Mathf.Clamp(ReticleOutlinePx - distance + 0.5f, 0, 1);
            grey[y * ReticlePx + x] = fill;
            // Grey holds only the fill, so the outline band shows black at 0.55 alpha around a
            // white core.
            alpha[y * ReticlePx + x] = Mathf.Max(fill, outline * ReticleOutlineAlpha);
        }
        var texture = Rgba(ReticlePx, ReticlePx, grey, alpha);
        s_reticles[look.Style] = texture;
        return texture;
    }

    /// <summary>Distance to the reticle's strokes: the dot and the ring, or the dot and the ticks when crisp.</summary>
    private static float ReticleDistance(float dx, float dy, bool crisp)
    {
        var radius = Mathf.Sqrt(dx * dx + dy * dy);
        var dot = radius - DotPx;
        // The unsigned distance to the 20 px circle makes the ring a stroke rather than a filled
        // disc.
        if (!crisp) return Mathf.Min(dot, Mathf.Abs(radius - RingPx));
        var along = Mathf.Abs(dx);
        var across = Mathf.Abs(dy);
        // Swapping the arguments gives the vertical tick here and the horizontal one below; the
        // absolute values mirror each into a pair, four in all.
        var tickedArm = Tick(along, across);
        return Mathf.Min(dot, Mathf.Min(tickedArm, Tick(across, along)));
    }

    /// <summary>Distance from a tick lying along <paramref name="along"/> between <see cref="TickFromPx"/> and <see cref="TickToPx"/> - unsigned, the fill decides the inside.</summary>
    private static float Tick(float across, float along)
    {
        // Within the tick's span only the perpendicular offset counts; past either end the
        // distance to that end rounds the tip.
        var outside = along < TickFromPx ? TickFromPx - along : along > TickToPx ? along - TickToPx : 0;
        return Mathf.Sqrt(across * across + outside * outside);
    }

    /// <summary>Signed inside distance to alpha - the edge alpha within the edge band, the fill alpha inside it, anti-aliased at the boundary.</summary>
    private static float Shade(AimLook look, float insidePx, float edgePx)
    {
        // Coverage is zero here anyway; returning early skips the blend.
        if (insidePx <= -0.5f) return 0;
        var coverage = Mathf.Clamp(insidePx + 0.5f, 0, 1);
        // Within one pixel at edgePx inside the rim, alpha moves from EdgeAlpha to FillAlpha; with
        // edgePx 3 that is from 2.5 to 3.5 px in.
        return Mathf.Lerp(look.EdgeAlpha, look.FillAlpha, Mathf.Clamp(insidePx - edgePx + 0.5f, 0, 1)) * coverage;
    }

    /// <summary>A decal of the given size from a per-pixel alpha, as an Albedo and a Glow texture.</summary>
    private static AimTexture Decal(int w, int h, Func<int, int, float> alpha)
    {
        var coverage = new float[w * h];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
            coverage[y * w + x] = alpha(x, y);
        return new AimTexture(TelegraphEdge.Texture(w, h, coverage, false), TelegraphEdge.Texture(w, h, coverage, true));
    }

    /// <summary>Grey under an alpha - an RGBA texture.</summary>
    private static ImageTexture Rgba(int w, int h, float[] grey, float[] alpha)
    {
        var rgba = new byte[w * h * 4];
        // grey must be at least as long as alpha.
        for (var i = 0; i < alpha.Length; i++)
        {
            rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = (byte)Mathf.RoundToInt(Mathf.Clamp(grey[i], 0, 1) * 255f);
            rgba[i * 4 + 3] = (byte)Mathf.RoundToInt(Mathf.Clamp(alpha[i], 0, 1) * 255f);
        }
        return ImageTexture.CreateFromImage(Image.CreateFromData(w, h, false, Image.Format.Rgba8, rgba));
    }
}
