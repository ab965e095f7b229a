using System.Collections.Generic;
using Godot;
using Calrivan.Client.Hud.Model;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Ui.Items;
using Calrivan.World.Ports;
using static Calrivan.Client.Hud.HudSocket;

namespace Calrivan.Client.Hud;

/// <summary>One rune on the hotbar (README §5, GAME_DESIGN §5.4). Empty runes still draw
/// their socket and key, so the player can see where a rune would go.</summary>
public partial class RuneButton : Control
{
    public string Key { get; private set; } = "";
    const float D = 46;
    static readonly Color Gold = new(1f, 0.79f, 0.47f, 1f);
    static readonly Color Ember = new(1f, 0.62f, 0.25f, 1f);
    static readonly Color Grey = new(0.55f, 0.52f, 0.48f, 1f);

    RuneButtonView _view;
    string _name = "";

    public RuneButton()
    {
        // The height of 62 is the 46px disc plus room for the key label drawn at y=59.
        CustomMinimumSize = new Vector2(D, 62);
        MouseFilter = MouseFilterEnum.Stop;
        SizeFlagsVertical = SizeFlags.ShrinkEnd;
    }

    /// <summary>Renders <paramref name="view"/> on rune <paramref name="key"/>; does nothing
    /// when view, key and name are unchanged.</summary>
    /// <param name="name">The rune's display name (tooltip).</param>
    public void Set(in RuneButtonView view, string key, string name)
    {
        // Skips the tooltip rebuild and redraw when nothing changed, so callers can call Set every
        // frame without extra redraws.
        if (view == _view && key == Key && name == _name) return;
        _view = view;
        Key = key;
        _name = name;
        // Empty runes get no tooltip at all.
        TooltipText = view.Empty ? "" : $"{name}: {view.Cost} Focus";
        QueueRedraw();
    }

    public override void _Draw()
    {
        var c = new Vector2(D * 0.5f, D * 0.5f);
        var font = GetThemeDefaultFont();
        Round(this, c, D * 0.5f);
        if (_view.Ready) DrawArc(c, D * 0.5f - 4, 0, Mathf.Tau, 48, Gold, 2.5f, true);
        if (!_view.Empty)
        {
            // The item's own icon when one is shipped (18px inset): intent and reality
            // read as one thing. Without an icon, a diamond seal. Cooldown sweep stays;
            // the word stays small.
            Texture2D icon = ItemIconAtlas.Shipped.ForKey(_view.NameKey, 36);
            if (icon != null)
            {
                const float i = 18;
                DrawTextureRect(icon, new Rect2(c - new Vector2(i, i),
                        new Vector2(2 * i, 2 * i)), false,
                    _view.Affordable && _view.NeedsKey == null
                        ? Colors.White : new Color(0.55f, 0.55f, 0.55f, 0.8f));
            }
            else
            {
                Color fill = _view.Ready
                    ? Gold : _view.Affordable && _view.NeedsKey == null ? Ember : Grey;
                // Only the affordable, not-ready seal is slightly translucent; the ready and
                // greyed seals stay opaque.
                fill.A = _view.Ready ? 1 : _view.Affordable && _view.NeedsKey == null ? 0.85f : 1;
                Vector2[] d = [c + new Vector2(0, -13), c + new Vector2(10, 0), c + new Vector2(0, 13), c + new Vector2(-10, 0)];
                DrawColoredPolygon(d, fill);
                DrawPolyline([d[0], d[1], d[2], d[3], d[0]], PlayerHud.Outline, 1.5f, true);
                if (_view.Effect == RuneEffect.Mend)
                    DrawCircle(c + new Vector2(0, 2), 3, PlayerHud.Outline);
                else DrawLine(c + new Vector2(-4, 5), c + new Vector2(4, -5), PlayerHud.Outline, 2, true);
            }
            if (_view.CooldownPermille > 0)
            {
                // Remaining fraction as a clockwise dark sweep from 12 o'clock.
                float f = _view.CooldownPermille / 1000f;
                var pts = new List<Vector2> { c };
                // At least 2 steps, so the polygon always has the centre plus 3 rim points. For
                // example, f = 0.5 gives 16 steps, and f = 0.01 gives (int)0.32 = 0, which is
                // raised to 2.
                int steps = System.Math.Max(2, (int)(32 * f));
                for (int j = 0; j <= steps; j++)
                {
                    // The sweep starts at -π/2. Godot's y axis points down, so a growing angle
                    // runs clockwise, and f = 0.25 ends at 3 o'clock.
                    float a = -Mathf.Pi / 2 + Mathf.Tau * f * j / steps;
                    pts.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (D * 0.5f - 2));
                }
                DrawColoredPolygon(pts.ToArray(), new Color(0.05f, 0.04f, 0.03f, 0.62f));
            }
            if (_view.ChargePermille > 0) DrawCharge(c, font);
            // The Focus cost as a badge bottom-right — the denomination speaks for itself.
            var ftr = c + new Vector2(D / 2 - 7, D / 2 - 7);
            DrawCircle(ftr, 10, PlayerHud.Outline);
            DrawCircle(ftr, 9, PlayerHud.Plate with { A = 1 });
            // Invariant culture keeps the digits the same in every locale. The 20px box starts
            // 10px left of the badge centre, so the number sits centred on it.
            DrawString(font, ftr + new Vector2(-10, 4.5f), _view.Cost.ToString(System.Globalization.CultureInfo.InvariantCulture),
                HorizontalAlignment.Center, 20, 12, _view.Affordable ? Gold : Grey);
        }
        DrawString(font, new Vector2(0, 59), Key, HorizontalAlignment.Center, D, 12, PlayerHud.Cream);
    }

    /// <summary>Wind-up ring (GAME_DESIGN §9.4): the filling arc in the spell type's colour,
    /// with the seconds left outlined inside the disc.</summary>
    void DrawCharge(Vector2 c, Font font)
    {
        var col = CastFx.ColourOf(_view.ChargeType, false);
        float p = _view.ChargePermille / 1000f;
        const float R = D / 2 - 2;
        const float S = 20;
        // At least 4 segments keep a tiny arc smooth. For example, p = 0.5 gives 24 segments.
        DrawArc(c, R + 0.5f, -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * p,
            System.Math.Max(4, (int)(48 * p)), col, 3.5f, true);
        string t = _view.ChargeSecondsLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The dark copy is drawn first, one pixel right and down, as a shadow under the lightened
        // text. Swapping the two calls would hide the text.
        DrawString(font, c + new Vector2(-D / 2 + 1, 7), t, HorizontalAlignment.Center, D, (int)S, PlayerHud.Outline);
        DrawString(font, c + new Vector2(-D / 2, 6), t, HorizontalAlignment.Center, D, (int)S, col.Lightened(0.35f));
    }
}
