using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Cave;
using Calrivan.Client.Game;
using Calrivan.Client.Hud;
using Calrivan.Client.Ui.Map.Model;
using Calrivan.Client.Ui.Party;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// The in-game minimap: a parchment face in a wooden rim, centred on the player
/// with north up, drawn from the resolved map features of the zone, cave or
/// dungeon floor the player stands in.
///
/// It is a circle or a square. A north badge sits over the top of the rim and
/// two zoom buttons sit beside it; the floor or area caption sits on its own
/// plaque under the map (or over it in the top corner). The dial and its
/// caption are one anchored stack pinned to the chosen corner.
/// </summary>
public partial class Minimap : Control
{
    /// <summary>The gap between the screen's right edge and the stack.</summary>
    public const float Margin = 24;

    /// <summary>Y of the stack's top when it sits in the top corner.</summary>
    public const float TopRightTop = 52;

    /// <summary>World map data; <c>null</c> until the server has sent it.</summary>
    private readonly MapData _data;

    /// <summary>The caption's words, by their English spelling — the same
    /// resolver every other panel is handed, so nothing in here knows what
    /// language the player chose.</summary>
    private readonly Func<string, string> _text;

    /// <summary>The parchment face (circular or square per the setting).</summary>
    private readonly Panel _face;

    /// <summary>The wooden rim.</summary>
    private readonly Panel _rim;

    /// <summary>The iron outline beyond the rim.</summary>
    private readonly Panel _outline;

    /// <summary>The drawn map, clipped to the face.</summary>
    private readonly MinimapCanvas _canvas;

    /// <summary>Pins drawn on the dial, over the rim.</summary>
    private readonly MinimapPins _pins;

    /// <summary>The dial: face, rim, badge and the zoom buttons.</summary>
    private readonly Control _dial;

    /// <summary>The caption's plaque.</summary>
    private readonly PanelContainer _placePill;

    /// <summary>Floor/area name under the map.</summary>
    private readonly Label _place;

    /// <summary>The dial and its caption, one anchored unit.</summary>
    private readonly VBoxContainer _stack;

    /// <summary>Current options; defaults until a player presses Apply.</summary>
    public MinimapSettings Settings { get; private set; } = MinimapSettings.Default;

    /// <summary>Quest waypoint marks.</summary>
    public IReadOnlyList<MinimapQuestMark> QuestMarks { get; set; } = Array.Empty<MinimapQuestMark>();

    /// <summary>Pinged positions.</summary>
    public IReadOnlyList<MapBody> Pings { get; set; } = Array.Empty<MapBody>();

    /// <summary>Builds the atlas, the zoom buttons and the floor caption.</summary>
    public Minimap(IMapSource source, MapData data, Func<string, string> text)
    {
        Name = "Minimap";
        SetAnchorsPreset(LayoutPreset.FullRect);
        Source = source;
        _data = data;
        _text = text;
        // This full-rect control lets clicks pass through to the game. Only the zoom buttons take
        // input.
        MouseFilter = MouseFilterEnum.Ignore;

        // The dial plus its caption, one anchored unit.
        _stack = new VBoxContainer
        {
            Name = "Stack", MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        _stack.AddThemeConstantOverride("separation", 10);
        AddChild(_stack);

        _dial = new Control
        {
            Name = "Dial", MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        _stack.AddChild(_dial);

        _outline = new Panel { Name = "Outline", MouseFilter = MouseFilterEnum.Ignore };
        _dial.AddChild(_outline);
        // AndDraw clips the canvas to the face's drawn shape, round or square, while still drawing
        // the parchment.
        _face = new Panel { Name = "Face", MouseFilter = MouseFilterEnum.Ignore, ClipChildren = CanvasItem.ClipChildrenMode.AndDraw };
        _dial.AddChild(_face);

        // Ground and walls are baked into their own layer.
        Layer = new MinimapLayer();
        AddChild(Layer);

        _canvas = new MinimapCanvas(this) { Name = "Map", MouseFilter = MouseFilterEnum.Ignore };
        _face.AddChild(_canvas);

        // The rim, over the face.
        _rim = new Panel { Name = "Rim", MouseFilter = MouseFilterEnum.Ignore };
        // The rim is added after the face so it draws over the map's edge. Pins come later still,
        // so they draw over the rim.
        _dial.AddChild(_rim);

        // Pins belong to the dial, not the face, so they sit over the rim.
        _pins = new MinimapPins(this) { Name = "Pins", MouseFilter = MouseFilterEnum.Ignore };
        _dial.AddChild(_pins);

        North = Badge("N", "North");
        _dial.AddChild(North);

        // Zoom buttons, parented to the dial beside its rim.
        Control zoom = new VBoxContainer { Name = "Zoom" };
        zoom.AddThemeConstantOverride("separation", 4);
        // Zoom in sends -1 and zoom out +1. ZoomRequested carries only that sign.
        ZoomInButton = ZoomButton("ZoomIn", "+", "Zoom in", -1);
        ZoomOutButton = ZoomButton("ZoomOut", "−", "Zoom out", +1);
        zoom.AddChild(ZoomInButton);
        zoom.AddChild(ZoomOutButton);
        _dial.AddChild(zoom);
        Zoom = zoom;

        // The caption sits on its own plaque, centred under the map it names.
        _placePill = new PanelContainer { Name = "Place", MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        _placePill.AddThemeStyleboxOverride("panel", PlayerHud.PlateBox(10, 4, 999));
        _place = new Label
        {
            Name = "Text",
            HorizontalAlignment = HorizontalAlignment.Center,
            // Clip, don't overrun: FitPlace sizes the label to the map while
            // the caption fits, so the clip only bites a name longer than that.
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        _place.AddThemeColorOverride("font_color", PlayerHud.Cream);
        _place.AddThemeFontSizeOverride("font_size", 13);
        PlayerHud.Outlined(_place, 3);
        _placePill.AddChild(_place);
        _stack.AddChild(_placePill);
        Apply(MinimapSettings.Default);
    }

    /// <summary>Where the map is measured from: the player's position and zone.</summary>
    public IMapSource Source { get; set; }

    /// <summary>The pre-rendered world under the avatars.</summary>
    public MinimapLayer Layer { get; }

    /// <summary>Zooms in one step.</summary>
    public Button ZoomInButton { get; }

    /// <summary>Zooms out one step.</summary>
    public Button ZoomOutButton { get; }

    /// <summary>The N badge over the top of the rim.</summary>
    public Control North { get; }

    /// <summary>Holds the two zoom buttons.</summary>
    public Control Zoom { get; }

    /// <summary>The player's set shape.</summary>
    public bool Round => Settings.Shape == MinimapShape.Round;

    /// <summary>The dial's side in pixels, for the set size.</summary>
    public float Diameter => MinimapRules.Diameter((int) Settings.Size);

    /// <summary>Resolved map for this source; null for kinds the atlas does not map yet.</summary>
    public MapFeatures Features { get; private set; }

    /// <summary>The source is underground — the scale the map is drawn at.</summary>
    public bool Underground
    {
        // No resolved map counts as above ground.
        get { MapFeatures f = Features; return f != null && f.IsUnderground; }
    }

    /// <summary>Dungeon floor under the source, 1-based; 0 outdoors.</summary>
    public int Floor { get; private set; }

    /// <summary>The body the objective marker points at; null when there is none.</summary>
    public MapBody? Objective { get; set; }

    /// <summary>Number of map-coordinate ping positions drawn by the canvas.</summary>
    public int PingsDrawn => _canvas.PingsDrawn;

    /// <summary>The stack's measured rect — the minimap <em>and</em> its caption.</summary>
    public Rect2 StackRect => _stack.GetGlobalRect();

    /// <summary>The floor or area word, exactly as printed.</summary>
    public string PlaceText => _place.Text;

    /// <summary>Fired with a step, -1 from the zoom-in button and +1 from the
    /// zoom-out button.</summary>
    public event Action<int> ZoomRequested;

    /// <summary>
    /// Applies the settings: resizes the dial and its face, rim and outline,
    /// restyles them for the shape, moves the N badge and zoom buttons, and
    /// re-anchors the stack to the chosen corner.
    /// </summary>
    public void Apply(MinimapSettings s)
    {
        Settings = s;
        float side = Diameter;
        _dial.CustomMinimumSize = new Vector2(side, side);

        foreach (Control c in new Control[] { _face, _rim, _outline })
        {
            c.Position = Vector2.Zero;
            c.Size = new Vector2(side, side);
        }
        _canvas.Position = Vector2.Zero;
        _canvas.Size = new Vector2(side, side);
        _pins.Size = new Vector2(side, side);

        // Half the side turns the rounded square into a circle. Example: side 180 gives radius 90.
        // The square keeps 12 px corners.
        int radius = Round ? (int) (side / 2) : 12;

        // One parchment for both shapes.
        _face.AddThemeStyleboxOverride("panel", Box(Parchment, radius, 3, PlayerHud.Outline, 0));
        // With a 7 px expand and a 7 px border, the rim band lies wholly outside the face. The
        // outline, expanded 8.5 px with a 2 px border, overlaps the rim's outer half pixel.
        _rim.AddThemeStyleboxOverride("panel", RingBox(radius, 7, RimWood, 7));
        _outline.AddThemeStyleboxOverride("panel", RingBox(radius, 2, PlayerHud.Outline, 8.5f));

        // Badge over the top of the rim.
        North.Position = new Vector2(side / 2 - 11, -15);
        Zoom.Position = Round ? new Vector2(-12, side - 50) : new Vector2(-14, side - 56);

        // In the bottom corner the caption goes above the dial, in the top
        // corner below it.
        _stack.MoveChild(_placePill, s.Corner == MinimapCorner.BottomRight ? 0 : 1);
        bool bottom = s.Corner == MinimapCorner.BottomRight;

        _stack.SetAnchorsPreset(bottom ? LayoutPreset.BottomRight : LayoutPreset.TopRight);
        // Grow away from the anchored corner.
        _stack.GrowHorizontal = GrowDirection.Begin;
        // At the bottom it grows upward and at the top downward, so a taller stack never leaves
        // the screen edge it is pinned to.
        _stack.GrowVertical = bottom ? GrowDirection.Begin : GrowDirection.End;
        FitPlace();
        PlaceStack();
        Redraw();
    }

    /// <summary>
    /// Pins the stack to its corner: bottom row above the player plate, or
    /// the top row.
    /// </summary>
    private void PlaceStack()
    {
        bool bottom = Settings.Corner == MinimapCorner.BottomRight;
        // The size is measured before ShrinkCorner runs, and the rise is read from the rect after
        // it.
        Vector2 need = _stack.GetCombinedMinimumSize();
        HudDock.ShrinkCorner(_stack, true, !bottom);
        float rise = bottom ? HudDock.CornerBottom(_stack.GetGlobalRect(), Margin) : 0f;

        _stack.OffsetRight = -Margin;
        // The offsets are taken from the right anchor. Example: need.X 200 with Margin 24 gives
        // left -224 and right -24.
        _stack.OffsetLeft = -Margin - need.X;
        // In the bottom corner the stack ends rise pixels above the screen bottom, and its top is
        // that minus its measured height.
        _stack.OffsetTop = bottom ? -rise - need.Y : TopRightTop;
        _stack.OffsetBottom = bottom ? -rise : TopRightTop + need.Y;
    }

    /// <summary>Measures after Godot lays out anchored controls.</summary>
    public override void _Ready()
    {
        // The constructor ran Apply outside the scene tree. Running it again here re-anchors and
        // measures with the tree's theme and layout.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Apply(Settings);
    }

    /// <summary>Raised when the player's floor changes.
    /// The first reading is a report of where the player stands, not a step.</summary>
    public event Action<int, string> FloorEntered;

    /// <summary>
    /// Every frame: resolves the features of the source's cave or zone,
    /// tracks the dungeon floor, then refreshes the caption and redraws.
    /// </summary>
    public override void _Process(double delta)
    {
        // A non-empty cave key picks the cave's map. Otherwise the map comes from the zone id.
        Features = Source.CaveKey.Length > 0
            ? _data.ForCave(Source.CaveKey)
            : _data.For(Source.ZoneId);

        int previous = Floor;
        if (Features is { IsDungeon: true } current)
        {
            // A reading of 0 or less keeps the last known floor; only with no floor known yet does
            // the player count as on floor 1.
            int at = current.FloorAt(Source.SelfX, Source.SelfY);
            if (at > 0)
                Floor = at;
            else if (Floor == 0)
                Floor = 1;

            // Announce only a real step between floors: previous is 0 on the first dungeon frame
            // and after any non-dungeon frame, so arriving raises nothing. A floor beyond
            // FloorNames is never announced. Example: previous 2, at 3, three names gives
            // FloorEntered(3, FloorNames[2]).
            if (previous > 0 && Floor != previous && Floor <= current.FloorNames.Count)
                FloorEntered?.Invoke(Floor, current.FloorNames[Floor - 1]);
        }
        else
        {
            // Outside a dungeon the floor resets to 0, so coming back in is again a first reading
            // and is not announced.
            Floor = 0;
        }
        // Floor tracking runs above this line, so floor changes are still announced while the
        // minimap is hidden; only the caption and drawing are skipped.
        if (!Visible) return;

        // Measure the caption only when its text changed.
        string p = Place();
        // Measuring the font is skipped while the text is unchanged. An identical string leaves
        // the label's width as it was.
        if (p != _place.Text) { _place.Text = p; FitPlace(); }

        PlaceStack();
        Redraw();
    }

    private void FitPlace()
    {
        Font font = _place.GetThemeFont("font");
        int size = _place.GetThemeFontSize("font_size");
        // Four pixels of slack over the measured text, capped at the dial's side minus 20.
        // Example: diameter 200 caps the label at 180, and longer names clip with an ellipsis.
        float w = font.GetStringSize(_place.Text, HorizontalAlignment.Left, -1, size).X + 4;
        _place.CustomMinimumSize = new Vector2(MathF.Min(w, Diameter - 20), 0);
    }

    // ---- the shared map ----

    /// <summary>The player on the map, in map metres.
    /// Every drawable body is measured from here.</summary>
    public MapVec SelfMap => Features?.ToMap(Source.SelfX, Source.SelfY) ?? default;

    /// <summary>Pixels per metre on the map.</summary>
    public float FacePxPerM => Diameter / MinimapRules.ViewM(Settings.Cells, Underground);

    /// <summary>A map point as a point on the face, centred on the player.</summary>
    /// <param name="p">Point in map metres.</param>
    public Vector2 FacePoint(MapVec p)
    {
        MapVec me = SelfMap;
        float s = FacePxPerM;
        // The player sits at the face's centre. Example: diameter 200, 2 px per metre, a point 10
        // m east of the player gives x = 100 + 20 = 120.
        return new Vector2(Diameter / 2 + (p.X - me.X) * s, Diameter / 2 + (p.Y - me.Y) * s);
    }

    /// <summary>Metres — east, north — from the source to a body's world point.</summary>
    public MapVec Offset(MapBody b) =>
        new MapVec((b.X - Source.SelfX) / 1000f, -(b.Y - Source.SelfY) / 1000f);

    /// <summary>True when the body is in the same cave as the source (or both outside).</summary>
    public bool OnThisMap(MapBody b) => b.CaveKey == Source.CaveKey;

    /// <summary>The marker colour of a party slot; any slot, negative too, maps onto the palette.</summary>
    internal static Color PartyColour(int slot) =>
        PartyInk[(slot % PartyInk.Length + PartyInk.Length) % PartyInk.Length];

    private void Redraw()
    {
        // Features is null until the first _Process, so the call from the constructor never
        // reaches GetViewport before the node is in the tree.
        if (Features != null)
            Layer.Bake(Features, Floor, FacePxPerM,
                (GetViewport().GetFinalTransform() * _canvas.GetGlobalTransformWithCanvas()).Scale.X);
        _canvas.RedrawAll();
        _pins.QueueRedraw();
    }

    /// <summary>The floor the player stands on, or the world they are in when there is no floor to stand on.</summary>
    private string Place()
    {
        if (Features is { IsDungeon: true } dungeon)
        {
            // A floor outside the names list falls back to the translated "Floor {0}" template,
            // formatted with the invariant culture.
            string floor = Floor >= 1 && Floor <= dungeon.FloorNames.Count
                ? _text(dungeon.FloorNames[Floor - 1])
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, _text("Floor {0}"), Floor);
            return _text(PartyPlaces.KeyFor(Source.ZoneId)) + " · " + floor;
        }
        // Any source that is neither a dungeon nor a cave, including one with no resolved map, is
        // captioned with the fixed world name.
        return Features is { IsCave: true } cave ? _text(CaveView.NameKey(cave.CaveKey)) : _text("Tardale");
    }

    /// <summary>The letter in its wooden ring.</summary>
    private Control Badge(string text, string name)
    {
        PanelContainer disc = new PanelContainer
        {
            Name = name, MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(22, 22),
        };
        disc.AddThemeStyleboxOverride("panel", Box(PlayerHud.Outline, 11, 2, RimWood, 0));

        Label letter = new Label
        {
            Text = text, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        letter.AddThemeColorOverride("font_color", PlayerHud.Cream);
        letter.AddThemeFontSizeOverride("font_size", 13);
        disc.AddChild(letter);
        return disc;
    }

    /// <summary>A 22px round button with a wooden ring, like the dial around it.</summary>
    private Button ZoomButton(string name, string text, string tip, int step)
    {
        Button button = new Button
        {
            Name = name, Text = text, TooltipText = _text(tip),
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(22, 22),
        };
        StyleBoxFlat wood = Box(PlayerHud.Outline, 11, 2, RimWood, 0);
        button.AddThemeStyleboxOverride("normal", wood);
        button.AddThemeStyleboxOverride("hover", Box(new Color("#4a3622"), 11, 2, RimWood, 0));
        button.AddThemeStyleboxOverride("pressed", Box(RimWood, 11, 2, PlayerHud.Outline, 0));
        button.AddThemeColorOverride("font_color", PlayerHud.Cream);
        button.AddThemeFontSizeOverride("font_size", 14);
        button.Pressed += () => ZoomRequested?.Invoke(step);
        return button;
    }

    /// <summary>A flat, anti-aliased box with rounded corners, a border and no content margins.</summary>
    private static StyleBoxFlat Box(Color bg, int radius, int border, Color borderColour, float expand)
    {
        var box = new StyleBoxFlat
        {
            BgColor = bg, BorderColor = borderColour, AntiAliasing = true,
        };
        box.SetCornerRadiusAll(radius);
        box.SetBorderWidthAll(border);
        box.SetExpandMarginAll(expand);
        box.ContentMarginLeft = box.ContentMarginRight = box.ContentMarginTop = box.ContentMarginBottom = 0;
        return box;
    }

    /// <summary>The same box with its body cut away, leaving only its border.</summary>
    private static StyleBoxFlat RingBox(int radius, int width, Color colour, float expand)
    {
        StyleBoxFlat box = Box(Colors.Transparent, radius, width, colour, expand);
        box.DrawCenter = false;
        // The ring is grown by expand, so its corners must grow with it to stay concentric with
        // the face. Example: radius 90 and expand 7 give 97; expand 8.5 truncates to 8.
        box.SetCornerRadiusAll(radius + (int) expand);
        return box;
    }

    // ---- inks ----

    internal static readonly Color Parchment = new Color("#ead9b2");
    internal static readonly Color Outside = new Color("#cbb68a");
    internal static readonly Color PathInk = new Color("#b88a52");
    internal static readonly Color FenceInk = new Color("#7a5a3a");
    internal static readonly Color WallInk = new Color("#8a8073");
    internal static readonly Color BuildingInk = new Color("#9c6b43");
    internal static readonly Color HearthInk = new Color("#e2762b");
    internal static readonly Color DoorInk = new Color("#3a2a1c");
    internal static readonly Color Rock = new Color("#2e2620");
    internal static readonly Color RoomInk = new Color("#d8c6a0");
    internal static readonly Color LanternInk = new Color("#f2c14e");
    internal static readonly Color MonsterInk = new Color("#d8321f");
    internal static readonly Color WaterInk = new Color("#93aab0");
    internal static readonly Color ObjectiveInk = new Color("#ffd36b");
    internal static readonly Color RimWood = new Color("#6b4a2c");
    internal static readonly Color Ring = new Color("#fff8e8");

    /// <summary>Party slot colours, in slot order.</summary>
    internal static readonly Color[] PartyInk =
    {
        new Color("#3f7fae"), new Color("#2f9478"), new Color("#b5683a"), new Color("#8a5aa8"),
    };
}
