using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Hud;

namespace Calrivan.Client.Ui.HudMenu;

/// <summary>
/// The always-on world menu: one row of buttons on a dark rounded plate. Each press runs
/// the entry's action id; under a gamepad the key badges give way to a single "Start" hint.
/// </summary>
public partial class HudMenuRow : PanelContainer
{
    public const float Button = 32f;
    public const float Gap = 5f;
    public const float Margin = 12f;

    private readonly Func<string, bool> _run;
    private readonly Func<string, string> _keyLabel;
    private readonly HBoxContainer _row;
    private readonly Label _padHint;
    private readonly List<HudMenuButton> _buttons;

    /// <summary>
    /// The bool returned by run is ignored here.
    /// </summary>
    public HudMenuRow(IEnumerable<HudMenuEntry> entries, Func<string, bool> run, Func<string, string> keyLabel)
    {
        _row = new HBoxContainer { Name = "Buttons", MouseFilter = MouseFilterEnum.Ignore };
        _padHint = new Label { Name = "PadHint", Text = "Start", Visible = false };
        _buttons = new List<HudMenuButton>();
        _run = run;
        _keyLabel = keyLabel;
        Name = "HudMenuRow";
        MouseFilter = MouseFilterEnum.Ignore; // gaps between buttons fall through to the planet
        // one calm dark plate under the buttons
        var plate = PlayerHud.PlateBox(5, 5, 999);
        // Plate colour at 55% opacity.
        plate.BgColor = PlayerHud.Plate with { A = 0.55f };
        plate.SetCornerRadiusAll(12);
        AddThemeStyleboxOverride("panel", plate);
        _row.AddThemeConstantOverride("separation", (int)Gap);
        AddChild(_row);
        PlayerHud.Outlined(_padHint, 4);
        _padHint.AddThemeFontSizeOverride("font_size", 12);
        _padHint.AddThemeColorOverride("font_color", PlayerHud.Cream);
        _padHint.VerticalAlignment = VerticalAlignment.Center;
        // Added before the buttons, so when shown the hint sits at the row's left end.
        _row.AddChild(_padHint);
        foreach (var entry in entries)
        {
            var b = new HudMenuButton(entry);
            // Each closure captures its own entry, so a press always runs that button's action.
            b.Pressed += () => _run(entry.ActionId);
            _buttons.Add(b);
            _row.AddChild(b);
        }

        // Starts in keyboard mode with badges shown and the pad hint hidden.
        Refresh();
    }

    public IReadOnlyList<HudMenuButton> Buttons => _buttons;

    /// <summary>
    /// Throws InvalidOperationException when no entry has that name.
    /// </summary>
    public HudMenuButton ButtonFor(string name) => _buttons.First(b => b.Entry.Name == name);

    public void Refresh(bool pad = false)
    {
        _padHint.Visible = pad;
        // under pad the key badges give way to the one "Start" prompt
        foreach (var b in _buttons)
        {
            // An entry with an empty action id gets no badge, and keyLabel is never asked for it.
            var key = b.Entry.ActionId.Length == 0 ? "" : _keyLabel(b.Entry.ActionId);
            b.SetKey(pad ? "" : key);
        }
    }

    public string StateText()
    {
        var buttons = string.Join(";", _buttons.Select(b =>
            $"{b.Entry.Name}:{b.Key}:{(b.Disabled ? 0 : 1)}"));
        // One name:key:enabled triple per button joined by ';', then the hint flag and the rect
        // rounded to whole pixels.
        return $"{buttons} pad_hint={(_padHint.Visible ? 1 : 0)} rect={GetGlobalRect().Position.X:0},{GetGlobalRect().Position.Y:0},{Size.X:0},{Size.Y:0}";
    }
}
