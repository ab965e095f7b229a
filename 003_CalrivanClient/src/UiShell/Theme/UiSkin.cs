using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.UiShell.Theme;

/// <summary>The hand-made look is one set of drawn tiles dressed over the day and dusk themes. The plate is worn
/// once onto shared resources (<see cref="Dress"/>); calling <see cref="Dress"/> twice never stacks anything,
/// because the dressed theme carries a stamp.</summary>
public static partial class UiSkin
{
    private const string Folder = "res://themes/skin/";

    /// <summary>The frame's and the page's tile margins.</summary>
    private const int FrameMargin = 24;
    private const int PageMargin = 20;

    public const int PageBleed = 4;
    private const int RuleGap = 6;

    /// <summary>Made once, on first use.</summary>
    private static StyleBoxTexture? _frame;
    private static StyleBoxTexture? _page;

    /// <summary>The page basis the skin clothes besides dusk.</summary>
    public const string PageBasis = "day";
    /// <summary>The theme type the skin's stamp is written under.</summary>
    private const string MarkType = "UiSkin";

    public const int FrameReach = 6;
    public const int EmblemRoom = 42;

    /// <summary>The alpha of the muted label variation's ink.</summary>
    private const float MutedInkAlpha = 0.72f;

    /// <summary>The glyph atlas layout, and how far the rail's cloth is shaded towards darkness.</summary>
    private const int GlyphCell = 64;
    private const int GlyphColumns = 8;
    private const float RailShade = 0.62f;

    private static Texture2D? _atlas;

    private static StyleBoxTexture? _rail;
    private static Texture2D? _fitting;

    /// <summary>The slot well, made once: its colour arrives as the tint, so one resource serves every slot.</summary>
    private static StyleBoxTexture? _well;
    private static StyleBoxFlat? _trim;

    private const int TrimWidth = 2;
    /// <summary>The fittings are drawn at half size over the trim stroke.</summary>
    private const float TrimFittingScale = 0.5f;
    private const int EmblemSide = 34;
    private const int PlaqueMargin = 14;
    private const int TabMargin = 12;
    private const int WellMargin = 12;

    private static readonly Dictionary<string, SkinGlyph> Emblems = new(StringComparer.Ordinal)
    {
        ["PauseMenu"] = SkinGlyph.Hearth,
        ["SettingsWindow"] = SkinGlyph.Cog,
    };
    private static readonly Dictionary<SkinGlyph, Texture2D> _glyphs = new();
    private static readonly Color TrimBrass = new(0.7764706f, 0.61960787f, 0.29803923f, 1f);
    private static readonly Color RuleGroove = new(0.078431375f, 0.05490196f, 0.039215688f, 0.7f);

    /// <summary>The tint a hovered tab wears.</summary>
    private static readonly Color HoverTint = new(1.25f, 1.15f, 1.05f, 1f);

    /// <summary>True when <paramref name="theme"/> is one of the themes the skin clothes — day or dusk.
    /// High contrast keeps its own look.</summary>
    public static bool AppliesTo(string theme) => theme is PageBasis or "dusk";

    /// <summary>The tiled wood frame, made once.</summary>
    public static StyleBoxTexture Frame => _frame ?? (_frame = Tiled("wood_frame.png", FrameMargin));

    /// <summary>The tiled paper page, made once.</summary>
    public static StyleBoxTexture Page => _page ?? (_page = Tiled("paper_page.png", PageMargin));

    /// <summary>True once the theme the control reads carries the skin's stamp.</summary>
    public static bool Worn(Control control) => control.HasThemeConstant("worn", MarkType);

    /// <summary>True while the active theme is one the skin clothes.</summary>
    public static bool Active { get; private set; }

    internal static void Follow(string theme) => Active = AppliesTo(theme);

    /// <summary>The generated day resource with this skin worn over it.</summary>
    public static Godot.Theme LoadPage()
    {
        // CacheMode.Reuse hands back the cached instance, so the dressing below changes the
        // resource every user of day.tres shares.
        Godot.Theme theme = ResourceLoader.Load<Godot.Theme>("res://themes/day.tres", null, ResourceLoader.CacheMode.Reuse)!;
        Dress(theme);
        return theme;
    }

    /// <summary>Clothes a resource: wood buttons, tab strip, fields, and a ruled section head. It runs once per
    /// theme — the stamp ensures it.</summary>
    public static void Dress(Godot.Theme theme)
    {
        // A second pass would read back the boxes the first pass already set and build over them;
        // this stamp is the only guard against that.
        if (theme.HasConstant("worn", MarkType))
        {
            return;
        }

        // Worn tests for this same constant, so any control under a dressed theme reports true.
        theme.SetConstant("worn", MarkType, 1);
        // The madder colour, and every colour read below, must be declared under the Tokens type
        // of the theme being dressed.
        Color rule = theme.GetColor("madder", UiTokens.ThemeType);
        var head = new StyleBoxTexture
        {
            Texture = GD.Load<Texture2D>(Folder + "rule_fade.png"),
            TextureMarginTop = 0,
            TextureMarginBottom = 2,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            ModulateColor = new Color(rule, 0.55f),
            ContentMarginBottom = RuleGap,
        };
        theme.SetStylebox("normal", "SectionHead", head);

        DressButtons(theme);
        DressTabs(theme);
        DressFields(theme);
    }

    /// <summary>The form controls: the check buttons and boxes become ledgers with drawn check marks, the
    /// option button becomes a plaque, and the slider takes a well, a madder grab area and a brass knob.</summary>
    private static void DressFields(Godot.Theme theme)
    {
        Color edge = theme.GetColor("wood_line", UiTokens.ThemeType);
        Color sunken = theme.GetColor("paper_sunken", UiTokens.ThemeType);
        Color rule = theme.GetColor("madder", UiTokens.ThemeType);

        foreach (string kind in new[] { "CheckButton", "CheckBox" })
        {
            // Read before this kind's boxes are replaced, so both ledgers are built over the
            // theme's own normal box.
            StyleBox source = theme.GetStylebox("normal", kind);
            StyleBoxFlat off = Ledger(source, Colors.Transparent, edge);
            // Only the alpha changes: the hover wash is the sunken paper colour at 0.5 alpha,
            // whatever alpha it had.
            Color straddleof = sunken;
            straddleof.A = 0.5f;

            // The hovered ledger is a half-clear wash of the sunken paper.
            StyleBoxFlat onto = Ledger(source, straddleof, edge);

            // Pressed shares the plain ledger; the checked state shows through the check icons,
            // not the box.
            foreach (string box in new[] { "normal", "pressed", "disabled" })
            {
                theme.SetStylebox(box, kind, off);
            }

            foreach (string box in new[] { "hover", "hover_pressed" })
            {
                theme.SetStylebox(box, kind, onto);
            }
        }

        Texture2D state = GD.Load<Texture2D>(Folder + "check_on.png");
        Texture2D empty = GD.Load<Texture2D>(Folder + "check_off.png");

        foreach (string kind in new[] { "CheckButton", "CheckBox" })
        {
            foreach (string box in new[] { "checked", "checked_disabled", "radio_checked", "radio_checked_disabled" })
            {
                theme.SetIcon(box, kind, state);
            }

            foreach (string box in new[] { "unchecked", "unchecked_disabled", "radio_unchecked", "radio_unchecked_disabled" })
            {
                theme.SetIcon(box, kind, empty);
            }
        }

        Color barefaced = theme.GetColor("on_wood", UiTokens.ThemeType);
        // The pressed option button uses the hover tile, not a madder one.
        Plaques(theme, "OptionButton", "plaque_wood", "plaque_wood_hover", "plaque_wood_hover");
        foreach (string letter in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "font_hover_pressed_color" })
        {
            theme.SetColor(letter, "OptionButton", barefaced);
        }

        Color barefaceddis = barefaced;
        // The disabled ink is the on-wood colour at a fixed alpha of 0.55.
        barefaceddis.A = 0.55f;
        theme.SetColor("font_disabled_color", "OptionButton", barefaceddis);
        theme.SetIcon("arrow", "OptionButton", GD.Load<Texture2D>(Folder + "arrow.png"));

        var well = new StyleBoxFlat
        {
            BgColor = theme.GetColor("slot_well", UiTokens.ThemeType),
            ContentMarginTop = 3,
            ContentMarginBottom = 3,
        };
        well.SetCornerRadiusAll(3);
        var grip = new StyleBoxFlat { BgColor = rule, ContentMarginTop = 3, ContentMarginBottom = 3 };
        grip.SetCornerRadiusAll(3);
        theme.SetStylebox("slider", "HSlider", well);
        foreach (string box in new[] { "grabber_area", "grabber_area_highlight" })
        {
            theme.SetStylebox(box, "HSlider", grip);
        }

        theme.SetIcon("grabber", "HSlider", GD.Load<Texture2D>(Folder + "knob.png"));
        theme.SetIcon("grabber_highlight", "HSlider", GD.Load<Texture2D>(Folder + "knob_hover.png"));

        // The toast's body becomes the wooden plaque.
        StyleBox body = theme.GetStylebox("panel", "Toast");
        theme.SetStylebox("panel", "Toast", Part("plaque_wood.png", PlaqueMargin, body));
    }

    /// <summary>The primary and the secondary buttons tile their own plaques, madder and wood, with the
    /// on-wood ink as their letters.</summary>
    private static void DressButtons(Godot.Theme theme)
    {
        Color barefaced = theme.GetColor("on_wood", UiTokens.ThemeType);

        // Buttons press to madder; secondary buttons also press to madder but rest on wood.
        Plaques(theme, "Button", "plaque_madder", "plaque_madder_hover", "plaque_madder");
        Plaques(theme, "SecondaryButton", "plaque_wood", "plaque_wood_hover", "plaque_madder");
        foreach (string type in new[] { "Button", "SecondaryButton" })
        {
            foreach (string letter in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color", "font_focus_color" })
            {
                theme.SetColor(letter, type, barefaced);
            }

            Color barefacedDisabled = barefaced;
            barefacedDisabled.A = 0.55f;
            theme.SetColor("font_disabled_color", type, barefacedDisabled);
        }
    }

    /// <summary>Swaps the button boxes for plaque tiles: normal, hover, pressed, the chosen state's hover and
    /// disabled, each built over the type's existing normal box.</summary>
    private static void Plaques(Godot.Theme theme, string type, string normal, string hover, string chosen)
    {
        // Read once, before normal is overwritten, so all five boxes build over the original
        // normal box and not over the new tile.
        StyleBox floor = theme.GetStylebox("normal", type);
        theme.SetStylebox("normal", type, Part(normal + ".png", PlaqueMargin, floor));
        theme.SetStylebox("hover", type, Part(hover + ".png", PlaqueMargin, floor));
        theme.SetStylebox("pressed", type, Part(chosen + ".png", PlaqueMargin, floor));
        // Hover-pressed and disabled use the same tiles for every type, whatever tiles were passed
        // in.
        theme.SetStylebox("hover_pressed", type, Part("plaque_madder_hover.png", PlaqueMargin, floor));
        theme.SetStylebox("disabled", type, Part("plaque_off.png", PlaqueMargin, floor));
    }

    /// <summary>Both tab strips tile the drawn tabs: lit when selected, dim otherwise, and the dim tab
    /// brightened by the hover tint when hovered, with the on-wood ink for unselected letters.</summary>
    private static void DressTabs(Godot.Theme theme)
    {
        Color letters = theme.GetColor("on_wood", UiTokens.ThemeType);
        foreach (string type in new[] { "TabBar", "TabContainer" })
        {
            // Read before tab_selected is overwritten, so all four tab boxes build over the
            // original selected box.
            StyleBox floor = theme.GetStylebox("tab_selected", type);
            StyleBoxTexture lit = Part("tab_on.png", TabMargin, floor);
            StyleBoxTexture dim = Part("tab_off.png", TabMargin, floor);
            theme.SetStylebox("tab_selected", type, lit);
            theme.SetStylebox("tab_unselected", type, dim);
            // Disabled tabs share the unselected box instance.
            theme.SetStylebox("tab_disabled", type, dim);
            // A separate box, since the tint is carried on the box; HoverTint's channels above 1
            // brighten the dim tile.
            theme.SetStylebox("tab_hovered", type, Part("tab_off.png", TabMargin, floor, HoverTint));
            theme.SetColor("font_unselected_color", type, letters);
            theme.SetColor("font_hovered_color", type, Colors.White);
        }
    }

    /// <summary>The shared well for a slot. The texture is fixed; the colour arrives as the tint the caller
    /// computed.</summary>
    public static StyleBoxTexture Well(Color tint)
    {
        // Every call returns this one instance.
        _well ??= new StyleBoxTexture
        {
            Texture = GD.Load<Texture2D>(Folder + "slot_well.png"),
            TextureMarginLeft = WellMargin,
            TextureMarginTop = WellMargin,
            TextureMarginRight = WellMargin,
            TextureMarginBottom = WellMargin,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.TileFit,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.TileFit,
        };
        // Written on the shared instance, so the box carries the tint of the most recent call.
        _well.ModulateColor = tint;
        return _well;
    }

    /// <summary>Stamps the corner fitting at every corner of a plate, mirrored across the plate's own axes so
    /// one picture serves all four corners.</summary>
    /// <param name="scale">The corner pieces' own draw scale.</param>
    public static void DrawFittings(CanvasItem item, Rect2 rect, float scale = 1f)
    {
        _fitting ??= GD.Load<Texture2D>(Folder + "corner_fitting.png");
        // Each pair is (right edge, bottom edge); together the four pairs cover every corner once.
        foreach ((bool minIsMax, bool minIsMaxY) in new[]
        {
            (false, false), (true, false), (false, true), (true, true),
        })
        {
            bool right = minIsMax;
            bool bottom = minIsMaxY;
            var corner = new Vector2(right ? rect.End.X : rect.Position.X, bottom ? rect.End.Y : rect.Position.Y);
            // A negative scale mirrors that axis, so the texture drawn at the local origin grows
            // inward from each corner. With scale 0.5, the bottom-right corner draws at (-0.5,
            // -0.5), up and to the left of rect.End.
            item.DrawSetTransform(corner, 0, new Vector2(right ? -scale : scale, bottom ? -scale : scale));
            item.DrawTexture(_fitting, Vector2.Zero);
        }

        // The transform persists on the canvas item, so it must be reset or later draws would land
        // mirrored and offset.
        item.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>The frame joinery: a brass stroke radiused with the plate, with half-size fittings at every
    /// corner.</summary>
    public static void DrawTrim(CanvasItem item, Rect2 rect, int radius)
    {
        // Made once, but the width and radius are set on every call because the radius differs per
        // caller.
        _trim ??= new StyleBoxFlat { DrawCenter = false, BorderColor = TrimBrass, AntiAliasing = true };
        _trim.SetBorderWidthAll(TrimWidth);
        _trim.SetCornerRadiusAll(radius);
        item.DrawStyleBox(_trim, rect);
        DrawFittings(item, rect, TrimFittingScale);
    }

    /// <summary>The glyph registered for a surface's name, if any.</summary>
    public static SkinGlyph? Emblem(string name)
    {
        // Registration may come from another thread, so reads and writes both take this lock.
        lock (Emblems)
        {
            return Emblems.TryGetValue(name, out SkinGlyph glyph) ? glyph : null;
        }
    }

    /// <summary>Registers a glyph for a surface by its window name.</summary>
    public static void SetEmblem(string name, SkinGlyph glyph)
    {
        ArgumentNullException.ThrowIfNull(name);
        lock (Emblems)
        {
            Emblems[name] = glyph;
        }
    }

    /// <summary>Draws a glyph at the left of a band, centred vertically, no larger than the emblem side.</summary>
    public static void DrawEmblem(CanvasItem item, Rect2 band, SkinGlyph glyph)
    {
        // Capped at 34 and at the band height plus 6. A 20 px band gives a 26 px glyph,
        // overhanging it by 3 px above and below; a 40 px band gives 34.
        float side = Mathf.Min(EmblemSide, band.Size.Y + 6);
        item.DrawTextureRect(
            Glyph(glyph),
            new Rect2(band.Position.X, band.GetCenter().Y - side / 2f, side, side),
            false);
    }

    /// <summary>The title rule: a dark groove line with a brass line just below it.</summary>
    public static void DrawTitleRule(CanvasItem item, float left, float right, float y)
    {
        // A 1 px groove sits just above y, and a 1.5 px brass line sits just below it.
        item.DrawLine(new Vector2(left, y - 1), new Vector2(right, y - 1), RuleGroove, 1);
        item.DrawLine(new Vector2(left, y + 0.5f), new Vector2(right, y + 0.5f), TrimBrass, 1.5f);
    }

    /// <summary>The icon for a glyph: one atlas, eight cells wide, cut once per glyph and cached.</summary>
    public static Texture2D Glyph(SkinGlyph glyph)
    {
        if (_glyphs.TryGetValue(glyph, out Texture2D cached))
        {
            return cached;
        }

        _atlas ??= GD.Load<Texture2D>(Folder + "glyphs.png");
        // The enum value is the atlas position, so reordering SkinGlyph moves every icon. Index 10
        // gives column 2 and row 1, which is the region (128, 64, 64, 64).
        int index = (int)glyph;
        var region = new AtlasTexture
        {
            Atlas = _atlas,
            Region = new Rect2(
                (index % GlyphColumns) * GlyphCell,
                (index / GlyphColumns) * GlyphCell,
                GlyphCell,
                GlyphCell),
        };
        // Each glyph is cut once; later calls return the same AtlasTexture.
        _glyphs[glyph] = region;
        return region;
    }

    /// <summary>Puts a glyph on a button as its icon. <paramref name="side"/> is the icon's largest width.</summary>
    public static void Badge(Button button, SkinGlyph glyph, int side = 26)
    {
        button.Icon = Glyph(glyph);
        // Without expansion, icon_max_width caps the drawn width at side.
        button.ExpandIcon = false;
        button.AddThemeConstantOverride("icon_max_width", side);
    }

    /// <summary>
    /// One shared rail; Card builds its own box so padding set on a card never reaches this one.
    /// </summary>
    public static StyleBoxTexture Rail => _rail ?? (_rail = RailBox());

    /// <summary>A new rail box with its own content padding.</summary>
    public static StyleBoxTexture Card(int padX, int padY)
    {
        StyleBoxTexture card = RailBox();
        card.ContentMarginLeft = card.ContentMarginRight = padX;
        card.ContentMarginTop = card.ContentMarginBottom = padY;
        return card;
    }

    /// <summary>A wooden plaque with the given content padding.</summary>
    public static StyleBoxTexture Plaque(int padX, int padY)
    {
        var plate = new StyleBoxTexture
        {
            Texture = GD.Load<Texture2D>(Folder + "plaque_wood.png"),
            TextureMarginLeft = PlaqueMargin,
            TextureMarginTop = PlaqueMargin,
            TextureMarginRight = PlaqueMargin,
            TextureMarginBottom = PlaqueMargin,
        };
        plate.ContentMarginLeft = plate.ContentMarginRight = padX;
        plate.ContentMarginTop = plate.ContentMarginBottom = padY;
        return plate;
    }

    /// <summary>A label theme painted with the given ink, and a muted label variation of the same ink at a
    /// lower alpha.</summary>
    public static Godot.Theme InkOn(Color ink)
    {
        var theme = new Godot.Theme();
        theme.SetColor("font_color", "Label", ink);
        // LabelMuted inherits from Label, so only its colour differs.
        theme.SetTypeVariation("LabelMuted", "Label");
        Color muted = ink;
        // This replaces the alpha rather than scaling it: an ink of alpha 1 or 0.5 both become
        // 0.72.
        muted.A = MutedInkAlpha;
        theme.SetColor("font_color", "LabelMuted", muted);
        return theme;
    }

    /// <summary>The rail's cloth: the wood frame tile shaded darker, with an 8px content margin. A new box each
    /// call, so a card's margins stay its own.</summary>
    private static StyleBoxTexture RailBox()
    {
        StyleBoxTexture rail = Tiled("wood_frame.png", FrameMargin);
        // The shade multiplies RGB only, so the cloth darkens to 62% and keeps its opacity.
        rail.ModulateColor = new Color(RailShade, RailShade, RailShade, 1f);
        rail.SetContentMarginAll(8);
        return rail;
    }

    private static StyleBoxTexture Tiled(string file, int margin) => new()
    {
        Texture = GD.Load<Texture2D>(Folder + file),
        TextureMarginLeft = margin,
        TextureMarginTop = margin,
        TextureMarginRight = margin,
        TextureMarginBottom = margin,
        AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Tile,
        AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Tile,
    };
}
