/*
 * A modal map window that lays out a square parchment canvas and a side column with the region's
 * progress, a legend of toggle buttons and a party list, plus a location caption, a hint bar and a
 * floating tooltip. While visible, each frame pulls a MapState through ReadState, hands it to the
 * canvas, and rewrites the progress, location and party rows; then it updates the hint text and
 * applies gamepad stick and trigger steering. Joypad axis values are recorded even while hidden,
 * so the sticks are read from current values. Prebake and Warm can run before the first opening,
 * and Opened resets the view and gives the canvas focus.
 */
namespace Calrivan.Client.Ui.Map;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Localization.Core;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Windows;

// The whole region as a parchment chart, so a player knows what is theirs to
// find and where their mates are.
public partial class RegionMapScreen : Control
{
    /// <summary>
    /// A stick counts only when its vector is longer than this, and a trigger only when its value
    /// is above it; a left stick at (0.15, 0.15) has length about 0.21 and is ignored.
    /// </summary>
    private const float Deadzone = 0.22f;

    /// <summary>
    /// The layout supplies the places, area polygons and CellMetres used here; the same instance
    /// goes to the canvas and the legend icons.
    /// </summary>
    private readonly RegionLayout _map;

    // The icon key: short rows, so a player can tell what stands for what
    // without hovering each place.
    public static readonly string[] LegendKinds =
    ["hearth", "village", "cave", "dungeon", "boss", "party"];

    private readonly ILocalizer _text;
    private readonly Label _progressText;
    private readonly ProgressBar _progress;
    private readonly VBoxContainer _party;
    private readonly Label _where;
    private readonly Label _hints;
    private readonly PanelContainer _tip;
    private readonly Label _tipText;
    private readonly PanelContainer _frame;
    private readonly VBoxContainer _side;
    /// <summary>
    /// The device the hint text was last written for; UpdateHints rewrites the text only when the
    /// last-used device differs from this.
    /// </summary>
    private InputDevice _hintsFor;
    /// <summary>
    /// A fingerprint of the last party shown; it starts null, so the first refresh always builds
    /// the rows.
    /// </summary>
    private string _partyKey;

    public RegionMapScreen() : this(new RegionLayout(), new Localizer()) { }

    /// <summary>
    /// Every node and the axis table are created before Build, because Build attaches them to the
    /// tree. The countable places are taken once here, so the progress total is fixed for the life
    /// of the window.
    /// </summary>
    public RegionMapScreen(RegionLayout map, ILocalizer text)
    {
        _map = map;
        _text = text;
        _axes = [];
        Canvas = new RegionMapCanvas(map) { Text = text };
        // The tooltip follows the canvas: whenever its hot place changes, ShowTip rebuilds or
        // hides the tip.
        Canvas.HotChanged += ShowTip;
        _frame = new PanelContainer { Name = "Frame" };
        _side = new VBoxContainer { Name = "Side" };
        _where = new Label { Name = "Where" };
        _progressText = new Label { Name = "Progress" };
        _progress = new ProgressBar { Name = "ProgressBar", ShowPercentage = false };
        _party = new VBoxContainer { Name = "Party" };
        _hints = new Label { Name = "Hints" };
        _tip = new PanelContainer { Name = "Tip", Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _tipText = new Label { Name = "TipText" };
        _counted = [.. MapCountable(map)];
        Build();
    }

    public RegionMapCanvas Canvas { get; }

    // What the map should be telling this moment. Pulled only while open, and
    // injected so the window itself knows nothing of the network.
    public Func<MapState> ReadState { get; set; } = () => MapState.Empty;

    /// <summary>
    /// One button per legend kind, keyed by kind; SetShown uses it to dim the button of a hidden
    /// kind.
    /// </summary>
    public Dictionary<string, Button> Legend { get; } = new();

    /// <summary>
    /// Raised only by RequestClose.
    /// </summary>
    public event Action CloseRequested;

    /// <summary>
    /// Children draw in the order they are added, so the dim goes first, the frame and panels over
    /// it, and the tooltip last so it sits above everything.
    /// </summary>
    private void Build()
    {
        var dim = new ColorRect
        {
            Name = "Dim",
            Color = new Color(0.08f, 0.06f, 0.05f, 0.42f),
            MouseFilter = MouseFilterEnum.Ignore,   // the dim stops nothing; the frame does.
            AnchorRight = 1.0f,
            AnchorBottom = 1.0f,
        };
        AddChild(dim);

        _frame.AddChild(Canvas);
        AddChild(_frame);

        var zoom = new VBoxContainer
        {
            Name = "Zoom",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        // Zoom factors below one go with ZoomIn; 0.7 and 1.43 multiply to about 1.001, so one
        // press of each returns close to the same view.
        zoom.AddChild(SmallButton(
            "ZoomIn", "+", () => Canvas.Zoom(0.7f)));
        zoom.AddChild(SmallButton(
            "ZoomOut", "−", () => Canvas.Zoom(1.43f)));
        zoom.AddChild(SmallButton("CentreOnYou", "◎", CentreOnYou));
        _frame.AddChild(zoom);

        AddChild(_where);

        _side.AddThemeConstantOverride("separation", 12);
        AddChild(_side);

        var region = Panel("RegionPanel");
        region.AddChild(Muted(_text.Get("ui.map.region_of_world")));
        region.AddChild(new Label
        {
            Text = _text.Get("ui.map.region"),
            ThemeTypeVariation = "Heading",
        });
        region.AddChild(_progressText);
        region.AddChild(_progress);

        var legend = Panel("LegendPanel");
        legend.AddChild(Muted(_text.Get("ui.map.show")));
        var grid = new GridContainer
        {
            Name = "Legend",
            Columns = 2,
        };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        foreach (var kind in LegendKinds)
        {
            var button = new Button
            {
                Name = $"Legend_{kind}",
                FocusMode = FocusModeEnum.All,
                ThemeTypeVariation = "SecondaryButton",
                Text = _text.Get($"ui.map.legend.{kind}"),
                TooltipText = _text.Get($"ui.map.legend.{kind}.note"),
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(200.0f, 40.0f),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            var k = kind;
            // The press passes whether the kind is hidden right now as the new shown value, so
            // each press flips the kind between hidden and shown.
            button.Pressed += () => SetShown(k, Canvas.HiddenKinds.Contains(k));
            // The icon sits 8 px in from the button's edge, and the text is padded with spaces so
            // it starts clear of the icon.
            button.AddChild(new LegendIcon(_map, kind) { Position = new Vector2(8.0f, 5.0f) });
            button.Text = $"        {button.Text}";
            Legend[kind] = button;
            grid.AddChild(button);
        }
        legend.AddChild(grid);

        var party = Panel("PartyPanel");
        party.AddChild(Muted(_text.Get("ui.map.party")));
        _party.AddThemeConstantOverride("separation", 6);
        party.AddChild(_party);

        var hints = new PanelContainer
        {
            Name = "HintBar",
            MouseFilter = MouseFilterEnum.Ignore,   // the frame beneath is the target.
        };
        hints.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.06f, 0.05f, 0.7f),
            ContentMarginLeft = 28.0f,
            ContentMarginRight = 28.0f,
            ContentMarginTop = 10.0f,
            ContentMarginBottom = 10.0f,
        });
        hints.AddChild(_hints);
        hints.SetAnchorsPreset(LayoutPreset.BottomWide);
        hints.GrowVertical = GrowDirection.Begin;
        AddChild(hints);

        _tip.AddChild(_tipText);
        AddChild(_tip);
    }

    /// <summary>The places the discovered count runs over: every place the chart pins, which
    /// leaves out the town (it shows through its buildings).</summary>
    private static IEnumerable<MapPlace> MapCountable(RegionLayout map) =>
        map.Places.Where(p => p.Kind != "town");

    /// <summary>
    /// Returns the inner box, not the panel. Panels are added to the side column in call order, so
    /// it reads region, legend, party from the top.
    /// </summary>
    private VBoxContainer Panel(string name)
    {
        var panel = new PanelContainer { Name = name };
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        panel.AddChild(box);
        _side.AddChild(panel);
        return box;
    }

    private static Label Muted(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        ThemeTypeVariation = "LabelMuted",
    };

    /// <summary>
    /// These buttons never take focus, so clicking them leaves focus on the canvas, which
    /// left-stick panning depends on.
    /// </summary>
    private static Button SmallButton(string name, string text, Action pressed)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(34.0f, 34.0f),
        };
        button.Pressed += pressed;
        return button;
    }

    /// <summary>
    /// A hidden kind's legend button is drawn at 45% alpha. The hot place is cleared and a redraw
    /// queued so the chart at once drops the hidden kind.
    /// </summary>
    public void SetShown(string kind, bool shown)
    {
        if (shown) Canvas.HiddenKinds.Remove(kind);
        else Canvas.HiddenKinds.Add(kind);
        if (Legend.TryGetValue(kind, out var button))
            button.Modulate = shown ? Colors.White : new Color(1.0f, 1.0f, 1.0f, 0.45f);
        Canvas.ClearHot();
        Canvas.QueueRedraw();
    }

    // Prebake builds the parchment while the window is still hidden, ahead of
    // its first opening.
    public void Warm()
    {
        // Refresh runs before Layout, so the canvas already holds current state when its size is
        // set.
        Refresh();
        Layout();
    }

    public void Prebake()
    {
        // Only acts while hidden. Here the canvas is fitted inside the frame's stylebox margins
        // directly, so it has its final size and reset view before BakeSheet renders the
        // parchment.
        if (Visible) return;
        Layout();
        var edge = _frame.GetThemeStylebox("panel");
        _frame.FitChildInRect(Canvas, new Rect2(
            new Vector2(edge.GetMargin(Side.Left), edge.GetMargin(Side.Top)),
            _frame.Size - edge.GetMinimumSize()));
        Canvas.ResetView();
        Canvas.BakeSheet();
    }

    public void Opened()
    {
        Refresh();
        // Refresh runs first so the reset view works from the current state, and the canvas takes
        // focus so the left stick pans at once.
        Canvas.ResetView();                 // a fresh open starts from the reset view
        Canvas.GrabFocus();
        Layout();
    }

    public void CentreOnYou()
    {
        // Does nothing while the player's own cell is unknown.
        if (Canvas.State.Self is { } self)
            Canvas.CentreOn(self, 7.5f);
    }

    public override void _Notification(int what)
    {
        // Every resize reruns Layout, so the frame and side column track the window size.
        if (what == NotificationResized) Layout();
    }

    private void Layout()
    {
        // Returns early while the width is not positive or the frame is unset. Example at
        // 1920x1080: side = clamp(614.4, 300, 520) = 520; parchment = min(1080-22-44-40,
        // 1920-520-54-28-40) = min(974, 1278) = 974; group = min(520, 840) = 520; left = max(54,
        // (1920-974-28-520)/2) = 199, so the frame is a 974 px square at (199, 22) and the column
        // starts at x = 1201.
        var view = Size;
        if (view.X <= 0.0f || _frame == null) return;

        const float hintBar = 44.0f;
        const float top = 22.0f;
        const float gap = 28.0f;
        const float margin = 54.0f;
        var side = Mathf.Clamp(view.X * 0.32f, 300.0f, 520.0f);
        var parchment = Mathf.Min(view.Y - top - hintBar - 40.0f,
                                  view.X - side - margin - gap - 40.0f);
        var group = Mathf.Min(side, view.X - margin - parchment - gap - 24.0f);
        var left = Mathf.Max(margin, (view.X - parchment - gap - group) * 0.5f);

        _frame.Position = new Vector2(left, top);
        _frame.Size = new Vector2(parchment, parchment);
        _where.Position = new Vector2(left + 4.0f, top + parchment + 6.0f);

        _side.Position = new Vector2(left + parchment + gap, top);
        _side.Size = new Vector2(group, 0.0f);
    }

    // ------------------------------------------------------------- feed
    public override void _Process(double delta)
    {
        // Nothing runs while hidden; while open, state, hints and stick steering are redone every
        // frame.
        if (!Visible) return;
        Refresh();
        UpdateHints();
        PadSticks((float)delta);
    }

    // Both sticks on a controller. The left one pans only while the parchment
    // holds focus, so a stray tilt elsewhere does not run away with the chart.
    // The right one and the triggers always answer.
    private void PadSticks(float delta)
    {
        // Sticks are ignored unless a gamepad was the last device used.
        if (ActiveInputTracker.Last != InputDevice.Gamepad) return;

        var left = new Vector2(Axis(JoyAxis.LeftX), Axis(JoyAxis.LeftY));
        var right = new Vector2(Axis(JoyAxis.RightX), Axis(JoyAxis.RightY));
        var pan = Vector2.Zero;
        // Both sticks add into one vector limited to length 1, so a full tilt pans 0.8 of
        // ViewCells per second, whichever sticks are held.
        if (Canvas.HasFocus() && left.Length() > Deadzone) pan += left;
        if (right.Length() > Deadzone) pan += right;
        if (pan != Vector2.Zero)
        {
            Canvas.PadCursor = true;    // the UI's steering, not the wheel's
            Canvas.Pan(pan.LimitLength(1.0f) * Canvas.ViewCells * 0.8f * delta);
        }
        // The right trigger minus the left, each read as zero below the deadzone. The factor is
        // 0.3 raised to zoom times delta, so one second of full right trigger multiplies the zoom
        // by 0.3 at any frame rate, and full left by about 3.33.
        var zoom = (Axis(JoyAxis.TriggerRight) > Deadzone ? Axis(JoyAxis.TriggerRight) : 0.0f)
                 - (Axis(JoyAxis.TriggerLeft) > Deadzone ? Axis(JoyAxis.TriggerLeft) : 0.0f);
        if (zoom != 0.0f)
        {
            Canvas.PadCursor = true;
            Canvas.Zoom(Mathf.Pow(0.3f, zoom * delta));
        }
    }

    /// <summary>
    /// An axis that has never reported motion reads as zero.
    /// </summary>
    private float Axis(JoyAxis axis)
        => _axes.TryGetValue(axis, out var value) ? value : 0.0f;

    // Pad buttons and keys: reset, recentre and zoom.
    public override void _Input(InputEvent e)
    {
        // Axis values are stored before the visibility check, so a stick moved while the map was
        // closed is not read with an old value after opening.
        if (e is InputEventJoypadMotion motion) _axes[motion.Axis] = motion.AxisValue;
        if (!Visible) return;

        if (e is InputEventJoypadButton pad && pad.Pressed)
        {
            // X resets the view and Y centres on the player; both are marked handled, and other
            // buttons pass through.
            switch (pad.ButtonIndex)
            {
                case JoyButton.X:
                    Canvas.ResetView();
                    GetViewport().SetInputAsHandled();
                    return;
                case JoyButton.Y:
                    CentreOnYou();
                    GetViewport().SetInputAsHandled();
                    return;
            }
        }

        if (e is not InputEventKey key || !key.Pressed) return;
        // Key repeats are skipped, so holding a key zooms once per press.
        if (key.Echo) return;
        // Equal zooms in alongside Plus, because Plus shares the Equal key on many keyboards.
        if (key.Keycode is Key.Plus or Key.Equal or Key.KpAdd)
        {
            Canvas.Zoom(0.7f);
            GetViewport().SetInputAsHandled();
        }
        else if (key.Keycode is Key.Minus or Key.KpSubtract)
        {
            Canvas.Zoom(1.43f);
            GetViewport().SetInputAsHandled();
        }
    }

    public void Refresh()
    {
        // The state goes to the canvas before counting, because FoundCount asks the canvas which
        // places are found.
        var state = ReadState();
        Canvas.State = state;

        var found = FoundCount();
        _progressText.Text = _text.Get("ui.map.discovered", found, _counted.Count);
        // The bar's maximum is at least 1, so an empty place table still gives the bar a non-zero
        // range.
        _progress.MaxValue = System.Math.Max(1, _counted.Count);
        _progress.Value = found;

        _where.Text = $"{_text.Get("ui.map.region")} · {Where(state.Self, state.DungeonKey)}";
        RefreshParty(state);
    }

    // The table is static and the revealed set only grows while open, so the
    // full scan is remembered until one of them moves.
    private (RegionZone zone, bool reveal, int found)? _found;
    /// <summary>
    /// The latest value of each joypad axis, filled by _Input.
    /// </summary>
    private readonly Dictionary<JoyAxis, float> _axes;
    private readonly List<MapPlace> _counted;

    private int FoundCount()
    {
        // The cached count is reused while the canvas has the same zone object and the same
        // RevealAll; any change to either rescans all countable places.
        if (_found is { } f && ReferenceEquals(f.zone, Canvas.Zone) && f.reveal == Canvas.RevealAll)
            return f.found;
        _found = (Canvas.Zone, Canvas.RevealAll, _counted.Count(Canvas.IsFound));
        return _found.Value.found;
    }

    private string Where(Vector2? cell, string dungeon)
    {
        // A non-empty dungeon key wins over any cell; a null cell with no dungeon gives the
        // nowhere text.
        if (dungeon.Length > 0)
            return _text.Get("ui.map.in_place", _text.Get(dungeon));
        return cell is { } c
            ? _text.Get("ui.map.in_area", _text.Get("ui.map.area." + AreaOf(c)))
            : _text.Get("ui.map.nowhere");
    }

    public string AreaOf(Vector2 cell)
    {
        // Areas are tested in this fixed order and the first polygon containing the cell wins, so
        // town takes an overlap before lake; names absent from the layout are skipped, and a cell
        // in none is "wilds".
        foreach (var area in new[] { "town", "lake", "marsh", "ridge", "forest", "farm" })
            if (_map.Areas.TryGetValue(area, out var ring) &&
                Geometry2D.IsPointInPolygon(cell, ring))
                return area;
        return "wilds";
    }

    // Name, what they are doing, and how far off. A mate without a name yet
    // gets a question mark in the swatch.
    private void RefreshParty(MapState state)
    {
        // The key joins each mate's name, cell to two decimals, place key and online flag, plus
        // the player's own cell; when it matches the last key the rows are not rebuilt.
        var key = $"{string.Join("|", state.Mates.Select(m => $"{m.Name}:{m.Cell?.X:0.00}:{m.Cell?.Y:0.00}:{m.PlaceKey}:{m.Online}"))}{state.Self}";
        if (key == _partyKey) return;
        _partyKey = key;
        foreach (var child in _party.GetChildren())
        {
            // Rows are removed before being freed, so they leave the container at once instead of
            // when the queued free runs.
            _party.RemoveChild(child);
            child.QueueFree();
        }
        if (state.Mates.Count == 0)
        {
            _party.AddChild(new Label
            {
                Name = "Alone",
                Text = _text.Get("ui.map.alone"),
                ThemeTypeVariation = "LabelMuted",
            });
            return;
        }

        var index = 0;
        foreach (var mate in state.Mates)
        {
            var row = new HBoxContainer { Name = $"Mate_{index}" };
            row.AddThemeConstantOverride("separation", 10);

            var swatch = new PanelContainer { CustomMinimumSize = new Vector2(24.0f, 24.0f) };
            swatch.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = MapIcons.MateColours[index % MapIcons.MateColours.Length],
                CornerRadiusTopLeft = 12,
                CornerRadiusTopRight = 12,
                CornerRadiusBottomLeft = 12,
                CornerRadiusBottomRight = 12,
                BorderColor = MapIcons.Cream,
                BorderWidthTop = 2,
                BorderWidthLeft = 2,
                BorderWidthRight = 2,
                BorderWidthBottom = 2,
            });
            swatch.AddChild(new Label
            {
                Text = mate.Name.Length > 0 ? mate.Name[..1].ToUpperInvariant() : "?",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.AddChild(swatch);

            var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            text.AddThemeConstantOverride("separation", 0);
            text.AddChild(new Label { Name = "Name", Text = mate.Name });
            // An offline mate shows offline; an online one shows their place if set, else the area
            // of their cell, else out of sight.
            var note = mate.Online
                ? (mate.PlaceKey.Length > 0
                    ? _text.Get("ui.map.in_place", _text.Get(mate.PlaceKey))
                    : mate.Cell is { } cell
                        ? _text.Get("ui.map.area." + AreaOf(cell))
                        : _text.Get("ui.map.out_of_sight"))
                : _text.Get("ui.map.offline");
            text.AddChild(new Label
            {
                Name = "Note",
                Text = note,
                ThemeTypeVariation = "LabelMuted",
            });
            row.AddChild(text);

            // Blank when the player's cell is unknown, the player is in a dungeon, or the mate has
            // no cell. Otherwise cells times CellMetres is rounded to the nearest 10: 12.3 cells
            // at 4 m is 49.2 m, shown as 50.
            var distance = state.Self is not Vector2 self
                           || state.DungeonKey.Length > 0 || mate.Cell is not Vector2 at
                ? ""
                : _text.Get("ui.map.metres",
                           Mathf.RoundToInt(at.DistanceTo(self) * _map.CellMetres / 10.0f) * 10);
            row.AddChild(new Label
            {
                Name = "Distance",
                Text = distance,
                ThemeTypeVariation = "LabelMuted",
            });
            _party.AddChild(row);
            index++;
        }
    }

    // ------------------------------------------------------------- hints
    // Whichever device the player last touched decides the hint text.
    private void UpdateHints()
    {
        // The hint text changes only when the last-used device changes.
        var device = ActiveInputTracker.Last;
        if (device == _hintsFor) return;
        _hintsFor = device;

        _hints.Text = _text.Get(device == InputDevice.Gamepad ? "ui.map.hints.pad" : "ui.map.hints.keys");
        // Out of pad handling, the wheel always steers the chart again.
        if (device != InputDevice.Gamepad) Canvas.PadCursor = false;
    }

    // ------------------------------------------------------------- tooltip
    private void ShowTip()
    {
        // The zone hearth uses its own localized title and note. The place with id d1 gets a
        // separate localized note while the canvas reports it live.
        var hot = Canvas.Hot;
        if (hot == null) { _tip.Visible = false; return; }

        var title = hot == RegionMapCanvas.ZoneHearth
            ? _text.Get("ui.map.zone_hearth")
            : (hot.Tag.Length > 0 ? $"{hot.Tag} · " : "") + hot.Name;
        var note = hot == RegionMapCanvas.ZoneHearth
            ? _text.Get("ui.map.zone_hearth.note")
            : (hot.Id == "d1" && Canvas.IsLive(hot)
                ? _text.Get("ui.map.rootcellar.note")
                : hot.Description);
        _tipText.Text = $"{title}\n{_text.Get("ui.map.kind." + hot.Kind).ToUpperInvariant()}\n{note}";

        // The size is reset before it is read, so the tip shrinks to the new text before it is
        // centred.
        _tip.ResetSize();
        var at = hot == RegionMapCanvas.ZoneHearth
            ? (Canvas.Zone?.Hearth ?? Vector2.Zero)
            : Canvas.PlaceCell(hot);
        // The point is mapped into this control's coordinates through the frame and canvas
        // offsets; the tip is centred above it with a 24 px gap.
        var anchor = _frame.Position + Canvas.Position + Canvas.ToPx(at);
        _tip.Position = anchor - new Vector2(_tip.Size.X / 2.0f,
                                             _tip.Size.Y + 24.0f);
        _tip.Visible = true;
    }

    // ------------------------------------------------------------- parity --
    public string Describe()
    {
        // Hidden kinds are sorted ordinally, so the same set always gives the same string; numbers
        // are formatted with the invariant culture.
        var hidden = string.Join(",", Canvas.HiddenKinds.OrderBy(k => k, System.StringComparer.Ordinal));
        var shown = string.Join(",", Canvas.ShownPlaces().Select(p => p.Item1.Id));
        return string.Create(CultureInfo.InvariantCulture,
            $"view={Canvas.ViewCells:0.00}@{Canvas.Centre.X:0.00},{Canvas.Centre.Y:0.00} " +
            $"hidden={hidden} hot={Canvas.Hot?.Id ?? "-"} places={shown} " +
            $"where={_where.Text} progress={_progressText.Text}");
    }

    /// <summary>
    /// With no subscriber nothing happens.
    /// </summary>
    public void RequestClose() => CloseRequested?.Invoke();
}
