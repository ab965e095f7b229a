using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>A beam lane on the ground. It shows a capsule outline at the attack's own width and a fill that grows
/// while the attack charges. When it strikes it shows a white flash, and an opaque rim runs around the whole lane.</summary>
public partial class TelegraphDecal : Node3D
{
    private static readonly Color RedOrange = new(1f, 0.22f, 0.1f);
    private static readonly Color Dryrot = new(0.8f, 0.35f, 1f);
    private static readonly Color StrikeWhite = new(1f, 0.93f, 0.8f);
    private static ImageTexture? s_fill;
    /// <summary>
    /// Keyed by the radius in whole centimetres and the length in 0.25 m steps, so lanes that round
    /// alike share one texture pair.
    /// </summary>
    private static readonly Dictionary<(int WidthCm, int LengthCm), CapsuleTextures> s_capsules = [];

    /// <summary>
    /// ScaleX and ScaleZ are the padded atlas size over the drawn capsule size. The decal is
    /// enlarged by them so the capsule, not the padding, spans the lane.
    /// </summary>
    private sealed record CapsuleTextures(ImageTexture Albedo, ImageTexture Glow, float ScaleX, float ScaleZ);

    // A lane is three Decals and one mesh. The Decals are the capsule outline, the charge fill and, for big AoEs,
    // an inset inner outline. The mesh is the rim drawn around the lane.
    private readonly Decal _outline;
    private readonly Decal _fill;
    private readonly Decal _inner;
    private readonly MeshInstance3D _rim;
    /// <summary>
    /// Zero marks the rim as stale. Show never gets this far with a zero length, so the next Show
    /// always rebuilds the rim.
    /// </summary>
    private Vector2 _rimSize;

    /// <summary>
    /// Cut points are world X/Z pairs, and LocalCuts moves them into the lane's frame.
    /// </summary>
    private RimCut[] _cuts = [];

    /// <summary>The dark rim around the whole lane, drawn opaque.</summary>
    private static readonly Color RimColour = new(0.08f, 0.03f, 0.02f, 0.9f);
    private static StandardMaterial3D? s_rimMaterial;

    /// <summary>The rim's width in metres.</summary>
    public const float RimMetres = 0.12f;
    private const float RimLift = 0.04f;

    public TelegraphDecal()
    {
        Name = nameof(TelegraphDecal);
        s_fill ??= Texture();
        if (s_rimMaterial == null)
        {
            s_rimMaterial = Mats.Unshaded(RimColour);
            // The rim is drawn from both sides.
            s_rimMaterial.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        }
        // The decals' CullMask leaves out layer bit 4, so they never project onto the rim.
        _rim = new MeshInstance3D { Name = "Rim", MaterialOverride = s_rimMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 4u };

        _outline = Make(s_fill);
        _fill = Make(s_fill);
        _inner = Make(s_fill);
        AddChild(_rim);
        AddChild(_outline);
        AddChild(_fill);
        AddChild(_inner);
        Visible = false;
    }

    /// <summary>True while the lane also shows its inner oval.</summary>

    public bool Doubled => Visible && _inner.Visible;

    /// <summary>progress fills the lane from the caster toward the tip; dryrot recolours it to the beam's own.</summary>
    public void Show(Vector3 start, Vector3 end, float halfWidth, float progress, bool dryrot = false, bool big = false)
    {
        var delta = end - start;
        delta.Y = 0f;
        var length = delta.Length();
        // This also guards the division by length just below.
        if (length < 0.01f)
        {
            Visible = false;
            return;
        }

        var dir = delta / length;
        // This yaw turns local +Z onto dir, so a decal's Z size runs along the lane.
        var basis = new Basis(Vector3.Up, Mathf.Atan2(dir.X, dir.Z));
        var p = Mathf.Clamp(progress, 0f, 1f);

        Visible = true;
        // The capsule adds a half-width cap at each end: length 4 and halfWidth 0.5 give 5 m.
        var outlineLength = length + halfWidth * 2f;
        var outlineMid = start + dir * (length * 0.5f);
        var outlineTextures = Capsule(halfWidth, length);
        _outline.TextureAlbedo = outlineTextures.Albedo;
        _outline.TextureEmission = outlineTextures.Glow;
        // Y is the projection depth. X and Z are scaled up by the atlas padding.
        _outline.Size = new Vector3(halfWidth * 2f * outlineTextures.ScaleX, 2f, outlineLength * outlineTextures.ScaleZ);
        _outline.GlobalTransform = new Transform3D(basis, outlineMid);
        // The rim mesh is rebuilt only when the lane's size or its cuts change. It sits slightly above the
        // ground so it doesn't z-fight with it.
        var rimSize = new Vector2(halfWidth, length);
        if (rimSize != _rimSize)
        {
            _rimSize = rimSize;
            _rim.Mesh = LaneRim.Mesh(halfWidth, length, RimMetres, LocalCuts(basis, outlineMid));
        }
        _rim.GlobalTransform = new Transform3D(basis, outlineMid + new Vector3(0f, RimLift, 0f));
        _rim.Visible = true;
        _outline.Modulate = dryrot ? Dryrot : RedOrange;

        // The fill grows from the caster end toward the tip. Its length and its centre both follow progress.
        _fill.Visible = p > 0f;
        // Keeps the size nonzero. At p = 0 the fill is hidden anyway.
        _fill.Size = new Vector3(halfWidth * 2f, 2f, Mathf.Max(length * p, 0.01f));
        // The fill is centred at half its own length, so its back edge stays on start: length 4
        // and p 0.5 give a 2 m fill centred 1 m out.
        _fill.GlobalTransform = new Transform3D(basis, start + dir * (length * p * 0.5f));
        // As p rises, red-orange loses green from 0.3 to 0.1 and dryrot gains red from 0.75 to 1.
        _fill.Modulate = dryrot ? new Color(0.75f + 0.25f * p, 0.35f, 1f) : new Color(1f, 0.3f - 0.2f * p, 0.1f);
        // The outline and the fill share one emission curve.
        _outline.EmissionEnergy = _fill.EmissionEnergy = TelegraphEdge.Emission(p);
        // This must run after the outline's colour and emission are set, because the inner copies
        // them. The 0.6 floor keeps the inset radius at 0.3 or more.
        ShowInner(basis, outlineMid, halfWidth, length, big && halfWidth >= 0.6f);
    }

    /// <summary>A big AoE's inner oval. It is the same capsule outline again, inset by 0.3m, with the outline's colour
    /// and emission energy.</summary>
    private void ShowInner(Basis basis, Vector3 mid, float halfWidth, float length, bool show)
    {
        _inner.Visible = show;
        if (!show)
        {
            return;
        }

        var innerWidth = halfWidth - 0.3f;
        var innerTextures = Capsule(innerWidth, length);
        _inner.TextureAlbedo = innerTextures.Albedo;
        _inner.TextureEmission = innerTextures.Glow;
        _inner.Size = new Vector3(innerWidth * 2f * innerTextures.ScaleX, 2f, (length + innerWidth * 2f) * innerTextures.ScaleZ);
        _inner.GlobalTransform = new Transform3D(basis, mid);
        _inner.Modulate = _outline.Modulate;
        _inner.EmissionEnergy = _outline.EmissionEnergy;
    }

    public void ShowStrike(Vector3 start, Vector3 end, float halfWidth, float fade)
    {
        // No big flag is passed, so the inner oval is hidden and the emission sits at
        // EmissionStrike.
        Show(start, end, halfWidth, 1f);
        _fill.Visible = false; // the strike is a flash, not a charge meter
        // A fade of 1 gives alpha 0.7, and a fade of 0 hides the outline.
        _outline.Modulate = new Color(StrikeWhite, 0.7f * Mathf.Clamp(fade, 0f, 1f));
    }

    /// <summary>Keeps only the lane's outline: the fill and the rim are hidden.</summary>
    public void EdgeOnly()
    {
        // This lasts only until the next Show, which sets both again.
        _fill.Visible = false;
        _rim.Visible = false;
    }

    public void HideLane()
    {
        // The children keep their own visibility, and Show sets it again.
        Visible = false;
    }

    /// <summary>Cut the rim back where the other lanes are, so it runs around the lane and does not pass through them.</summary>
    public void CutRim(RimCut[] others) { _cuts = others; _rimSize = Vector2.Zero; }

    private RimCut[] LocalCuts(Basis basis, Vector3 mid)
    {
        // An empty list is returned as it is.
        if (_cuts.Length == 0)
        {
            return _cuts;
        }
        var toLocal = basis.Inverse();
        var relative = new RimCut[_cuts.Length];
        for (var i = 0; i < relative.Length; i++)
        {
            var cut = _cuts[i];
            // The points are lifted to the lane's height so only the flat offset gets rotated.
            relative[i] = new RimCut(
                Flat(toLocal * (new Vector3(cut.A.X, mid.Y, cut.A.Y) - mid)),
                Flat(toLocal * (new Vector3(cut.B.X, mid.Y, cut.B.Y) - mid)),
                cut.Radius);
        }
        return relative;
    }

    private static Vector2 Flat(Vector3 p) => new(p.X, p.Z);

    /// <summary>
    /// _fill keeps this shared texture. Show replaces it on the outline and the inner oval. The
    /// fades soften the projection at its top and bottom.
    /// </summary>
    private static Decal Make(Texture2D texture) => new()
    {
        TextureAlbedo = texture,
        TextureEmission = texture,
        EmissionEnergy = RimMetres,
        // Every render layer except the rim's own (4).
        CullMask = 1048571u,
        UpperFade = 0.3f,
        LowerFade = 0.3f,
    };

    /// <summary>Lane lengths are rounded to this step so the capsule texture cache stays small.</summary>
    private const float LengthStep = 0.25f;

    /// <summary>Builds the capsule outline textures for a lane of radius r and the given length, or returns them
    /// from the cache. The textures come with their scale relative to the capsule.</summary>
    private static CapsuleTextures Capsule(float r, float length)
    {
        // The texture is built from the rounded length, and Show stretches it to the real one.
        var steps = Mathf.RoundToInt(length / LengthStep);
        var key = (Mathf.RoundToInt(r * 100f), steps);
        if (s_capsules.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // The cache is only a safety net: it is cleared once it holds more than 32 shapes.
        if (s_capsules.Count > 32)
        {
            s_capsules.Clear();
        }

        // The texture's longest side is capped at MaxPx, so a long lane lowers the density instead of growing
        // the texture.
        var side = r * 2f;
        var totalLength = steps * LengthStep + side;
        // For example, r 0.5 and length 10 give 11 m, and 512 / 11 is about 46.5 px/m, under the
        // 48 cap.
        var density = Mathf.Min(TelegraphEdge.PxPerMetre, TelegraphEdge.MaxPx / totalLength);
        // Each side is at least 8 px.
        var width = Mathf.Max(8, Mathf.RoundToInt(side * density));
        var texLength = Mathf.Max(8, Mathf.RoundToInt(totalLength * density));
        // Pad each side up to the atlas block.
        var atlasWidth = TelegraphEdge.AtlasSide(width);
        var atlasLength = TelegraphEdge.AtlasSide(texLength);
        var radius = width * 0.5f;
        var baseMid = atlasWidth * 0.5f;
        // The length padding is split evenly between both ends. The width padding is centred
        // through baseMid.
        var shift = (atlasLength - texLength) * 0.5f;
        var alpha = new float[atlasWidth * atlasLength];
        for (var y = 0; y < atlasLength; y++)
        {
            // The row is clamped to the straight part between the two cap centres, so the distance
            // is to the spine. Mid-lane only dx counts, and cap rows measure from the cap centre.
            var centerY = shift + Mathf.Clamp(y + 0.5f - shift, radius, texLength - radius);
            for (var x = 0; x < atlasWidth; x++)
            {
                var dx = x + 0.5f - baseMid;
                var dy = y + 0.5f - centerY;
                // This is positive inside the capsule, in pixels, and Outline takes it as
                // insidePx.
                var outside = radius - Mathf.Sqrt(dx * dx + dy * dy);
                alpha[(y * atlasWidth) + x] = TelegraphEdge.Outline(outside, x, y, density);
            }
        }

        var textures = new CapsuleTextures(
            TelegraphEdge.Texture(atlasWidth, atlasLength, alpha, false),
            TelegraphEdge.Texture(atlasWidth, atlasLength, alpha, true),
            (float)atlasWidth / width,
            (float)atlasLength / texLength);
        s_capsules[key] = textures;
        return textures;
    }

    private static ImageTexture Texture()
    {
        // A noise-jittered band around the edges of a 64x256 texture. It has brighter diagonal stripes every
        // 48 rows and a solid band at the far end.
        var noise = new FastNoiseLite { Seed = 17, Frequency = 0.11f };
        var image = Image.CreateEmpty(64, 256, false, Image.Format.Rgba8);
        for (var y = 0; y < 256; y++)
            for (var x = 0; x < 64; x++)
            {
                // Pixel distance to the nearest long edge. The next line gives the distance to the
                // nearest end.
                var backDist = Mathf.Min(x, 63 - x);
                var tipDist = Mathf.Min(y, 255 - y);
                // The noise moves the edge by up to 7 px either way.
                var inside = Mathf.Min(backDist, tipDist) + noise.GetNoise2D(x * 2f, y * 2f) * 7f;
                var band = 0.38f * Mathf.SmoothStep(0f, 6f, inside);
                // |x - 32| bends each stripe into a V. Stripes are 10 rows out of every 48.
                if (Mathf.PosMod(y + Mathf.Abs(x - 32f) * 1.2f, 48f) < 10f)
                    band = Mathf.Min(band + 0.2f, 0.58f);
                // Rows 243 to 255 form the solid band, softened over 3 px at the side edges.
                if (y > 242) band = Mathf.Max(band, 0.78f * Mathf.SmoothStep(0f, 3f, backDist));
                image.SetPixel(x, y, new Color(1f, 1f, 1f, band));
            }
        return ImageTexture.CreateFromImage(image);
    }
}
