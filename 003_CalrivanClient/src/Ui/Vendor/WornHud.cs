using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Vendor.Model;

namespace Calrivan.Client.Ui.Vendor;

/// <summary>
/// <c>WornHud</c> - your exposed kit's standing, one line above the rest
/// (§9.2 of <c>08-vendors-and-crafting.md</c>): a worn slot at or under 30%
/// says so, and a slot that is BROKEN says so bluntly - "Broken: Weapon". The
/// wear bar tells you the same thing; this is the line that does not hide.
/// It shows only while a slot is in the warning band, so it is free at full
/// kit. The anvil glyph is the icon set's repair mark (§8 of
/// <c>07-ui-mockups.md</c>, slot 1X.5).
///
/// <para>The band logic is <c>VendorModel.Worst</c> - the same threshold that
/// defines OFFERED, so this chip and the Repairs screen always agree.</para>
///
/// <para><b>Closeable:</b> never.</para>
/// </summary>
public partial class WornHud : PanelContainer
{
    // Indexed by equipment slot (SLOT_WEAPON=0 .. SLOT_CLOAK=8); matches WearBar.
    private static readonly string[] SlotKeys =
    {
        "slot.weapon", "slot.offhand", "slot.weapon2", "slot.head", "slot.chest",
        "slot.legs", "slot.hands", "slot.feet", "slot.cloak",
    };

    private static readonly Color Gold = new(0.965f, 0.760f, 0.165f);
    private readonly Func<IReadOnlyList<(int Slot, int Durability, int MaxDurability)>> _worn;
    private readonly ILocalizer? _text;
    private readonly Label _label = new() { Name = "Label" };
    private const int PadX = 10;
    private const int PadY = 4;
    /// <summary>
    /// The parameterless form supplies no gear, so _Process hides the chip and returns before the
    /// localizer is used.
    /// </summary>
    public WornHud() : this(() => null!, null) { }
    public WornHud(Func<IReadOnlyList<(int Slot, int Durability, int MaxDurability)>> worn, ILocalizer? text)
    {
        _worn = worn ?? throw new ArgumentNullException(nameof(worn));
        _text = text;
        Name = "WornHud";
        MouseFilter = MouseFilterEnum.Ignore;
        // Skin-sized panel with accent gutters, following the bar stack.
        PlayerHud.FollowSkin(this, "panel", PadX, PadY);

        // Anchored centre-bottom and growing both ways across and upward, so the offsets pin the
        // chip's bottom-centre point.
        SetAnchorsPreset(LayoutPreset.CenterBottom);
        GrowHorizontal = GrowDirection.Both;
        GrowVertical = GrowDirection.Begin;
        Place();

        // Fixed gold type at the bottom stack's body font size: this chip
        // reads over the action bar, not a panel, so it keeps its own colour.
        _label.AddThemeColorOverride("font_color", Gold);
        _label.AddThemeFontSizeOverride("font_size", 13);

        // The anvil tool glyph, then the text.
        var row = new HBoxContainer { Name = "Row", MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new AnvilGlyph());
        row.AddChild(_label);
        AddChild(row);
        AddToGroup(HudDock.FitGroup);
        Visible = false;
    }

    /// <summary>What the panel says now ("hidden" while hidden) - for the
    /// headless tests.</summary>
    public string StateText() => Visible ? _label.Text : "hidden";

    private void Place()
    {
        // Top and bottom offsets are equal, so the chip grows upward from a point above the bar
        // stack and clear of the craft chip.
        OffsetBottom = OffsetTop = -(PlayerHud.BarsTop - 72f) - CraftHud.ScaledHeight;
        OffsetLeft = OffsetRight = PurseHud.LeftOfCentre;
    }

    public override void _Process(double delta)
    {
        // Skin and placement are reapplied every frame so the chip follows skin and bar-stack
        // changes without a signal.
        PlayerHud.FollowSkin(this, "panel", PadX, PadY);
        Place();
        var worn = _worn();
        var worst = worn is null ? null : VendorModel.Worst(worn);
        // Shown only while some slot is in the warning band. StateText then reads "hidden".
        Visible = worst.HasValue;
        if (!worst.HasValue) return;
        var slot = worst.Value.Slot;
        var dura = worst.Value.Durability;
        // A slot outside the key table falls back to the weapon name.
        var name = _text!.Get(slot >= 0 && slot < SlotKeys.Length ? SlotKeys[slot] : "slot.weapon");
        // Zero durability picks the broken text. Anything above it is worn.
        var next = _text.Get(dura == 0 ? "ui.vendor.broken_chip" : "ui.vendor.worn_chip",
            name);
        // Written only on change, since this runs every frame.
        if (_label.Text != next) _label.Text = next;
    }
}
