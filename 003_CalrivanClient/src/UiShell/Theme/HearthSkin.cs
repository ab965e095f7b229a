using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.UiShell.Theme;

/// <summary>
/// The tile-sheet window chrome of Hearth &amp; Harvest: <c>wood_frame.png</c> framing every
/// window and <c>paper_page.png</c> as the page behind each Almanac tab — plus the rules,
/// glyph badges and hand-painted cards that belong to that same ground, so a section head,
/// a stat chip and a window frame read as one surface (ui-design spec 3.2).
///
/// <para>Every bespoke surface below is tinted wood, so they are one texture in one
/// concept.</para>
/// </summary>
public static class HearthSkin
{
    private const string Folder = "res://themes/skin/";

    /// <summary>The border the frame tile keeps unstretched on each side.</summary>
    private const int FrameMargin = 24;

    /// <summary>How far the page margin reaches before the inner border begins.</summary>
    private const int PageMargin = 20;

    /// <summary>
    /// How far the page writing margin extends to each side of the window edge (spec 3.3).
    /// </summary>
    public const int PageBleed = 4;

    /// <summary>The air below a section head's rule.</summary>
    private const int RuleGap = 6;

    private static Godot.StyleBoxTexture? _frame;

    private static Godot.StyleBoxTexture? _page;

    /// <summary>The theme whose page the skin dresses.</summary>
    public const string PageBasis = "day";

    /// <summary>The theme type the "worn" mark of a dressed page is kept under.</summary>
    private const string MarkType = "HearthSkin";

    /// <summary>The atlas cell each glyph sits in: it is square, so the grid is too.</summary>
    private const int GlyphCell = 64;

    /// <summary>Glyphs in a row of the atlas.</summary>
    private const int GlyphColumns = 8;

    /// <summary>How far the wood is darkened for rails and cards.</summary>
    private const float RailShade = 0.62f;

    private static Godot.Texture2D? _atlas;

    private static Godot.StyleBoxTexture? _rail;

    private static readonly Dictionary<SkinGlyph, Godot.Texture2D> _glyphs = new();

    /// <summary>What the skin dresses: the day page and dusk.</summary>
    public static bool AppliesTo(string theme) => theme is PageBasis or "dusk";

    /// <summary>The wood frame around every window.</summary>
    public static Godot.StyleBoxTexture Frame => _frame ?? (_frame = Tiled("wood_frame.png", FrameMargin));

    /// <summary>The paper page behind each Almanac tab.</summary>
    public static Godot.StyleBoxTexture Page => _page ?? (_page = Tiled("paper_page.png", PageMargin));

    /// <summary>Whether the control's theme has been dressed by <see cref="Dress"/>.</summary>
    public static bool Worn(Godot.Control control)
    {
        // This reads the mark that Dress writes.
        return control.HasThemeConstant("worn", MarkType);
    }

    /// <summary>The day page, dressed the way the skin dresses it.</summary>
    public static Godot.Theme LoadPage()
    {
        // Reuse hands back the cached Theme, so Dress mutates a resource other holders share;
        // Dress's early return keeps repeat loads harmless.
        var page = Godot.ResourceLoader.Load<Godot.Theme>("res://themes/day.tres", cacheMode: Godot.ResourceLoader.CacheMode.Reuse);
        Dress(page);
        return page;
    }

    /// <summary>
    /// Dresses a page with the section-head rule and marks it as worn.
    ///
    /// <para>Idempotent, so a shared resource may visit it often.</para>
    /// </summary>
    public static void Dress(Godot.Theme theme)
    {
        // The mark alone decides, so a theme that is already marked is never re-dressed.
        if (theme.HasConstant("worn", MarkType)) return;
        theme.SetConstant("worn", MarkType, 1);

        // The rule fades in the madder token at 55%.
        Godot.Color rule = theme.GetColor("madder", "Tokens");
        // "with" keeps the madder RGB and replaces only the alpha.
        var fade = new Godot.StyleBoxTexture
        {
            Texture = Godot.GD.Load<Godot.Texture2D>(Folder + "rule_fade.png"),
            TextureMarginTop = 0,
            TextureMarginBottom = 2,
            AxisStretchHorizontal = Godot.StyleBoxTexture.AxisStretchMode.Stretch,
            ModulateColor = rule with { A = 0.55f },
        };
        // This leaves RuleGap (6 px) below the rule.
        fade.ContentMarginBottom = RuleGap;
        theme.SetStylebox("normal", "SectionHead", fade);
    }

    /// <summary>One glyph cut from the atlas, cached per glyph.</summary>
    public static Godot.Texture2D Glyph(SkinGlyph glyph)
    {
        // A cached glyph texture is one shared instance, so every Badge with that glyph holds the
        // same object.
        if (_glyphs.TryGetValue(glyph, out Godot.Texture2D? cached))
        {
            return cached;
        }

        // The atlas loads once, on the first uncached glyph.
        _atlas ??= Godot.GD.Load<Godot.Texture2D>(Folder + "glyphs.png");

        // The enum value is the row-major cell index. For example, 10 gives column 2 and row 1, so
        // the region is (128, 64, 64, 64).
        int index = (int)glyph;
        var texture = new Godot.AtlasTexture
        {
            Atlas = _atlas,
            Region = new Godot.Rect2(
                index % GlyphColumns * GlyphCell,
                index / GlyphColumns * GlyphCell,
                GlyphCell,
                GlyphCell),
        };
        _glyphs[glyph] = texture;
        return texture;
    }

    /// <summary>Puts a glyph on a button as its icon, no wider than <paramref name="side"/>.</summary>
    public static void Badge(Godot.Button button, SkinGlyph glyph, int side = 26)
    {
        button.Icon = Glyph(glyph);
        button.ExpandIcon = false;
        // ExpandIcon is off, and this caps the drawn icon width at side, which defaults to 26
        // against a 64 px cell.
        button.AddThemeConstantOverride("icon_max_width", side);
    }

    /// <summary>The shaded wood rail, shared.</summary>
    public static Godot.StyleBoxTexture Rail => _rail ?? (_rail = RailBox());

    /// <summary>A fresh shaded wood card with its own padding.</summary>
    public static Godot.StyleBoxTexture Card(int padX, int padY)
    {
        // A fresh box per call keeps per-card padding off the shared Rail.
        Godot.StyleBoxTexture card = RailBox();
        card.ContentMarginLeft = card.ContentMarginRight = padX;
        card.ContentMarginTop = card.ContentMarginBottom = padY;
        return card;
    }

    private static Godot.StyleBoxTexture RailBox()
    {
        Godot.StyleBoxTexture box = Tiled("wood_frame.png", FrameMargin);
        // RGB is multiplied by 0.62 and alpha stays 1.
        box.ModulateColor = new Godot.Color(RailShade, RailShade, RailShade, 1f);
        // Card overwrites this 8 px default on both axes.
        box.SetContentMarginAll(8f);
        return box;
    }

    private static Godot.StyleBoxTexture Tiled(string file, int margin)
    {
        // Equal margins keep each corner unstretched, and the middle tiles on both axes.
        return new Godot.StyleBoxTexture
        {
            Texture = Godot.GD.Load<Godot.Texture2D>(Folder + file),
            TextureMarginLeft = margin,
            TextureMarginTop = margin,
            TextureMarginRight = margin,
            TextureMarginBottom = margin,
            AxisStretchHorizontal = Godot.StyleBoxTexture.AxisStretchMode.Tile,
            AxisStretchVertical = Godot.StyleBoxTexture.AxisStretchMode.Tile,
        };
    }
}
