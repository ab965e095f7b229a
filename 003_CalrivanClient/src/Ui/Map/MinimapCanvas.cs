/*
 * Paints a minimap as three stacked layers that all read one Minimap for size, settings and
 * coordinate transforms. A ground control fills the square with a rock or outside colour and lays
 * parchment over the features bounds. A features control stamps the map layer's texture on top of
 * that. The canvas itself then draws monsters, party members, quest marks, the objective, pings
 * and the player's facing arrow. After each paint it exposes counts of what it drew.
 */
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Ui.Map.Model;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// Body is offset from the map centre, and Glyph and Ink are handed to MinimapPins.QuestGlyph.
/// </summary>
public readonly record struct MinimapQuestMark(MapBody Body, string Glyph, Color Ink, int Rank);

public partial class MinimapCanvas : Control
{
    readonly Minimap _map;

    /// <summary>
    /// With a null map, every _Draw here returns before painting anything.
    /// </summary>
    public MinimapCanvas() : this(null) { }

    public MinimapCanvas(Minimap map)
    {
        _map = map;
        // Ground is added before Features, so features paint over ground. ShowBehindParent puts
        // both under the canvas's own markers, and Ignore lets mouse input pass through them.
        AddChild(new MinimapGround(map)
        {
            Name = "Ground", ShowBehindParent = true, MouseFilter = MouseFilterEnum.Ignore
        });
        AddChild(new MinimapFeatures(map)
        {
            Name = "Features", ShowBehindParent = true, MouseFilter = MouseFilterEnum.Ignore
        });
    }

    /// <summary>
    /// These counts are set at the end of each _Draw, so they describe the last paint.
    /// </summary>
    public int PartyDrawn { get; private set; }
    public int MonstersDrawn { get; private set; }
    public int QuestMarksDrawn { get; private set; }
    public int PingsDrawn { get; private set; }
    public bool ObjectiveDrawn { get; private set; }

    /// <summary>A property change does not repaint its children until asked (the settings bit).</summary>
    public void RedrawAll()
    {
        QueueRedraw();
        foreach (var child in GetChildren(false))
            (child as CanvasItem)?.QueueRedraw();
    }

    public override void _Draw()
    {
        if (_map is null)
            return;
        var settings = _map.Settings;
        var diameter = _map.Diameter;
        var underground = _map.Underground;
        // k is pixels per metre. For example, a diameter of 200 and a ViewM of 100 give k = 2, so
        // a body 10 m east and 5 m north-up lands at (20, -10) px from the centre.
        var k = diameter / MinimapRules.ViewM(settings.Cells, underground);
        var c = new Vector2(diameter / 2, diameter / 2);

        var monstersDrawn = 0;
        if (settings.Monsters)
            foreach (var mob in _map.Source.Monsters)
            {
                var m = _map.Offset(mob);
                // Bodies on another map or outside the view are skipped before drawing.
                if (!_map.OnThisMap(mob) || !MinimapRules.InView(m, settings.Cells, _map.Round, underground))
                    continue;
                var p = c + new Vector2(m.X * k, m.Y * k);
                // The 4 px outline under a 3 px fill leaves a 1 px border.
                DrawCircle(p, 4f, PlayerHud.Outline);
                DrawCircle(p, 3f, Minimap.MonsterInk);
                monstersDrawn++;
            }

        var pip = 7f;
        var partyDrawn = 0;
        foreach (var body in _map.Source.Party)
        {
            var m = _map.Offset(body);
            if (!_map.OnThisMap(body) || !MinimapRules.InView(m, settings.Cells, _map.Round, underground))
                continue;
            MinimapPins.Member(this, c + new Vector2(m.X * k, m.Y * k), body, pip);
            partyDrawn++;
        }

        PartyDrawn = partyDrawn;
        MonstersDrawn = monstersDrawn;
        // Quest marks appear only above ground, in zone 0, with an empty cave key; otherwise the
        // count is 0.
        QuestMarksDrawn = underground || _map.Source.ZoneId != 0 || _map.Source.CaveKey.Length > 0
            ? 0
            : DrawQuestMarks(c, k);
        // The && short-circuits, so DrawObjective is not called underground.
        ObjectiveDrawn = !underground && DrawObjective(c, k);
        PingsDrawn = DrawPings(c, k);
        SelfArrow(c, _map.Source.SelfFacing);
    }

    int DrawQuestMarks(Vector2 centre, float k)
    {
        var drawn = 0;
        foreach (var mark in _map.QuestMarks)
        {
            var m = _map.Offset(mark.Body);
            // This uses the InView overload without the underground flag; quest marks only reach
            // this point above ground.
            if (!MinimapRules.InView(m, _map.Settings.Cells, _map.Round))
                continue;
            MinimapPins.QuestGlyph(this, centre + new Vector2(m.X * k, m.Y * k), 7f,
                mark.Glyph, mark.Ink);
            drawn++;
        }

        return drawn;
    }

    int DrawPings(Vector2 centre, float k)
    {
        var drawn = 0;
        // Pings beyond this radius are pinned to it along their own direction. With a diameter of
        // 200 the radius is 92, so a ping 150 px out is drawn at 92 px.
        var radius = _map.Diameter / 2 - 8;
        foreach (var ping in _map.Pings)
        {
            var m = _map.Offset(ping);
            var p = new Vector2(m.X * k, m.Y * k);
            if (p.Length() > radius)
                p = p.Normalized() * radius;
            // A wide outline arc under a narrower ink arc gives a bordered ring.
            DrawArc(centre + p, 6f, 0f, Mathf.Tau, 20, PlayerHud.Outline, 4f, true);
            DrawArc(centre + p, 6f, 0f, Mathf.Tau, 20, Minimap.ObjectiveInk, 2f, true);
            DrawCircle(centre + p, 2f, Minimap.ObjectiveInk);
            drawn++;
        }

        return drawn;
    }

    /// <summary>The one quest you are acting on.</summary>
    bool DrawObjective(Vector2 centre, float k)
    {
        if (_map.Objective is not { } at)
            return false;
        var m = _map.Offset(at);
        if (!MinimapRules.InView(m, _map.Settings.Cells, _map.Round))
            return false;
        MinimapPins.Diamond(this, centre + new Vector2(m.X * k, m.Y * k), 7f);
        return true;
    }

    void SelfArrow(Vector2 c, byte octant)
    {
        // Masking keeps the octant in 0–7, with 45° per step counter-clockwise from +X. Y is
        // negated because screen Y grows downward, so octant 2 gives (0, -1), pointing up.
        var angle = (octant & 7) * Mathf.Pi / 4;
        var dir = new Vector2(Mathf.Cos(angle), -Mathf.Sin(angle));
        var side = new Vector2(-dir.Y, dir.X);
        var tip = c + dir * 8f;
        var left = c - dir * 5f + side * 5.5f;
        var right = c - dir * 5f - side * 5.5f;
        // The notch sits inside the back corners, which makes the arrowhead's rear concave.
        var notch = c - dir * 2.5f;
        var poly = new[] { tip, left, notch, right };
        DrawCircle(c, 11f, Minimap.Ring with { A = 0.25f });
        DrawColoredPolygon(poly, Minimap.Ring);
        // Repeating tip closes the outline.
        DrawPolyline([tip, left, notch, right, tip], PlayerHud.Outline, 1.5f, antialiased: true);
    }
}

/// <summary>Rock or paper.</summary>
public partial class MinimapGround : Control
{
    readonly Minimap _map;

    public MinimapGround() : this(null) { }
    public MinimapGround(Minimap map) => _map = map;

    public override void _Draw()
    {
        if (_map is null)
            return;
        var underground = _map.Underground;
        // Parchment covers only the features bounds, converted through FacePoint, and is drawn
        // only above ground.
        DrawRect(new Rect2(Vector2.Zero, new Vector2(_map.Diameter, _map.Diameter)),
            underground ? Minimap.Rock : Minimap.Outside);
        var features = _map.Features;
        if (features is not null && !underground)
        {
            var a = _map.FacePoint(features.Min);
            DrawRect(new Rect2(a, _map.FacePoint(features.Max) - a), Minimap.Parchment);
        }
    }
}

public partial class MinimapFeatures : Control
{
    readonly Minimap _map;

    public MinimapFeatures() : this(null) { }

    public MinimapFeatures(Minimap map)
    {
        _map = map;
        Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.PremultAlpha };
    }

    public override void _Draw()
    {
        var features = _map?.Features;
        // Nothing is drawn when there are no features or the layer area has no positive width.
        if (features is null || _map.Layer.Area.Size.X <= 0f)
            return;
        var area = _map.Layer.Area;
        var textureOrigin = _map.FacePoint(new MapVec(area.Position.X, area.Position.Y));
        // The texture's size in metres is scaled by FacePxPerM into pixels.
        DrawTextureRect(_map.Layer.GetTexture(), new Rect2(textureOrigin, area.Size * _map.FacePxPerM), false);
    }
}
