// The run HUD: depth, objective, par, meters, modifier slots, the other wisps and the
// life line. Built in code; hidden while there is no run view to show.
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using System.Collections.Generic;
using System.Globalization;

namespace Calrivan.Client.Ui.Descent;

public partial class RunHud : Control
{
    // The inks are ObjectiveLine's, so these lines read like the rest of the overlay.

    public const float WashStrength = 0.45f;

    private static readonly Color Gold = ObjectiveLine.TitleInk, Met = ObjectiveLine.MetInk, Ink = ObjectiveLine.LineInk;
    private static readonly Color Ember = new(0.96f, 0.72f, 0.33f, 1f), EmptySlot = new(1, 1, 1, 0.16f);
    private static readonly StringName FontColor = "font_color";
    private readonly ILocalizer _text;
    private readonly PanelContainer _plate;
    private readonly Label _depth, _objective, _par, _stats, _names, _wisps, _life;
    private readonly PanelContainer[] _slots = new PanelContainer[6];
    private readonly Label[] _slotText = new Label[6];
    private readonly ColorRect _wash;
    private Model.RunHudView? _view;

    public RunHudView? View => _view;
    public Vector2 PlateSize => _plate.GetCombinedMinimumSize();   // the plate's own size
    public int Draws { get; private set; }

    public string StateText()
    {
        return $"{RunHudRules.StateText(_view)} wash={(_wash.Visible ? 1 : 0)} " +
               $"lines='{_depth.Text} | {_objective.Text} | {_par.Text} | {_stats.Text}' names='{(_names.Visible ? _names.Text : "")}' hud_draws={Draws}";
    }

    public RunHud(ILocalizer text)
    {
        _text = text;
        Name = "RunHud";
        // Ignoring the mouse here and on each line lets clicks fall through the full-screen HUD.
        // Only the slots pass hover, for their tooltips.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);

        // The wash goes in before the plate: children draw in order, so the dream the
        // wisp breaks lands behind the very lines that say what was broken.
        _wash = new ColorRect { Name = "WispWash", MouseFilter = MouseFilterEnum.Ignore, Visible = false, Material = WashMaterial() };
        _wash.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_wash);

        _plate = new PanelContainer { Name = "RunPlate", MouseFilter = MouseFilterEnum.Ignore };
        _plate.AddThemeStyleboxOverride("panel", PlayerHud.PlateBox());
        AddChild(_plate);
        var column = new VBoxContainer { Name = "Column", MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 3);
        _plate.AddChild(column);
        _depth = Line(column, "Depth", Gold, 13);
        _objective = Line(column, "Objective", PlayerHud.Cream, 15);
        _par = Line(column, "Par", Ink, 13);
        _stats = Line(column, "Stats", Ink, 13);
        // The modifier slots, one tile each.
        var slots = new HBoxContainer { Name = "Slots", MouseFilter = MouseFilterEnum.Ignore };
        slots.AddThemeConstantOverride("separation", 4);
        for (int k = 0; k < _slots.Length; k++) slots.AddChild(Slot(k));
        column.AddChild(slots);
        _names = Line(column, "Names", PlayerHud.Cream, 12);
        _names.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _names.CustomMinimumSize = new Vector2(240, 0);
        _names.Visible = false;
        _wisps = Line(column, "Wisps", Ink, 13);
        _life = Line(column, "Life", Met, 13);
        _life.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _life.CustomMinimumSize = new Vector2(240, 0);
        _plate.Visible = false;
    }

    public void Show(Model.RunHudView? v, bool menuOpen = false)
    {
        // Every call counts, including the ones that clear the view.
        Draws++;
        _view = v;
        _plate.Visible = v != null;
        // The grey wash shows only while there is a view and the player has returned.
        _wash.Visible = v != null && v.Life == RunLife.Returned;
        // With no view, the lines keep their last text and are only hidden with the plate.
        if (v == null) return;

        _depth.Text = _text.Get("descent.hud.depth", Num(v.Act), Num(v.Depth), Num(v.LastDepth));
        ShowObjective(v.Objective);

        // One line, named: the three meters.
        _stats.Text = $"{_text.Get("descent.hud.sparks")} {Num(v.Sparks)}  ·  {_text.Get("descent.hud.embers")} {Num(v.Embers)}  ·  {_text.Get("descent.hud.second_winds")} {Num(v.SecondWinds)}";

        var held = new List<string>(_slots.Length);
        for (int k = 0; k < _slots.Length; k++)
        {
            // v.Slots is read at indices 0 to 5, so it must hold at least six entries. A null
            // entry is an empty slot.
            var name = ShowSlot(k, v.Slots[k]);
            if (!string.IsNullOrEmpty(name)) held.Add(name);
        }
        _names.Text = held.Count > 0 ? _text.Get("descent.hud.modifiers", string.Join(", ", held)) : "";
        // The names line stays hidden unless the menu is open and something is held.
        _names.Visible = menuOpen && held.Count > 0;     // the tiles say this; the line is for the eyes that won't read cells

        // Zero other wisps hides the line, though its text is still refreshed.
        _wisps.Visible = v.OtherWisps > 0;
        _wisps.Text = _text.Get("descent.hud.wisps", Num(v.OtherWisps));

        _life.Visible = v.Life == RunLife.Returned;
        _life.Text = _life.Visible ? _text.Get(RunHudRules.LifeKey(v.Life)) : "";
    }

    /// Beside the map rectangle, never over it: `map` is the viewport rect the prompt
    /// plate uses (`null` = nothing drawn). The plate lines up with its right edge and
    /// sits just below it — or, at the bottom, just above it.
    public void Place(Rect2? map, bool bottom)
    {
        // Shrink the plate to its minimum first, so a line hidden since the last call doesn't
        // leave the plate tall and the size read next matches what is drawn.
        _plate.ResetSize();
        var size = _plate.GetCombinedMinimumSize();
        var vp = GetViewportRect().Size;
        // With a map, x is its right edge and y sits Gap below it, or Gap plus the plate's height
        // above it when bottom is set. With no map, the plate hangs 52 from the top, one SlotSize
        // in from the right edge. For a map ending at (1000, 200) and a 260×120 plate, not bottom,
        // the plate lands at (740, 208).
        float x = map?.End.X ?? (vp.X - SlotSize), y = map != null ? (bottom ? map.Value.Position.Y - Gap - size.Y : map.Value.End.Y + Gap) : 52f;
        // The plate's right edge, not its left, sits on x.
        _plate.Position = new Vector2(x - size.X, y);
    }

    private void ShowObjective(Model.ObjectiveHudView? o)
    {
        _objective.Visible = _par.Visible = o != null;
        if (o == null) return;
        var p = Num(o.Progress);
        var total = Num(o.Total);

        _objective.Text = o.Done ? _text.Get("descent.objective.done") : _text.Get(RunHudRules.KindKey(o.Kind), p, total);
        SetInk(_objective, o.Done ? Met : PlayerHud.Cream);
        var bits = new List<string>(capacity: 3);
        // The clock shows the magnitude only. The sign picks the par or over-par wording here and
        // the ink below, so 75 seconds over reads the same clock as 75 seconds left.
        var clock = RunHudRules.Clock(System.Math.Abs(o.ParSecondsLeft));
        // Once done, the time shows only when under par. While running, there is always a par or
        // over-par entry.
        if (o.Done) { if (o.UnderPar) bits.Add(_text.Get("descent.hud.under_par")); }
        else bits.Add(o.ParSecondsLeft >= 0 ? _text.Get("descent.hud.par", clock) : _text.Get("descent.hud.over_par", clock));
        if (o.Creeping) bits.Add(_text.Get("descent.hud.creep", Num(o.CreepWaves)));
        // A pool still being filled also says whether it has stalled or is holding.
        if (o.Kind == ObjectiveKind.Hold && !o.Done && (o.Stalled || o.Holding))
            bits.Add(_text.Get(o.Stalled ? "descent.hud.stalled" : "descent.hud.holding"));
        _par.Text = string.Join("  ·  ", bits);
        // This overrides the visibility set from the objective above: a done, not-under-par,
        // not-creeping objective leaves no bits and hides the line.
        _par.Visible = _par.Text.Length > 0;
        // Done reads Met, time left reads Ink, and over par turns Gold.
        SetInk(_par, o.Done ? Met : o.ParSecondsLeft >= 0 ? Ink : Gold);
    }

    /// Sets the font colour only when it actually changes: `AddThemeColorOverride`
    /// writes unconditionally.
    internal static void SetInk(Label label, Color ink)
    {
        if (label.HasThemeColorOverride(FontColor) && label.GetThemeColor(FontColor) == ink) return;
        label.AddThemeColorOverride(FontColor, ink);
    }

    private string ShowSlot(int k, string? id)
    {
        // Each slot owns the StyleBoxFlat installed in Slot, so it is changed in place here
        // without touching the other slots.
        var box = (StyleBoxFlat)_slots[k].GetThemeStylebox("panel");
        var ink = id == null ? EmptySlot : Ember;
        var fill = id == null ? new Color(0, 0, 0, 0.25f) : new Color(Ember, 0.22f);
        if (box.BorderColor != ink) box.BorderColor = ink;   // the theme setters notify on same-value too
        if (box.BgColor != fill) box.BgColor = fill;
        // The unknown-modifier id is already a text key and is looked up as it is.
        var name = id == null ? "" : _text.Get(id == "descent.mod.unknown" ? id : RunCatalog.ModifierNameKey(id));
        _slotText[k].Text = Initials(name);
        // The tooltip carries the full name.
        _slots[k].TooltipText = name;
        return name;
    }

    /// The whole number as it reads, for the lines that print one.
    private static string Num(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// The slot's square as a control, for overlays that point at it.
    public Control SlotTile(int k) => _slots[k];

    /// Two letters for a compact cell — "Triple Jump" → "TJ", "Steady" → "St".
    public static string Initials(string name)
    {
        // Removing empty entries makes an empty or all-space name give no parts and so no letters.
        // Only the first two words count: "Red Fox Den" gives "RF".
        var parts = name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "",
            1 => parts[0][..System.Math.Min(2, parts[0].Length)],
            _ => parts[0][..1] + parts[1][..1],
        };
    }

    private PanelContainer Slot(int k)
    {
        // Mouse PASS, focus NONE: a hover can show the tooltip, and the cell never
        // takes focus.
        var panel = new PanelContainer { Name = "Slot" + k, CustomMinimumSize = new Vector2(SlotSize, SlotSize), MouseFilter = MouseFilterEnum.Pass, FocusMode = FocusModeEnum.None };
        var box = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.25f), BorderColor = EmptySlot };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(4);
        panel.AddThemeStyleboxOverride("panel", box);
        var letters = new Label { Name = "Letters", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        letters.AddThemeColorOverride("font_color", PlayerHud.Cream);
        letters.AddThemeFontSizeOverride("font_size", 11);
        panel.AddChild(letters);
        _slots[k] = panel;
        _slotText[k] = letters;
        return panel;
    }

    internal static Label Line(Control parent, string name, Color ink, int size)
    {
        var label = new Label { Name = name, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeColorOverride("font_color", ink);
        label.AddThemeFontSizeOverride("font_size", size);
        parent.AddChild(label);
        return label;
    }

    /// Reads the screen behind and pulls it toward a cool grey, by `strength`.
    private static ShaderMaterial WashMaterial()
    {
        var shader = new Shader
        {
            Code = """
                shader_type canvas_item;
                uniform sampler2D screen_tex : hint_screen_texture, filter_linear_mipmap;
                uniform float strength = 0.45;
                void fragment() {
                    vec3 c = texture(screen_tex, SCREEN_UV).rgb;
                    float g = dot(c, vec3(0.299, 0.587, 0.114));
                    vec3 ghost = vec3(g) * vec3(0.94, 0.98, 1.06);
                    COLOR = vec4(mix(c, ghost, strength), 1.0);
                }
                """
        };
        var material = new ShaderMaterial { Shader = shader };
        // This is the same value as the shader's default, passed so WashStrength alone sets it.
        material.SetShaderParameter("strength", WashStrength);
        return material;
    }

    private const float Gap = 8f, SlotSize = 24f;
}
