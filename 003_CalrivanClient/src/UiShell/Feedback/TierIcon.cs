/*
 * Draws a trade-tier badge as a filled circle or equilateral triangle with a stroked glyph centred
 * on it, sized and coloured from theme tokens. Render stores the glyph path, the two colour token
 * names and the shape, and queues a redraw only when one of them changes. _Ready and theme-change
 * notifications recompute the minimum size from the icon and spacing tokens.
 */
using Godot;
using GColor = Godot.Color;
using Calrivan.Client.UiShell.Feedback.Model;
using Calrivan.Client.UiShell.Hud;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>The trade-tier badge: a token-coloured disc with a
/// <see cref="TierBadge"/> cued by SHAPE — a circle or a triangle behind the
/// glyph. Never colour alone: the badge is a shape before it is a colour.</summary>
public partial class TierIcon : Control
{
    private TierBadge _badge;
    private string _path = "";
    private string _discToken = "surface-sunken";
    private string _inkToken = "ink";

    public TierIcon()
    {
        Name = "TierIcon";
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
    }

    public string PathData => _path;
    public string DiscToken => _discToken;
    public string InkToken => _inkToken;
    public TierBadge Badge => _badge;

    /// <summary>Seed the glyph path, the disc colour and the ink colour.
    ///
    /// Redraws when the path, a token or the badge shape changes. No-op otherwise.</summary>
    public void Render(string path, string discToken, string inkToken, TierBadge badge)
    {
        // Identical inputs return early, skipping a redundant QueueRedraw.
        if (path == _path && discToken == _discToken && inkToken == _inkToken && badge == _badge) return;
        _badge = badge; _path = path; _discToken = discToken; _inkToken = inkToken;
        QueueRedraw();
    }

    public override void _Ready()
    {
        ApplyTokens();
    }

    public override void _Notification(int what)
    {
        // A theme change can alter the icon and spacing tokens, so the minimum size is recomputed,
        // but only once the control is inside a tree.
        if (what == NotificationThemeChanged && IsInsideTree()) ApplyTokens();
    }

    public override void _Draw()
    {
        // Until Render supplies a path, nothing is drawn, not even the disc.
        if (_path.Length == 0) return;
        UiTokens tokens = new UiTokens(this);
        DrawBadge(Disc(tokens), tokens.Colour(_discToken));
        float icon = tokens.Icon;
        Vector2 origin = (Size - new Vector2(icon, icon)) / 2f;
        // Glyph paths use a 24-unit grid: a 24-pixel icon gives scale 1 and stroke 3, and a
        // 48-pixel icon gives scale 2 and stroke 6.
        float scale = icon / 24f;
        float stroke = icon * 3f / 24f;
        GColor ink = tokens.Colour(_inkToken);
        foreach (Vector2[] polyline in HudIconPaths.Parse(_path))
            DrawPolyline(Place(polyline, origin, scale), ink, stroke, true);
    }

    private void DrawBadge(float side, GColor fill)
    {
        Vector2 centre = Size / 2f;
        if (_badge == TierBadge.Circle)
        {
            DrawCircle(centre, side / 2f, fill);
            return;
        }
        // For side s the height is s·√3/2, and the top and base sit height/2 either side of
        // centre, so the triangle's bounding box is centred.
        float height = side * Mathf.Sqrt(3f) / 2f;
        Vector2 top = centre + new Vector2(0f, -height / 2f);
        Vector2 right = centre + new Vector2(side / 2f, height / 2f);
        Vector2 left = centre + new Vector2(-side / 2f, height / 2f);
        DrawColoredPolygon(new[] { top, right, left }, fill);
    }

    private static Vector2[] Place(Vector2[] path, Vector2 origin, float scale)
    {
        Vector2[] placed = new Vector2[path.Length];
        for (int i = 0; i < path.Length; i++) placed[i] = origin + path[i] * scale;
        return placed;
    }

    private static float Disc(UiTokens tokens)
    {
        // Because the disc and glyph are both centred, the Space(2) margin splits evenly around
        // the glyph.
        return tokens.Icon + tokens.Space(2);
    }

    private void ApplyTokens()
    {
        float disc = Disc(new UiTokens(this));
        // This makes layout reserve the full disc.
        CustomMinimumSize = new Vector2(disc, disc);
        QueueRedraw();
    }
}
