using Godot;

namespace Calrivan.Client.UiShell.Theme;

public static partial class UiSkin
{
    /// <summary>A skin tile dressed over a theme box: the tile's own margins, the box's content margins, and
    /// an optional tint.</summary>
    private static StyleBoxTexture Part(string file, int margin, StyleBox floor, Color? tint = null)
    {
        StyleBoxTexture part = Tiled(file, margin);
        part.ModulateColor = tint ?? Colors.White;
        Keep(floor, part);
        return part;
    }

    /// <summary>A ledger line dressed over a theme box: the fill, a ruled bottom edge, and the box's content
    /// margins.</summary>
    private static StyleBoxFlat Ledger(StyleBox source, Color fill, Color edge)
    {
        var ledger = new StyleBoxFlat { BgColor = fill, BorderColor = edge, BorderWidthBottom = 1 };
        Keep(source, ledger);
        return ledger;
    }

    private static void Keep(StyleBox from, StyleBox to)
    {
        foreach (Side side in new[] { Side.Left, Side.Top, Side.Right, Side.Bottom })
        {
            to.SetContentMargin(side, from.GetContentMargin(side));
        }
    }
}
