using Godot;

namespace Calrivan.Client.UiShell.Theme;

/// <summary>
/// Reads a plate's numbers from either channel: a flat stylebox's own
/// properties, or the metadata carried on any other stylebox.
/// </summary>
public static class PlateStyle
{
    private const string RadiusMeta = "plate_radius";
    private const string BorderWidthMeta = "plate_border_width";
    private const string FillMeta = "plate_fill";

    /// <summary>A plate's border width on one side, in pixels.</summary>
    public static int Edge(StyleBox style, Side side)
    {
        // Only a flat stylebox has per-side widths. Metadata holds one width for every side, so
        // side is ignored there.
        if (style is StyleBoxFlat flat)
            return flat.GetBorderWidth(side);
        // Missing metadata reads as 0.
        return (int)Meta(style, BorderWidthMeta, 0);
    }

    /// <summary>A plate's corner radius, in pixels.</summary>
    public static int Radius(StyleBox style, Corner corner)
    {
        // As with Edge, corner matters only for a flat stylebox.
        if (style is StyleBoxFlat flat)
            return flat.GetCornerRadius(corner);
        return (int)Meta(style, RadiusMeta, 0);
    }

    /// <summary>A plate's fill, whichever channel holds it.</summary>
    public static Color Fill(StyleBox style)
    {
        if (style is StyleBoxFlat flat)
            return flat.BgColor;
        // Missing fill metadata gives the default Color, transparent black.
        return MetaColour(style, FillMeta);
    }

    private static Variant Meta(StyleBox style, string name, Variant fallback) =>
        style.GetMeta(name, fallback);

    private static Color MetaColour(StyleBox style, string name) =>
        style.HasMeta(name) ? style.GetMeta(name, default).AsColor() : default;
}
