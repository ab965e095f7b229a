using System;
using Calrivan.Client.Hud;
using Calrivan.Client.UiShell.Theme;
using Godot;

namespace Calrivan.Client.Ui.Vendor;

/// <summary>The player's silver purse: one pill just right of the vitals, a coin
/// glyph beside the count, which is drawn by a <see cref="CoinView"/>.</summary>
public partial class PurseHud : Control {
    private const float Gap = 14f;
    private const float CoinSide = 22f;
    private const long WidestSilver = 999999999L;
    private const int FontSize = 15;
    private const int PadX = 10;
    private const int PadY = 4;

    private readonly Func<long?> _coins;

    private readonly PanelContainer _pill = new PanelContainer {
        Name = "Pill",
        MouseFilter = MouseFilterEnum.Ignore,
        Visible = false,
    };

    private readonly CoinView _view = new CoinView(FontSize, PlayerHud.Cream) {
        Name = "Coins",
    };

    private readonly CoinView _widest = new CoinView(FontSize, PlayerHud.Cream) {
        Name = "Widest",
        Visible = false,
    };

    /// <summary>
    /// This ledger never has a balance, so the pill stays hidden.
    /// </summary>
    public PurseHud() : this(() => null) { }

    /// <summary>Injectable ledger read: null hides the pill.</summary>
    public PurseHud(Func<long?> coins) {
        _coins = coins ?? throw new ArgumentNullException(nameof(coins));
        Name = "PurseHud";
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.CenterBottom);

        PlayerHud.FollowSkin(_pill, "panel", PadX, PadY);
        _pill.SetAnchorsPreset(LayoutPreset.LeftWide);

        var row = new HBoxContainer {
            Name = "Row",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        row.AddThemeConstantOverride("separation", 6);

        var coin = new TextureRect {
            Name = "Coin",
            Texture = UiSkin.Glyph(SkinGlyph.Coin),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(CoinSide, CoinSide),
            MouseFilter = MouseFilterEnum.Ignore,
        };

        row.AddChild(coin, false, Node.InternalMode.Disabled);
        row.AddChild(_view, false, Node.InternalMode.Disabled);

        // Set once and never shown: it exists only to measure the widest count.
        _widest.SetSilver(WidestSilver);
        row.AddChild(_widest, false, Node.InternalMode.Disabled);

        _pill.AddChild(row, false, Node.InternalMode.Disabled);
        AddChild(_pill, false, Node.InternalMode.Disabled);
        AddToGroup("hud_dock");
        Place();
    }

    /// <summary>The drawn purse's state word: the visible coin count, or "hidden"
    /// while the ledger says nothing.</summary>
    public string StateText() => _pill.Visible ? _view.Text : "hidden";

    /// <summary>The count's left boundary: just past the left vitals bar.</summary>
    public static float LeftOfCentre => PlayerHud.VitalsHalfWidth + Gap;

    /// <summary>
    /// Anchor the bottom edge above the bar stack. The width is always the one the
    /// widest possible count would need (the hidden reserve CoinView), so a growing
    /// count never drags the purse.
    /// </summary>
    private void Place() {
        Vector2 pillSize = _pill.GetCombinedMinimumSize();
        // The hidden reserve adds nothing to the row's minimum size, so swap the live count's
        // width for the reserve's. Example: pill 120, live count 40, reserve 90 gives a width of
        // 170.
        float width = pillSize.X - _view.GetCombinedMinimumSize().X + _widest.GetCombinedMinimumSize().X;
        // A negative offset lifts the bottom edge above the centre-bottom anchor, 72 short of
        // BarsTop.
        OffsetBottom = -(PlayerHud.BarsTop - 72.0f);
        OffsetTop = OffsetBottom - pillSize.Y;
        // Both edges are measured from the anchor, so the pill starts right of screen centre.
        OffsetLeft = LeftOfCentre;
        OffsetRight = LeftOfCentre + width;
    }

    public override void _Process(double delta) {
        PlayerHud.FollowSkin(_pill, "panel", PadX, PadY);
        long? silver = _coins();
        _pill.Visible = silver.HasValue;
        // The text is only reset when the balance actually changes.
        if (silver.HasValue && silver.Value != _view.Silver) {
            _view.SetSilver(silver.Value);
        }
        // Re-placed every frame because the skin's padding can change the pill's height.
        Place();
    }
}
