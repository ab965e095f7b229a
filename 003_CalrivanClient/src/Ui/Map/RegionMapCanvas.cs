using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Map.Model;

namespace Calrivan.Client.Ui.Map;

/// <summary>The live chart (MAP.md): drag pans, the wheel zooms about the
/// cursor, out to the whole zone; beyond the discovered rectangle lies in
/// shadow; found places, the party, quest marks, the objective and the
/// player's arrow are drawn over a baked static sheet.</summary>
public partial class RegionMapCanvas : Control
{
    // The widest view shows the whole zone; half a cell of shadow rings it.
    public const float MinViewCells = 4.25f;
    public const float MaxViewCells = 17f;
    private const float Margin = 0.5f;

    private readonly RegionLayout _map;
    private Vector2? _drag;
    private float _pulse;
    private readonly RegionSheetImage _image;
    private SheetKey? _baked;

    public float ViewCells { get; private set; } = MaxViewCells;
    public MapState State { get; set; } = MapState.Empty;

    /// <summary>The legend's day-one filters — one set, read while drawing,
    /// so a toggled kind vanishes from the chart and the list together.</summary>
    public HashSet<string> HiddenKinds { get; } = new(StringComparer.Ordinal);

    public IReadOnlyList<MinimapQuestMark> QuestMarks { get; set; } = Array.Empty<MinimapQuestMark>();

    public RegionMapCanvas(RegionLayout map)
    {
        _map = map;
        Name = "Sheet";
        FocusMode = FocusModeEnum.All;
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;

        Sheet = new RegionSheetLayer();
        AddChild(Sheet);

        _image = new RegionSheetImage(this) { Name = "SheetImage" };
        AddChild(_image);

        ResetView();
    }

    public RegionMapCanvas() : this(new RegionLayout()) { }

    /// <summary>From the chart's screen, once, before it's a sheet.</summary>
    public ILocalizer Text { get; init; }

    // --- view ----------------------------------------------------------

    public Vector2 ViewOrigin { get; private set; }
    /// <summary>The zone the player is in, whose detail the sheet draws
    /// when zoomed in: its footprint, doors, cave mouths and hearths.</summary>
    public RegionZone Zone { get; set; }
    public bool RevealAll { get; set; }

    /// <summary>The place under the cursor, if any.</summary>
    public MapPlace Hot { get; private set; }
    /// <summary>Whether the pad's cursor (the sheet's centre) picks the
    /// hot place instead of the mouse.</summary>
    public bool PadCursor { get; set; }
    public event Action HotChanged;

    public float PxPerCell => Size.X / ViewCells;

    public Vector2 ToPx(Vector2 cell) => (cell - ViewOrigin) * PxPerCell;
    public Vector2 ToCell(Vector2 px) => ViewOrigin + px / PxPerCell;
    public Vector2 Centre => ViewOrigin + Vector2.One * ViewCells / 2f;

    public void ResetView()
    {
        ViewCells = MaxViewCells;
        // The view starts in the shadow ring, half a cell before the zone.
        ViewOrigin = -Vector2.One * Margin;
        QueueRedraw();
    }

    public void Zoom(float factor, Vector2? atCell = null)
    {
        var anchor = atCell ?? Centre;
        var cells = Mathf.Clamp(ViewCells * factor, MinViewCells, MaxViewCells);
        // The anchor cell keeps its screen position. From 17 cells at origin -0.5, wheel-up at
        // cell 8 gives 13.6 cells and origin 8 - 8.5 × 0.8 = 1.2. Cell 8 stays at half the width
        // both times. The ratio uses the clamped count, so at a limit the anchor still holds.
        ViewOrigin = anchor - (anchor - ViewOrigin) * (cells / ViewCells);
        // This is set only after the origin, because the line above needs the old count.
        ViewCells = cells;
        Clamp();
    }

    public void Pan(Vector2 cells) { ViewOrigin += cells; Clamp(); }

    public void CentreOn(Vector2 cell, float viewCells)
    {
        ViewCells = Mathf.Clamp(viewCells, MinViewCells, MaxViewCells);
        ViewOrigin = cell - Vector2.One * ViewCells / 2f;
        Clamp();
    }

    private void Clamp()
    {
        // The origin stays within the zone's size plus a shadow margin on
        // both axes; Max keeps the upper bound from falling below the lower
        // one at the widest zoom.
        const float shadow = 0.5f; // cells of margin, less than the tightest view.
        var minX = -shadow;
        var maxX = _map.SizeCells.X + shadow - ViewCells;
        // The view's height in cells follows the width's density.
        var viewRows = Size.X > 0 ? Size.Y / PxPerCell : ViewCells;
        var maxY = _map.SizeCells.Y + shadow - viewRows;
        ViewOrigin = new Vector2(
            Mathf.Clamp(ViewOrigin.X, minX, Mathf.Max(minX, maxX)),
            Mathf.Clamp(ViewOrigin.Y, minX, Mathf.Max(minX, maxY)));
        // The ground moved under a still pointer, so the hot place is picked again. In pad mode
        // the centre is used.
        UpdateHot(PadCursor ? Size / 2f : GetLocalMousePosition());
        QueueRedraw();
    }

    // --- discovery & place live-resolution ----------------------------

    /// <summary>The discovered rectangle: the zone's bounds grown a little,
    /// so the shadow starts just past them.</summary>
    public Rect2 Discovered
    {
        get
        {
            // With no zone, a zero-size rectangle far off the map leaves nothing known unless
            // RevealAll.
            var r = Zone?.Bounds ?? new Rect2(-100, -100, 0, 0);
            return r.Grow(0.35f);
        }
    }

    public bool IsKnown(Vector2 cell) => RevealAll || Discovered.HasPoint(cell);

    public bool IsFound(MapPlace p) => RevealAll || (IsLive(p) && IsKnown(PlaceCell(p)));

    /// <summary>Whether a place stands on the chart now: one with no live key always does, one
    /// with a live key only while the live zone resolves it.</summary>
    public bool IsLive(MapPlace p) => p.Live.Length == 0 || LiveCell(p) is not null;

    public void ClearHot()
    {
        if (Hot is null) return;
        Hot = null;
        HotChanged?.Invoke();
    }

    public Vector2? Objective { get; set; }
    public MapSpace? QuestSpace { get; set; }

    private float IconScale => Mathf.Clamp(PxPerCell / 40f, 0.9f, 1.7f);

    public SheetView View => new(ViewOrigin, PxPerCell, Size);
    public RegionSheetLayer Sheet { get; }

    /// <summary>Bake the static sheet, here, at the crop and density this
    /// frame asks for (136).</summary>
    public void BakeSheet()
    {
        // With zero width, PxPerCell is zero and the height below would divide by it. Off the tree
        // there is no viewport.
        if (Size.X <= 0 || !IsInsideTree()) return;
        // This includes the viewport's stretch, so texels follow physical pixels, not control
        // units.
        var screen = GetViewport().GetFinalTransform() * GetGlobalTransformWithCanvas();
        var scale = screen.Scale.X;
        var key = new SheetKey(PxPerCell, scale, Size, RevealAll, Zone, HiddenMask(), Text?.Locale);
        // The height is derived from the width's density, since PxPerCell comes from Size.X alone.
        var want = new CellRect(ViewOrigin.X, ViewOrigin.Y, ViewCells, Size.Y / PxPerCell);
        // A pan that stays inside the baked area reuses it. Only a changed key, or a crop leaving
        // the area, rebakes.
        if (_baked == key && Sheet.Area.Contains(want)) return;
        _baked = key;
        var onScreen = PxPerCell * scale;
        var area = RegionSheetRules.Area(
            want.X, want.Y, ViewCells,
            -Margin, _map.SizeCells.X + Margin, onScreen);
        Sheet.Bake(
            area, PxPerCell,
            RegionSheetRules.TexelsPerCell(area, onScreen), DrawStatic);
        _image.QueueRedraw();
    }

    /// <summary>The day-one legend filter as a one-per-kind bit set, so it
    /// can key the bake.</summary>
    private int HiddenMask()
    {
        var m = 0;
        for (var k = 0; k < RegionMapScreen.LegendKinds.Length; k++)
            if (HiddenKinds.Contains(RegionMapScreen.LegendKinds[k])) m |= 1 << k;
        return m;
    }

    /// The cell of a place as the live zone resolves it; when there's no
    /// zone or the place isn't found there, it falls back to its saved cell.
    public Vector2 PlaceCell(MapPlace p) => LiveCell(p) ?? p.Cell;

    private Vector2? LiveCell(MapPlace p)
    {
        var z = Zone;
        // An empty live key means the saved cell is used.
        if (z is null || p.Live.Length == 0) return null;
        if (p.Live == LiveHearth) return RegionZone.Near(z.Hearths, p.Cell, SnapCells);
        // The door key is hashed after the prefix is stripped. The cave key is passed as is.
        if (p.Live.StartsWith(LiveDoor, StringComparison.Ordinal)) return z.DoorOf(Calrivan.World.Ports.ContentId.Hash(p.Live[LiveDoor.Length..]));
        if (p.Live.StartsWith(LiveCave, StringComparison.Ordinal)) return z.MouthOf(p.Live[LiveCave.Length..]);
        // This keeps its saved cell only while some building stands within SettlementCells.
        if (p.Live == LiveSettlement) return BuildingNear(z, p.Cell) ? p.Cell : null;
        return null;
    }

    // The live keys a place may carry: what its marker is resolved
    // against in the zone.
    public const string LiveHearth = "hearth";
    public const string LiveDoor = "door:";
    public const string LiveCave = "cave:";
    public const string LiveSettlement = "settlement";

    public const float SnapCells = 1f;
    public const float SettlementCells = 1.5f; // how near a building a settlement's pin may stand

    /// <summary>Whether any cell of a building's footprint lies within
    /// SettlementCells of the cell.</summary>
    private static bool BuildingNear(RegionZone z, Vector2 cell)
    {
        foreach (var footprint in z.Buildings)
            foreach (var c in footprint)
                if (c.DistanceTo(cell) <= SettlementCells) return true;
        return false;
    }

    /// The chart's icon for a live place: a mine is a cavern (MAP.md 11).
    public static string LegendKind(string kind) => kind == "mine" ? "dungeon" : kind;
    /// <summary>
    /// This stands for unnamed zone hearths and is told apart with == when drawing.
    /// </summary>
    public static readonly MapPlace ZoneHearth =
        new("zone_hearth", "", "hearth", "", Vector2.Zero, "", "");

    public override void _Process(double delta)
    {
        if (State.Self is null) return;
        // One pulse cycle takes 1.8 s, kept in [0, 1). Frames are redrawn only while the player
        // has a position.
        _pulse = (_pulse + (float)delta / 1.8f) % 1f;
        QueueRedraw();
    }

    // --- input ---------------------------------------------------------

    /// <summary>Left drag pans, the wheel zooms about the cursor, hovering
    /// picks the place under it; joypad motion is swallowed here.</summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.ButtonIndex is MouseButton.Left or
            MouseButton.WheelUp or MouseButton.WheelDown)
        {
            if (b.ButtonIndex is MouseButton.WheelUp && b.Pressed)
            {
                // 0.8 and 1.25 are inverses, so a notch in then out returns the same view unless
                // clamped.
                Zoom(0.8f, ToCell(b.Position)); AcceptEvent();
            }
            if (b.ButtonIndex is MouseButton.WheelDown && b.Pressed)
            {
                Zoom(1.25f, ToCell(b.Position)); AcceptEvent();
            }
            if (b.ButtonIndex is MouseButton.Left)
            {
                // This holds the last pointer position while pressed. Release clears it and ends
                // the drag.
                _drag = b.Pressed ? b.Position : null;
                PadCursor = false; // the mouse takes over from the pad
                if (b.Pressed) GrabFocus();
                AcceptEvent();
            }
        }
        else if (e is InputEventMouseMotion m)
        {
            PadCursor = false;
            if (_drag is { } from)
            {
                // The ground follows the pointer. _drag advances every motion, so deltas never add
                // up twice.
                Pan((from - m.Position) / PxPerCell);
                _drag = m.Position;
            }
            else UpdateHot(m.Position);
        }
        else if (e is InputEventJoypadMotion) AcceptEvent();
    }

    /// <summary>The nearest place under the cursor.</summary>
    private void UpdateHot(Vector2 px)
    {
        MapPlace best = null;
        // The pick radius is 18 px scaled with the icons. Strict < means a tie keeps the first
        // place found.
        var bestDist = 18f * IconScale;
        foreach (var (place, cell) in ShownPlaces())
        {
            var d = ToPx(cell).DistanceTo(px);
            if (d < bestDist) { bestDist = d; best = place; }
        }
        // HotChanged fires only when the pick actually changes.
        if (best == Hot) return;
        Hot = best;
        HotChanged?.Invoke();
    }

    /// <summary>The places the chart shows, with the cells they stand on.</summary>
    public IEnumerable<(MapPlace Place, Vector2 Cell)> ShownPlaces()
    {
        foreach (var p in _map.Places)
        {
            var cell = PlaceCell(p);
            // Filtering goes through LegendKind, so hiding "dungeon" hides mines too.
            if (!IsFound(p) || HiddenKinds.Contains(LegendKind(p.Kind))) continue;
            // The town pin is never drawn; the settlement shows through
            // its buildings.
            if (p.Kind == "town") continue;
            yield return (p, cell);
        }
        var z = Zone;
        if (z is not null && !HiddenKinds.Contains(LiveHearth))
            foreach (var h in z.Hearths)
                if (!NamedHearth(h.Cell)) yield return (ZoneHearth, h.Cell);
    }

    /// <summary>Whether a named hearth place already stands on this cell,
    /// so the zone's hearth isn't shown twice.</summary>
    private bool NamedHearth(Vector2 cell)
    {
        foreach (var p in _map.Places)
            if (p.Kind == LiveHearth && p.Live == LiveHearth && PlaceCell(p) == cell) return true;
        return false;
    }

    // --- draw ----------------------------------------------------------

    public override void _Draw()
    {
        // The image layer is repainted with every frame of the control.
        _image.QueueRedraw();
        var font = GetThemeDefaultFont();
        var scale = IconScale;

        if (Hot is { } hot)
            foreach (var (place, cell) in ShownPlaces())
                if (place == hot) DrawArc(ToPx(cell), MaxViewCells * scale,
                                       0, Mathf.Tau, 32, MapIcons.Gold, 3f);

        if (!HiddenKinds.Contains("party"))
        {
            var n = 0;
            foreach (var mate in State.Mates)
            {
                // n advances even for a mate with no cell, so each mate keeps the colour of its
                // list position.
                var colour = MapIcons.MateColours[n++ % MapIcons.MateColours.Length];
                if (mate.Cell is { } c)
                    MapIcons.Mate(this, ToPx(c), mate.Name, colour, scale, font,
                                  _map.Colour("ink"), label: true);
            }
        }
        // Field markers: the quest stone first, the go-to diamond over it
        // (last, so the navigation instrument stays on top).
        if (QuestSpace is { } qSpace)
            foreach (var qm in QuestMarks)
                MinimapPins.QuestGlyph(this, ToPx(qSpace.CellOf(qm.Body.X, qm.Body.Y))
                    + new Vector2(0f, -14f * scale), 8f * scale, qm.Glyph, qm.Ink);
        if (Objective is { } goal)
        {
            var gPx = ToPx(goal) + new Vector2(0f, -24f * scale);
            DrawArc(ToPx(goal), 20f * scale, 0, Mathf.Tau, 32, MapIcons.Gold, 3f);
            MinimapPins.Diamond(this, gPx, 9f * scale);
        }

        if (State.Self is { } s)
            MapIcons.Player(this, ToPx(s), State.FacingDegrees, scale, _pulse);

        if (PadCursor)
        {
            var c = Size / 2f;
            var core = _map.Colour("ink");
            DrawLine(c - new Vector2(8, 0), c + new Vector2(8, 0), core, SettlementCells);
            DrawLine(c - new Vector2(0, 8), c + new Vector2(0, 8), core, SettlementCells);
        }
        RegionMapPainter.Frame(this, View, _map, font);
    }

    private void DrawStatic(CanvasItem on, SheetView v)
    {
        var font = GetThemeDefaultFont();
        var pxPerCell = v.PxPerCell;
        var scale = IconScale;
        on.DrawRect(new Rect2(Vector2.Zero, v.Size), _map.Colour("paper"));
        RegionMapPainter.Land(on, v, _map,
            Zone is { } gz && pxPerCell >= 150f
                ? gz.Bounds : null);
        if (!RevealAll) Fog(on, v);
        if (Zone is { } zone) RegionMapPainter.ZoneMarks(on, v, _map, zone);
        RegionMapPainter.Labels(on, v, _map, font, Text);
        foreach (var (place, cell) in ShownPlaces())
        {
            // The sheet's own view is used, not this control's, since the baked crop differs from
            // the screen.
            var screen = v.ToPx(cell);
            MapIcons.Draw(on, place.Kind, screen, scale, _map, place == ZoneHearth);
            // The name rides the static sheet (136); hearths, the town and
            // dungeons go unlabelled.
            if (place.Kind is LiveHearth or "town" or "dungeon" or "mine") continue;
            var text = (place.Tag.Length > 0 ? place.Tag + " " : "") + place.Name;
            // Caves get 11, others 13, grown but never shrunk by scale. At scale 1.7, 13 × 1.53
            // rounds to 20.
            var size = Mathf.RoundToInt((place.Kind == "cave" ? 11 : 13) * Mathf.Max(1f, scale * 0.9f));
            var w = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
            // The label is centred on the icon: above it for a boss, below it for everything else.
            var at = screen + new Vector2(-w / 2f, (place.Kind == "boss" ? -18 : 28) * scale);
            on.DrawStringOutline(font, at, text, HorizontalAlignment.Left, -1, size, 4,
                new Color(_map.Colour("paper"), 0.85f));
            on.DrawString(font, at, text, HorizontalAlignment.Left, -1, size,
                _map.Colour("ink"));
        }
    }

    private void Fog(CanvasItem on, SheetView v)
    {
        var paper = _map.Colour("paper");
        var k = Discovered;
        // This is padded 4 px on every side so no unveiled seam shows at the edges.
        var screen = new Rect2(-Vector2.One * 4f, v.Size + Vector2.One * 8f);
        // Six veils at 0.17 alpha, each 0.06 cells wider, stack into a stepped edge. Ground past
        // every band gets 1 - 0.83^6 ≈ 67% paper, and the rim right by the discovered rectangle
        // gets the least.
        for (var band = 0; band < 6; band++)
        {
            var bk = k.Grow(band * 0.06f);
            var b = new Rect2(v.ToPx(bk.Position), bk.Size * v.PxPerCell);
            var veil = new Color(paper, 0.17f);
            // The screen minus the bright rectangle: four strips.
            on.DrawRect(new Rect2(screen.Position, new Vector2(screen.Size.X, Mathf.Max(0, b.Position.Y - screen.Position.Y))), veil);
            on.DrawRect(new Rect2(new Vector2(screen.Position.X, b.End.Y), new Vector2(screen.Size.X, Mathf.Max(0, screen.End.Y - b.End.Y))), veil);
            on.DrawRect(new Rect2(new Vector2(screen.Position.X, b.Position.Y), new Vector2(Mathf.Max(0, b.Position.X - screen.Position.X), b.Size.Y)), veil);
            on.DrawRect(new Rect2(new Vector2(b.End.X, b.Position.Y), new Vector2(Mathf.Max(0, screen.End.X - b.End.X), b.Size.Y)), veil);
        }
    }

    /// <summary>What the baked sheet depends on; a new key means a new bake.</summary>
    private readonly record struct SheetKey(
        float PxPerCell, float ScreenScale, Vector2 Size, bool Reveal,
        RegionZone Zone, int Hidden, string Locale);
}
