using System;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Ui.Character;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.HudMenu;

/// <summary>The dock's player-level badge: a gold ring on a dark plate with a caption, beside a
/// green XP bar. Hovering the badge or the bar shows the level and XP as a tooltip, and the bar
/// also shows `"N / M XP"`. A level-up floats `"LEVEL N"` above the dock.</summary>
public partial class LevelBadge : Control
{
    /// <summary>The badge diameter and the bar height.</summary>
    public const float Badge = 34, BarHeight = 5;

    private static readonly Color Gold = Color.FromHtml("#ffd36b");
    private static readonly Color GoldRim = Color.FromHtml("#c9a35a");
    private static readonly Color BadgeFill = new Color(0.18431373f, 0.14901961f, 0.1254902f);
    private static readonly Color XpFill = Color.FromHtml("#6fbf73");
    private static readonly Color XpHi = Color.FromHtml("#b8e6a0");
    private static readonly Color Tick = new Color(0.16470589f, 0.11372549f, 0.047058824f, 0.6f);

    private Func<StatsPacket?> _stats;
    private readonly Func<string, string> _text;
    private readonly Control _badge, _bar;
    private readonly Label _caption, _number, _toast;
    private readonly float _barWidth;
    private int _level = -1;
    private float _flash;
    public const float FlashS = 1.6f;

    public LevelBadge(Func<StatsPacket?> stats, Func<string, string> text, float barWidth)
    {
        _stats = stats;
        _text = text;
        Name = "LevelBadge";
        // The full-rect root ignores the mouse so it never blocks clicks, while the bar and badge
        // stop it to get tooltips and hover.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);

        // The bar first, centred on the bottom edge at -11..-6.
        _bar = new Control { Name = "XpBar", MouseFilter = MouseFilterEnum.Stop };
        _bar.SetAnchorsPreset(LayoutPreset.CenterBottom);
        _bar.OffsetLeft = -barWidth / 2;
        _bar.OffsetRight = barWidth / 2;
        _bar.OffsetBottom = -6;
        _bar.OffsetTop = -11;
        _bar.Draw += DrawBar;
        // _number is assigned further down; these handlers only run after construction.
        _bar.MouseEntered += () => _number.Visible = true;
        _bar.MouseExited += () => _number.Visible = false;

        // PlaceBadge reads _barWidth, so it has to be set before the badge is placed below.
        _barWidth = barWidth;
        _badge = new Control { Name = "Badge", MouseFilter = MouseFilterEnum.Stop };
        _badge.SetAnchorsPreset(LayoutPreset.CenterBottom);
        PlaceBadge();
        _badge.OffsetBottom = -16;
        // The badge spans -50..-16, just above the bar's top at -11.
        _badge.OffsetTop = _badge.OffsetBottom - Badge;
        _badge.Draw += DrawBadge;

        AddChild(_bar);
        AddChild(_badge);

        // The badge and the bar belong to the dock's group.
        _bar.AddToGroup("hud_dock");
        _badge.AddToGroup("hud_dock");

        Style(_caption = new Label { Name = "Caption" }, 9);
        _caption.Text = text("ui.hudmenu.level_caption");
        _caption.HorizontalAlignment = HorizontalAlignment.Center;
        _caption.SetAnchorsPreset(LayoutPreset.CenterTop);
        _caption.OffsetTop = -13;
        _caption.OffsetBottom = -1;
        _caption.GrowHorizontal = GrowDirection.Both;
        _badge.AddChild(_caption);

        Style(_number = new Label { Name = "XpNumber", Visible = false }, 11);
        _number.SetAnchorsPreset(LayoutPreset.TopLeft);
        _number.Position = new Vector2(6, -16);
        _bar.AddChild(_number);

        Style(_toast = new Label { Name = "LevelUp", Visible = false }, 34);
        _toast.AddThemeColorOverride("font_color", Gold);
        _toast.HorizontalAlignment = HorizontalAlignment.Center;
        _toast.SetAnchorsPreset(LayoutPreset.Center);
        _toast.GrowHorizontal = GrowDirection.Both;
        _toast.OffsetTop = -150;
        AddChild(_toast);
    }

    /// <summary>The level the bar shows; -1 before the first update.</summary>
    public int Level => _level;

    /// <summary>A level-up flash is playing.</summary>
    public bool Flashing => _flash > 0;

    private static void Style(Label label, int size)
    {
        label.MouseFilter = MouseFilterEnum.Ignore;
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", PlayerHud.Cream);
        // Large text, such as the level-up toast, gets the thicker outline.
        PlayerHud.Outlined(label, size > 20 ? 8 : 4);
    }

    private void PlaceBadge()
    {
        float half = PlayerHud.QuickSlotsShown ? _barWidth / 2 : Math.Max(_barWidth / 2, PlayerHud.VitalsHalfWidth);
        _badge.OffsetLeft = -half - 8 - Badge;
        _badge.OffsetRight = -half - 8;
    }

    public override void _Process(double delta)
    {
        // Placed every frame because the quick slots and vitals width can change; with the slots
        // hidden the badge clears whichever is wider, e.g. bar 200 and vitals half 130 put it at
        // -172..-138.
        PlaceBadge();
        var stats = _stats();
        var level = stats?.Level ?? 0;
        // A level-up flashes once on the transition, not on every frame the number is shown.
        if (_level > 0 && level > _level)
            Flash(level);
        _level = level;
        Visible = stats is not null;
        if (_flash > 0)
        {
            // Clamped at zero so the toast is hidden exactly when the flash ends.
            _flash = Mathf.Max(0, _flash - (float)delta);
            float t = 1 - _flash / FlashS;
            // Fully opaque for the first 75% (1.2 s of 1.6 s), then fades linearly, e.g. t = 0.9
            // gives alpha 0.4, while rising 24 px in total.
            _toast.Modulate = new Color(1, 1, 1, t < 0.75f ? 1 : (1 - t) * 4);
            _toast.OffsetTop = -150 - 24 * t;
            _toast.Visible = _flash > 0;
        }
        if (stats is { } s)
        {
            // XpToNext of 0 marks the top level: the tip shows only the level and the bar number
            // is blanked.
            var tip = s.XpToNext == 0
                ? string.Format(CultureInfo.InvariantCulture, _text("ui.hudmenu.xp_max"), s.Level)
                : string.Format(CultureInfo.InvariantCulture, _text("ui.hudmenu.xp"), s.Level,
                    s.Xp.ToString("N0", CultureInfo.InvariantCulture),
                    s.XpToNext.ToString("N0", CultureInfo.InvariantCulture));
            _bar.TooltipText = _badge.TooltipText = tip;
            _number.Text = s.XpToNext == 0
                ? "" : s.Xp.ToString("N0", CultureInfo.InvariantCulture) + " / "
                     + s.XpToNext.ToString("N0", CultureInfo.InvariantCulture) + " XP";
        }
        _bar.QueueRedraw();
        _badge.QueueRedraw();
    }

    /// <summary>Design mode: the fake character source's numbers.</summary>
    public void UseSample()
    {
        var sample = new FakeCharacterSource(null);
        _stats = () => sample.Stats;
    }

    public void Flash(int level)
    {
        _flash = FlashS;
        _toast.Text = string.Format(CultureInfo.InvariantCulture, _text("ui.hudmenu.level_up"), level);
        _toast.Visible = true;
    }

    /// <summary>
    /// With no stats or no next level the bar reads full; e.g. 250 of 1000 XP gives 0.25, and the
    /// clamp keeps out-of-range XP inside 0..1.
    /// </summary>
    private float Fraction =>
        _stats() is { } s && s.XpToNext > 0 ? Mathf.Clamp((float)s.Xp / s.XpToNext, 0, 1) : 1;

    /// <summary>The level-up glow: a quick rise over 0.35 s plus a fade with the flash.</summary>
    private float Glow => _flash <= 0 ? 0 : Mathf.Sin(Mathf.Pi * Mathf.Min(1, (FlashS - _flash) / 0.35f)) * 0.5f
        + _flash / FlashS * 0.5f;

    /// <summary>The badge: a dark disc in a gold ring with the level in its middle, haloed by
    /// <see cref="Glow"/> while a level-up flashes.</summary>
    private void DrawBadge()
    {
        var centre = _badge.Size / 2;
        float radius = Badge / 2;
        if (Glow > 0)
            _badge.DrawCircle(centre, radius + 4 * Glow, new Color(Gold, 0.5f * Glow));
        _badge.DrawCircle(centre, radius, BadgeFill);
        _badge.DrawArc(centre, radius - 1, 0, Mathf.Tau, 48, GoldRim, 2, true);
        if (_level <= 0) return;
        var font = _badge.GetThemeDefaultFont();
        const int size = 15;
        string text = _level.ToString(CultureInfo.InvariantCulture);
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        _badge.DrawString(font, new Vector2(centre.X - width / 2, centre.Y + size * 0.35f), text,
            HorizontalAlignment.Left, -1, size, Gold);
    }

    /// <summary>The bar: the dock's dark plate, the green fill (gold while a level-up flashes)
    /// and nine ticks marking the tenths.</summary>
    private void DrawBar()
    {
        var size = _bar.Size;
        var bg = new StyleBoxFlat { BgColor = PlayerHud.Plate, BorderColor = PlayerHud.Outline };
        bg.SetCornerRadiusAll(999);
        bg.SetBorderWidthAll(1);
        _bar.DrawStyleBox(bg, new Rect2(Vector2.Zero, size));
        // During a flash the bar is drawn full and gold, whatever the XP.
        float fraction = Flashing ? 1 : Fraction;
        if (fraction > 0)
        {
            var fill = new StyleBoxFlat
            {
                BgColor = Flashing ? Gold : XpFill,
                BorderColor = Flashing ? Gold : XpHi
            };
            fill.SetCornerRadiusAll(999);
            fill.BorderWidthTop = 1;
            // At least as wide as the bar is tall, so the rounded ends stay whole.
            _bar.DrawStyleBox(fill, new Rect2(Vector2.Zero,
                new Vector2(Mathf.Max(size.Y, size.X * fraction), size.Y)));
        }
        // Nine 1 px ticks at each tenth, inset 1 px top and bottom.
        for (var i = 1; i < 10; i++)
            _bar.DrawRect(new Rect2(size.X * i / 10 - 0.5f, 1, 1, size.Y - 2), Tick);
    }

    public string StateText()
    {
        // Tooltip newlines become spaces so the state stays on one line.
        return $"level={_level} visible={(Visible ? 1 : 0)} fraction={Fraction:0.00} flash={(Flashing ? 1 : 0)} toast='{(_toast.Visible ? _toast.Text : "")}' tip='{_bar.TooltipText.Replace("\n", " ")}'";
    }
}
