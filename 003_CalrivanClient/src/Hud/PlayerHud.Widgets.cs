using Godot;
using Calrivan.Client.Hud.Model;
using Calrivan.Client.Ui.Items;

namespace Calrivan.Client.Hud;

/// <summary>A status pill above the vitals: outlined text on the translucent plate, hidden when
/// off (DESIGN.md §7.10).</summary>
public partial class BuffPill : PanelContainer
{
    readonly Label _label;

    public BuffPill(string name, Color colour)
    {
        Name = name;
        MouseFilter = MouseFilterEnum.Ignore;
        // The pill stays hidden until Set turns it on.
        Visible = false;
        AddThemeStyleboxOverride("panel", PlayerHud.PlateBox(9, 2));
        _label = new Label { Name = "Text", MouseFilter = MouseFilterEnum.Ignore };
        _label.AddThemeFontSizeOverride("font_size", 13);
        _label.AddThemeColorOverride("font_color", colour);
        PlayerHud.Outlined(_label, 3);
        AddChild(_label);
    }

    /// <summary>Shows the pill with <paramref name="text"/> when <paramref name="on"/>, else hides it.</summary>
    public void Set(bool on, string text)
    {
        Visible = on;
        // The text changes only while the pill is shown, and only when it differs, so Text keeps
        // the last shown value while the pill is hidden.
        if (on && _label.Text != text) _label.Text = text;
    }
    /// <summary>The last shown text.</summary>
    public string Text => _label.Text;

    /// <summary>Paints the label's font colour to <paramref name="colour"/> (the buff pills' warning tones).</summary>
    public void Tint(Color colour) => _label.AddThemeColorOverride("font_color", colour);
}

/// <summary>The status icons drawn in the vital bars. Code geometry, 22x22: a polygon heart,
/// bolt and diamond, meaning by shape not by colour.</summary>
public partial class VitalIcon : Control
{
    const float Px = 22;

    /// <summary>Vitals heart fill (the HP line's symbol tint).</summary>
    static readonly Color HeartFill = new(0.7882353f, 0.25490198f, 0.18431373f, 1);

    /// <summary>Stamina bolt fill (the stamina line's symbol tint).</summary>
    static readonly Color BoltFill = new(0.9019608f, 0.75686276f, 0.34117648f, 1);

    /// <summary>Focus diamond fill (the focus line's symbol tint).</summary>
    static readonly Color FocusFill = new(1f, 0.7f, 0.3f, 1f);

    readonly Kind _kind;
    readonly Vector2[] _points;

    /// <summary>Builds the icon of <paramref name="kind"/>.</summary>
    public VitalIcon(Kind kind)
    {
        _kind = kind;
        // Any kind other than Heart or Bolt, including Focus, gets the diamond.
        _points = kind switch { Kind.Heart => Heart(), Kind.Bolt => Bolt(), _ => Stone() };
        CustomMinimumSize = new Vector2(Px, Px);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public enum Kind { Heart, Bolt, Focus }

    public override void _Draw()
    {
        // A copy shifted 1px down is filled first, so it shows as a dark lip under the coloured
        // fill.
        var outline = System.Array.ConvertAll(_points, p => p + new Vector2(0, 1));
        DrawColoredPolygon(outline, PlayerHud.Outline);
        DrawColoredPolygon(_points, _kind == Kind.Heart ? HeartFill : _kind == Kind.Bolt ? BoltFill : FocusFill);
        var poly = new Vector2[_points.Length + 1];
        _points.CopyTo(poly, 0);
        // Repeating the first point closes the outline.
        poly[^1] = _points[0];
        DrawPolyline(poly, PlayerHud.Outline, 1.6f, true);
    }

    static Vector2[] Heart()
    {
        var p = new Vector2[40];
        for (int i = 0; i < 40; i++)
        {
            float t = Mathf.Tau * i / 40;
            float x = 16 * Mathf.Pow(Mathf.Sin(t), 3);
            // At t = 0 the curve reaches y = 5, and at t = π it reaches y = -17. After scaling by
            // 0.62, it spans about 7.4 to 21 on screen.
            float y = 13 * Mathf.Cos(t) - 5 * Mathf.Cos(2 * t) - 2 * Mathf.Cos(3 * t) - Mathf.Cos(4 * t);
            // x reaches ±16, and scaled by 0.62 it spans about 1 to 21, which fits the 22px box.
            p[i] = new Vector2(11 + x * 0.62f, 10.5f - y * 0.62f);
        }
        return p;
    }

    static Vector2[] Stone() => [
        new(11, 3), new(18, 11), new(11, 19), new(4, 11),
    ];

    /// <summary>
    /// The bolt is laid out on a 24-unit grid and scaled by 22/24, so the point at y = 22 lands
    /// near 20.2.
    /// </summary>
    static Vector2[] Bolt() => System.Array.ConvertAll<Vector2, Vector2>([new(13.5f, 2f), new(5, 13.5f),
            new(11, 13.5f), new(9.5f, Px), new(19, 9.5f), new(12.8f, 9.5f)], p => p * (Px / 24f));
}
