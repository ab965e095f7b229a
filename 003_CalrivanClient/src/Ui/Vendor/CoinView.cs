/*
 * Shows a coin amount as gold and silver coin dots, each with a count label. The parts shown
 * depend on the amount. SetSilver splits the amount with CoinText.Split, shows or hides each part,
 * writes the labels and then re-applies the label colour. The Poor flag and the optional Ink
 * decide that colour, and any change to Poor repaints the labels at once. CoinDot draws each coin
 * as a filled disc with a rim sized to the control.
 */
using System.Globalization;
using Godot;
using Calrivan.Client.Ui.Vendor.Model;

namespace Calrivan.Client.Ui.Vendor;

/// <summary>A coin amount drawn as gold and silver coin dots, each followed by its count. Only the parts the amount
/// needs are shown.</summary>
public partial class CoinView : HBoxContainer
{
    /// <summary>
    /// These colours are public so CoinDot can use the gold face as its default and draw its rim
    /// with CoinRim.
    /// </summary>
    public static readonly Color GoldCoin = new(230f / 255f, 193f / 255f, 87f / 255f, 1f);
    public static readonly Color SilverCoin = new(201f / 255f, 205f / 255f, 208f / 255f, 1f);
    public static readonly Color CoinRim = new(42f / 255f, 29f / 255f, 12f / 255f, 1f);
    private static readonly Color PoorInk = new(0.93f, 0.38f, 0.30f, 1f);

    private readonly CoinDot _goldDot;
    private readonly Label _gold;
    private readonly CoinDot _silverDot;
    private readonly Label _silver;
    private bool _poor;

    /// <summary>
    /// The parameterless constructor uses a 16 px font and no ink.
    /// </summary>
    public CoinView() : this(16) { }

    public CoinView(int fontSize, Color? ink = null)
    {
        _goldDot = new CoinDot(GoldCoin) { Name = "GoldDot" };
        _gold = new Label { Name = "Gold" };
        _silverDot = new CoinDot(SilverCoin) { Name = "SilverDot" };
        _silver = new Label { Name = "Silver" };

        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 4);
        Ink = ink;

        foreach (Label label in new[] { _gold, _silver })
        {
            label.MouseFilter = MouseFilterEnum.Ignore;
            label.AddThemeFontSizeOverride("font_size", fontSize);
        }
        // Each dot is about 0.8 of the font size, rounded. For example, 16 gives 12.8, which
        // rounds to 13, so each dot is 13 by 13 pixels.
        float dot = Mathf.Round(fontSize * 0.8f);
        _goldDot.CustomMinimumSize = _silverDot.CustomMinimumSize = new Vector2(dot, dot);
        _goldDot.SizeFlagsVertical = _silverDot.SizeFlagsVertical = SizeFlags.ShrinkCenter;

        AddChild(_goldDot);
        AddChild(_gold);
        // The spacer is named so SetSilver can find it by path. SetSilver shows it only when both
        // parts are visible.
        var gap = new Control { Name = "Gap", CustomMinimumSize = new Vector2(2f, 0f), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(gap);
        AddChild(_silverDot);
        AddChild(_silver);
        // This starts the view at zero, which shows just "0 s".
        SetSilver(0);
    }

    public Color? Ink { get; }

    public long Silver { get; private set; }

    /// <summary>The amount as formatted text.</summary>
    public string Text => CoinText.Format(Silver);

    /// <summary>An amount the player cannot afford: the counts are inked in warning red.</summary>
    public bool Poor
    {
        get => _poor;
        set { _poor = value; Colour(); }
    }

    public void SetSilver(long silver)
    {
        Silver = silver;
        (long gold, long remainder) = CoinText.Split(silver);
        // Silver is also shown when there is no gold, so a zero amount still reads "0 s" and the
        // row is never empty. An amount with no silver remainder shows only the gold part.
        bool showGold = gold > 0, showSilver = remainder > 0 || gold == 0;
        _goldDot.Visible = _gold.Visible = showGold;
        _silverDot.Visible = _silver.Visible = showSilver;
        // This works only because the constructor added a child named "Gap" directly under this
        // container.
        GetNode<Control>("Gap").Visible = showGold && showSilver;
        _gold.Text = gold.ToString(CultureInfo.InvariantCulture) + " g";
        _silver.Text = remainder.ToString(CultureInfo.InvariantCulture) + " s";
        Colour();
    }

    /// <summary>
    /// The warning red wins over Ink. When neither applies, the override is removed and the theme
    /// colour shows.
    /// </summary>
    private void Colour()
    {
        foreach (Label label in new[] { _gold, _silver })
        {
            if (_poor) label.AddThemeColorOverride("font_color", PoorInk);
            else if (Ink is { } ink) label.AddThemeColorOverride("font_color", ink);
            else label.RemoveThemeColorOverride("font_color");
        }
    }
}

/// <summary>A drawn coin: a metal disc with a dark rim.</summary>
public partial class CoinDot : Control
{
    private readonly Color _face;

    public CoinDot() : this(CoinView.GoldCoin) { }

    public CoinDot(Color face)
    {
        _face = face;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        Vector2 centre = Size / 2f;
        // The radius is half the smaller side minus one pixel, so the rim line stays inside the
        // control. It never goes below 1. For a 13 by 13 control the radius is 5.5.
        float radius = Mathf.Max(1f, Mathf.Min(Size.X, Size.Y) / 2f - 1f);
        DrawCircle(centre, radius, _face);
        DrawArc(centre, radius, 0f, Mathf.Tau, 24, CoinView.CoinRim, 1f);
    }
}
