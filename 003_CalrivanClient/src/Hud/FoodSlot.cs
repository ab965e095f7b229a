using Godot;
using Calrivan.Client.Hud.Model;
using Calrivan.Client.Ui.Items;
using static Calrivan.Client.Hud.HudSocket;

namespace Calrivan.Client.Hud;

/// <summary>One food rune on the hotbar (GAME_DESIGN §5.5): a socket like any rune, with the
/// carried count and a row of pips for the charges left.
/// </summary>
public partial class FoodSlot : Control
{
    public string Key { get; private set; } = "";
    const float D = 46;
    static readonly Color Bowl = new(0.72f, 0.5f, 0.30f, 1);
    static readonly Color Stew = new(0.86f, 0.62f, 0.28f, 1);
    static readonly Color Pip = new(0.96f, 0.84f, 0.55f, 1);

    FoodSlotView _view;
    string _name = "";

    public FoodSlot()
    {
        // The height of 74 holds the pip row at y≈4, the 46px bowl from y=10 to 56, and the key
        // label at y=70.
        CustomMinimumSize = new Vector2(D, 74);
        MouseFilter = MouseFilterEnum.Stop;
        SizeFlagsVertical = SizeFlags.ShrinkEnd;
    }

    /// <summary>Renders <paramref name="view"/> on food's slot <paramref name="key"/>; does nothing
    /// when view, key and name are unchanged.</summary>
    public void Set(in FoodSlotView view, string key, string name)
    {
        if (view == _view && key == Key && name == _name) return;
        _view = view;
        Key = key;
        _name = name;
        TooltipText = name;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var font = GetThemeDefaultFont();
        var bowl = new Rect2(0, 10, D, D);
        Square(this, bowl, 10);
        var c = bowl.GetCenter();
        if (_view.HasFood)
        {
            Texture2D icon = ItemIconAtlas.Shipped.ForKey(_view.NameKey, 36);   // the item's own icon, 36px in the socket
            if (icon != null) DrawTextureRect(icon, new Rect2(c - new Vector2(18, 18), new Vector2(36, 36)), false);
            else
            {
                DrawCircle(c + new Vector2(0, -2), 13, Stew);
                Vector2[] b = [c + new Vector2(-15, -2), c + new Vector2(15, -2), c + new Vector2(10, 11), c + new Vector2(-10, 11)];
                DrawColoredPolygon(b, Bowl);
                DrawPolyline([b[0], b[1], b[2], b[3], b[0]], PlayerHud.Outline, 1.5f, true);
            }
            // The count is right-aligned in a 22px box starting at x=20, so it ends at x=42 near
            // the socket's top-right.
            DrawString(font, new Vector2(20, 24), _view.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), HorizontalAlignment.Right, 22, 13, PlayerHud.Cream);
        }
        // At least one pip is drawn even when Cap is zero or negative, so the row never
        // disappears.
        int n = System.Math.Max(1, _view.Cap);
        const float gap = 8;
        // This centres the row on the socket. For example, with n = 3 and a gap of 8, x0 = 23 - 8
        // = 15, so the pips sit at 15, 23 and 31.
        float x0 = D * 0.5f - (n - 1) * gap / 2;
        for (int i = 0; i < n; i++)
        {
            var p = new Vector2(x0 + i * gap, 4);
            DrawCircle(p, 3.2f, PlayerHud.Outline);
            // Only the first Left pips are filled. A Left above Cap fills no extra pips.
            if (i < _view.Left) DrawCircle(p, 2.4f, Pip);
        }
        DrawString(font, new Vector2(0, 70), Key, HorizontalAlignment.Center, D, 12, PlayerHud.Cream);
    }
}
