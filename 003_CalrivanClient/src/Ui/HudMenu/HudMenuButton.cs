/*
 * Draws one hub button entirely in _Draw: a rounded wood box, a line-art icon from the entry, and,
 * when a key is set, a small plate in the bottom-right corner with the key name. The constructor
 * builds the button from an entry and disables it when the entry has no action id. Hover changes
 * trigger redraws, so the gold hot state follows the mouse. SetKey updates both the tooltip and
 * the plate, and can be called again at any time.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.UiShell.Hud;

namespace Calrivan.Client.Ui.HudMenu;

/// <summary>One large hub button: line-art glyph on modal wood, and the key
/// that opens it bottom-right as a bevel-capped plate.</summary>
public partial class HudMenuButton : Button
{
    private static readonly Color Wood = new(0.133f, 0.110f, 0.094f, 0.9f);
    private static readonly Color Rim = new(0.549f, 0.376f, 0.251f, 1f);
    private static readonly Color Hover = new(0.290f, 0.247f, 0.173f, 0.95f);
    private static readonly Color Gold = new("#ffd36b");
    private static readonly Color CapFill = new(0.161f, 0.129f, 0.106f, 1f);
    private static readonly Color CapLine = new(0.604f, 0.557f, 0.471f, 1f);
    /// <summary>
    /// Parsed once from the entry's icon string; _Draw draws each array as its own polyline.
    /// </summary>
    private readonly IReadOnlyList<Vector2[]> _icon;

    public HudMenuButton(HudMenuEntry entry)
    {
        Entry = entry;
        Name = entry.Name;
        _icon = HudIconPaths.Parse(entry.Icon);
        CustomMinimumSize = new Vector2(32, 32);
        FocusMode = FocusModeEnum.None;
        Flat = true;
        Disabled = entry.ActionId.Length == 0;
        MouseDefaultCursorShape = Disabled ? CursorShape.Arrow : CursorShape.PointingHand;
        // _Draw reads IsHovered, so entering or leaving has to request a redraw or the highlight
        // would stay stale.
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
        SetKey("");
    }

    public HudMenuEntry Entry { get; }

    /// <summary>The pad glyph of whatever triggers it, or "" for none.</summary>
    public string Key { get; private set; } = "";

    public void SetKey(string key)
    {
        Key = key;
        TooltipText = Key.Length > 0
            ? $"{Entry.Title}  ({Key})\n{Entry.Line}" : $"{Entry.Title}\n{Entry.Line}";
        QueueRedraw();
    }

    public override void _Draw()
    {
        var all = new Rect2(Vector2.Zero, Size);
        bool hot = !Disabled && IsHovered();
        var box = new StyleBoxFlat
            { BgColor = hot ? Hover : Wood, BorderColor = hot ? Gold : Rim };
        box.SetCornerRadiusAll(8);
        box.SetBorderWidthAll(hot ? 2 : 1);
        box.AntiAliasing = true;
        DrawStyleBox(box, all);

        Color line = hot ? Gold : Hud.PlayerHud.Cream;
        if (Disabled) { line.A = 0.42f; }
        // Icon points live on a 24-unit grid and are scaled into a centred 20 px square; a 32x32
        // button gives offset (6,6), so point (24,24) lands at 6 + 20 = 26.
        const float scale = 20f / 24f;
        var offset = (Size - new Vector2(20, 20)) / 2f;
        foreach (var stroke in _icon)
        {
            DrawPolyline(stroke.Select(p => offset + (p * scale)).ToArray(),
                line, 1.8f, true);
        }

        if (Key.Length == 0) { return; }
        var font = GetThemeDefaultFont();
        float w = Mathf.Max(14, font.GetStringSize(Key, HorizontalAlignment.Left, -1, 10).X + 5);
        // The plate pokes 4 px past the right and bottom edges. With text 15 px wide, w is 20, so
        // on a 32-wide button it spans x 16 to 36.
        var cap = new Rect2(Size.X - w + 4, Size.Y - 10, w, 14);
        var plate = new StyleBoxFlat { BgColor = CapFill, BorderColor = CapLine };
        plate.SetCornerRadiusAll(4);
        plate.SetBorderWidthAll(1);
        DrawStyleBox(plate, cap);
        DrawString(
            font, new Vector2(cap.Position.X, cap.Position.Y + 11), Key,
            HorizontalAlignment.Center, cap.Size.X, 10,
            Disabled ? Hud.PlayerHud.Cream with { A = 0.5f } : Hud.PlayerHud.Cream);
    }
}
