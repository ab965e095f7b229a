using Godot;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// One legend entry's symbol: the <b>same</b> <see cref="MapIcons"/> geometry the map draws,
/// at the size the legend shows.
/// </summary>
public partial class LegendIcon : Control
{
    private readonly RegionLayout _map;
    private readonly string _kind;

    public LegendIcon(RegionLayout map, string kind)
    {
        _map = map;
        _kind = kind;
        // Ignore lets clicks pass through to the controls beneath the symbol.
        MouseFilter = MouseFilterEnum.Ignore;
        Size = new Vector2(30, 30);
    }

    /// <summary>
    /// Godot needs a parameterless constructor to create the node itself; this one draws with a
    /// fresh layout and an empty kind.
    /// </summary>
    public LegendIcon() : this(new RegionLayout(), "")
    {
    }

    public override void _Draw()
    {
        var at = new Vector2(15, 16);
        if (_kind == "party")
        {
            MapIcons.Mate(this, at, "O", MapIcons.MateColours[0], 0.95f,
                GetThemeDefaultFont(), _map.Colour("ink"), false);
            return;
        }
        MapIcons.Draw(this, _kind, at, 0.95f, _map, false, false);
    }
}
