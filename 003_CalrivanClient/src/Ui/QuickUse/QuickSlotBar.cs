using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Ui.QuickUse;

// alt-quickslot-ring.md §3 — the always-on four-well bar, stage-centred at the
// foot, above the pack's quickbar row. Empty wells show the bare number key;
// the reserved PS labels (Triangle/Circle/Cross/Square) pad later for free.
// Targets the ItemSlot drag protocol (see src/ui/items/CLAUDE.md): a pack well
// drops into a quickslot.
public partial class QuickSlotBar : Control
{
    public const float Well = 46f;
    public const float Gap = 8f;
    const float PromptHeight = 16f; // the label above the well - see WellRect.
    public const float Height = Well + PromptHeight; // observe/ui/quick-slots.md §5.

    // The D-Pad prompt per slot under the gamepad — the reserved PS20 labels
    // (§3.1.2). Controls are rebindable, but every pad UI shows the face
    // buttons' GLYPHS, not "Button 0": the glyph belongs to the control, not
    // the device. Triangle Down / Circle Right / Cross Up / Square Left is
    // the face → D-Pad map this game uses (settings/control-split.md). One
    // source for Prompt() and the polish smarts, or the same code prints keys
    // on one slot and glyphs on the others.
    public static readonly string[] PadPrompts = { "▲", "▶", "▼", "◀" };
    public const float BottomMargin = 16f;

    readonly QuickSlotSet _slots;
    readonly IActiveInput _input;
    readonly IKeyMappingRegistry _keys;
    /// <summary>
    /// Indexed by slot number when no gamepad is active, so it needs an entry for every slot
    /// 0..Count-1.
    /// </summary>
    readonly IReadOnlyList<string> _slotActions;

    public QuickSlotBar(QuickSlotSet slots, IActiveInput input, IKeyMappingRegistry keys,
        IReadOnlyList<string> slotActions)
    {
        _slots = slots; _input = input; _keys = keys; _slotActions = slotActions;
        Name = "QuickSlotBar";
        // Four wells and three gaps: 4 × 46 + 3 × 8 = 208 wide, and 46 + 16 = 62 high for the
        // prompt band plus the well.
        CustomMinimumSize = new Vector2(Well * QuickSlotSet.Count + Gap * (QuickSlotSet.Count - 1), Height);
        MouseFilter = MouseFilterEnum.Stop;
        _slots.Changed += QueueRedraw;
        // The input source may be null, in which case Prompt falls back to key names and the bar
        // never repaints on device switches.
        if (_input != null) _input.Changed += QueueRedraw;
    }

    // The reserved PS label, else the bound key / pad button name (§3.1.2).
    // Public so the global key handler and headless tests print what is painted.
    public string Prompt(int slot) =>
        _input?.Device == InputDevice.Gamepad
            ? PadPrompts[slot]                             // reserved; no pad layout until PS20
            : _keys?.KeyDisplayName(_slotActions[slot]) ?? (slot + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    // One token per well for headless tests: "1=idx3 cd=1 2=- ...".
    public string StateText()
    {
        var parts = new string[QuickSlotSet.Count];
        for (int i = 0; i < QuickSlotSet.Count; i++)
        {
            var entry = _slots.EntryAt(i);
            // The use count is appended only when tracked (Count >= 0), so slot 1 holding "idx3"
            // with 2 uses cooling down reads "1=idx3x2 cd=1".
            parts[i] = entry is not null
                ? $"{i + 1}={entry.Id}{(entry.Count >= 0 ? "x" + entry.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")} cd={(entry.CooldownLeftMs > 0 ? 1 : 0)}"
                : $"{i + 1}=-";
        }
        return string.Join(' ', parts);
    }

    // Keep repainting while any well's cooldown shade is running.
    public override void _Process(double delta)
    {
        // Stops at the first running cooldown, since one queued redraw per frame repaints every
        // shade.
        for (int i = 0; i < QuickSlotSet.Count; i++)
        {
            var entry = _slots.EntryAt(i);
            if (entry is not null && entry.CooldownLeftMs > 0)
            {
                QueueRedraw();
                return;
            }
        }
    }

    // slot index -> well rect, relative to the bar's top-left.
    static Rect2 WellRect(int slot) =>
        new(slot * (Well + Gap), PromptHeight, Well, Well);

    // --- Drawing (Godot) -------------------------------------------------------

    // the theme's "Tokens" type, else the memory-bar default. Godot folds the
    // two type names into one dictionary key, so the kebab-case name has to be
    // snake_cased (ui/tokens/CLAUDE.md) — otherwise the lookup answers "not
    // there" by returning the default's type and the fallback. The snake name can
    // still collide with the theme's own typed properties, so check only the
    // color list.
    Color Token(string name, Color fallback)
    {
        // "paper-sunken" becomes "paper_sunken" before the lookup.
        var key = name.Replace('-', '_');
        // Asking only the color list means a missing token yields the fallback, not a typed
        // property of the same name.
        return HasThemeColor(key, "Tokens") ? GetThemeColor(key, "Tokens") : fallback;
    }

    public override void _Draw()
    {
        var font = GetThemeDefaultFont();
        var ink = Token("ink", Colors.Black);
        var paper = Token("paper", Colors.Wheat);

        // Br29 — when PS01 engages at run, [Worn] reskins it: one inset ring
        // inside each well at brass with square corners (ui-ps01-medieval.md
        // §3.6). Two inside rings would not fit a 46px well, hence one. Color
        // only, for the Br34 law: the plain bar must run the same tests.
        bool worn = UiSkin.Worn(this);
        for (int i = 0; i < QuickSlotSet.Count; i++)
        {
            var rect = WellRect(i);

            // The prompt above the well — ctrl-paper outlined (Br17): the bar
            // stands on the ground, not in a box, and the well and the country
            // under it are both lighter/busier than ctrl-ink.
            string prompt = Prompt(i);
            int promptSize = 14;
            float promptWidth = font.GetStringSize(prompt, fontSize: promptSize).X;
            // Centered over the well; the 13 px baseline sits inside the 16 px band above the
            // well's top edge.
            var promptPos = new Vector2(rect.Position.X + (Well - promptWidth) / 2f, 13f);
            // The outline is drawn before the ink so the ink lands on top of it.
            DrawStringOutline(font, promptPos, prompt, fontSize: promptSize, size: 4, modulate: paper);
            DrawString(font, promptPos, prompt, fontSize: promptSize, modulate: ink);
            var well = rect;
            var wellFill = worn ? Token("slot-well", Colors.SaddleBrown) : Token("paper-sunken", Colors.Tan);
            wellFill.A = 0.92f;
            Box(well, wellFill, 0, Colors.Transparent);
            var entry = _slots.EntryAt(i);
            if (entry is not null)
            {
                // A paper ground under the icon, the well's fill showing
                // through as a ring around it.
                var ground = well.Grow(-6f);
                Box(ground, Token("paper", Colors.Wheat), 0, Colors.Transparent);

                int size = 19;
                // Only an exact zero greys the icon; untracked entries (-1) keep full ink.
                var col = entry.Count == 0 ? Token("ink-disabled", Colors.Gray) : ink;
                float width = font.GetStringSize(entry.Icon, fontSize: size).X;
                // The baseline sits at 64% of the well, 46 × 0.64 ≈ 29 px below its top edge.
                DrawString(font, new Vector2(rect.Position.X + (Well - width) / 2f, rect.Position.Y + Well * 0.64f), entry.Icon, fontSize: size, modulate: col);
                if (entry.Count >= 0)
                {
                    var count = entry.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    const int countSize = 11;
                    float cw = font.GetStringSize(count, fontSize: countSize).X;
                    // The count's baseline sits 4 px in from the well's bottom-right corner.
                    var pos = new Vector2(rect.End.X - cw - 4, rect.End.Y - 4);
                    DrawStringOutline(font, pos, count, fontSize: countSize, size: 4, modulate: paper);
                    DrawString(font, pos, count, fontSize: countSize, modulate: ink);
                }
                // Requiring CooldownMs > 0 keeps the division below from dividing by zero.
                if (entry is { CooldownLeftMs: > 0, CooldownMs: > 0 })
                {
                    float frac = (float)entry.CooldownLeftMs / entry.CooldownMs;
                    // The shade hangs from the top, Well × fraction tall: 1500 of 3000 ms left
                    // gives 23 px.
                    Box(new Rect2(rect.Position, new Vector2(Well, Well * Math.Clamp(frac, 0, 1))),
                        Token("scrim", new Color(0, 0, 0, 0.5f)), 0, Colors.Transparent);
                }
            }
            // The border goes last so it stays over the icon and the shade.
            Box(rect, Colors.Transparent, 2, Token("wood", Colors.SaddleBrown));

            if (worn)
            {
                // one ring of brass inside each well, square corners (the
                // class's corner_radius matches) - the dilemma-scene read
                // (ui-ps01-medieval.md §3.6 / §6).
                var ring = rect.Grow(-2f);
                Box(ring, Colors.Transparent, 1, Token("brass", Colors.Goldenrod) with { A = 0.8f });
            }
        }
    }

    void Box(Rect2 rect, Color fill, int border, Color edge)
    {
        // A fully transparent fill turns off the center, so border-only boxes paint just their
        // edge.
        var box = new StyleBoxFlat { BgColor = fill, DrawCenter = fill.A > 0 };
        box.SetCornerRadiusAll(6);
        if (border > 0) { box.SetBorderWidthAll(border); box.BorderColor = edge; }
        DrawStyleBox(box, rect);
    }

    // --- Drag-and-drop (Godot) ----------------------------------------------
    // ItemSlot protocol: Container data is a Dictionary { kind, id, ...slotRef }
    // and any .NET object — never a raw SlotRef (readme.md).

    public static int SlotAt(Vector2 position)
    {
        // Gaps and the prompt band return -1; the position is relative to the bar.
        for (int i = 0; i < QuickSlotSet.Count; i++)
            if (WellRect(i).HasPoint(position)) return i;
        return -1;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        if (SlotAt(atPosition) < 0 || !ItemSlot.TryReadDrag(data, out var from, out int _)) return false;
        // An unset ItemIdAt yields null, so the drop is refused.
        var id = _slots.ItemIdAt?.Invoke(from);
        return id is not null && _slots.CanAssign(id);
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        if (!ItemSlot.TryReadDrag(data, out var from, out int _)) return;
        var id = _slots.ItemIdAt?.Invoke(from);
        // A drop between wells passes -1, which Assign rejects without changing anything.
        if (id is not null) _slots.Assign(SlotAt(atPosition), id);
    }
}
