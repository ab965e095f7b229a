using System.Globalization;
using System.Text;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Hud;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Ui.Map.Model;

namespace Calrivan.Client.Ui.Map;

/// Pins for party members and the objective whose place is not in view on the minimap. Each is
/// held to the map's rim and carries a wedge pointing out towards where it really is.
public partial class MinimapPins : Control
{
	private readonly Minimap _map;
	public MinimapPins() : this(null) { }
	public string Drawn { get; private set; } = "";
	/// "x,y" for the objective's pin when it is off the map; "" while it is on.
	public string ObjectivePin { get; private set; } = "";

	public MinimapPins(Minimap map) => _map = map;

    public override void _Draw()
    {
        if (_map == null)
        {
            return;
        }

        var settings = _map.Settings;
        float diameter = _map.Diameter;
        var center = new Vector2(diameter / 2, diameter / 2);
        var drawn = new StringBuilder();
        foreach (var member in _map.Source.Party)
        {
            var at = _map.Offset(member);
            if (!_map.OnThisMap(member) || MinimapRules.InView(at, settings.Cells, _map.Round, _map.Underground))
            {
                continue;
            }
            var rim = MinimapRules.RimPin(at, diameter, _map.Round);
            // RimPin is relative to the map's centre, so it is shifted into this control's
            // coordinates.
            var pin = center + new Vector2(rim.X, rim.Y);
            // The offset gives the direction out.
            float length = at.Length;
            var outward = new Vector2(at.X / length, at.Y / length);
            var across = new Vector2(-outward.Y, outward.X);
            var apex = pin + outward * 18;
            // The wedge is drawn before the mark, so the circle of radius 13 covers the wedge's
            // base at 10 and only the tip shows beyond it.
            DrawColoredPolygon([apex, pin + outward * 10 + across * 5, pin + outward * 10 - across * 5], PlayerHud.Outline);
            // The fill sits inside the outline triangle: apex 1.5 nearer, base at 11 instead of
            // 10, half-width 3.5 instead of 5. This leaves a dark border.
            DrawColoredPolygon([apex - outward * 1.5f, pin + outward * 11 + across * 3.5f, pin + outward * 11 - across * 3.5f],
                Minimap.PartyColour(member.Slot));
            Member(this, pin, member, 10);
            if (drawn.Length > 0) drawn.Append(' ');
            // Entries are "I@x,y" in rim coordinates, separated by single spaces.
            drawn.Append(Initial(member)).Append('@').Append(Mathf.RoundToInt(rim.X)).Append(',').Append(Mathf.RoundToInt(rim.Y));
        }
        Drawn = drawn.ToString();
        // The objective, when off the map, takes the party's wedge form in its own ink.
		ObjectivePin = "";
		// No objective pin is drawn underground.
		if (_map.Objective is { } objective && !_map.Underground)
		{
			var at = _map.Offset(objective);
			if (!MinimapRules.InView(at, settings.Cells, _map.Round, false))
			{
				var pin = MinimapRules.RimPin(at, diameter, _map.Round);
				var center2 = center + new Vector2(pin.X, pin.Y);
				var outward = new Vector2(at.X / at.Length, at.Y / at.Length);
				var across = new Vector2(-outward.Y, outward.X);
				var apex = center2 + outward * 16;
				DrawColoredPolygon([apex, center2 + outward * 8 + across * 5, center2 + outward * 8 - across * 5], PlayerHud.Outline);
				DrawColoredPolygon([apex - outward * 1.5f, center2 + outward * 9 + across * 3.5f, center2 + outward * 9 - across * 3.5f],
					Minimap.ObjectiveInk);
				Diamond(this, center2, 8);
				// Invariant culture keeps the format fixed whatever the locale.
				ObjectivePin = string.Create(CultureInfo.InvariantCulture, $"{Mathf.RoundToInt(pin.X)},{Mathf.RoundToInt(pin.Y)}");
			}
		}
    }

    // The objective's mark: an outlined diamond in the objective's ink.
    internal static void Diamond(CanvasItem on, Vector2 at, float r)
    {
        Vector2[] Pts(float q) => [at + new Vector2(0, -q), at + new Vector2(q, 0), at + new Vector2(0, q), at + new Vector2(-q, 0)];
        // Drawn first and 2 larger, so the fill leaves a 2-unit outline.
        on.DrawColoredPolygon(Pts(r + 2), PlayerHud.Outline);
        on.DrawColoredPolygon(Pts(r), Minimap.ObjectiveInk);
        // A dot in the ring colour at the centre.
        on.DrawCircle(at, r * 0.28f, Minimap.Ring);
    }

    /// A glyph centred on a point, outlined in the HUD's outline colour and filled with the given ink.
    internal static void QuestGlyph(CanvasItem on, Vector2 at, float r, string glyph, Godot.Color ink)
    {
        var face = ViewFont.Display;
        int size = (int)(r * 2.6f);
        var width = face.GetStringSize(glyph, HorizontalAlignment.Left, -1, size).X;
        // Lowering the baseline by 0.36 of the size roughly centres the glyph vertically on the
        // point.
        var baseline = at + new Vector2(-width / 2, size * 0.36f);
        // Outline width is at least 3; r = 10 gives size 26 and width 6.
        on.DrawStringOutline(face, baseline, glyph, HorizontalAlignment.Left, -1, size, Mathf.Max(3, (int)(r * 0.6f)), PlayerHud.Outline);
        on.DrawString(face, baseline, glyph, HorizontalAlignment.Left, -1, size, ink);
    }

    internal static string Initial(MapBody b)
    {
        // An empty name gets a placeholder initial.
        return string.IsNullOrEmpty(b.Name) ? "?" : b.Name[..1].ToUpperInvariant();
    }

	/// A member's mark: an outline, a ring, the body in its party colour, and its initial in white.
	internal static void Member(CanvasItem on, Vector2 at, MapBody b, float r)
	{
		// Largest first: with r = 10 the radii 13, 12, 10 leave a 1-unit outline and a 2-unit
		// ring.
		on.DrawCircle(at, r + 3, PlayerHud.Outline);
		on.DrawCircle(at, r + 2, Minimap.Ring);
		on.DrawCircle(at, r, Minimap.PartyColour(b.Slot));
		// The initial, centred on the mark.
        var font = ViewFont.Body;
        int size = (int)(r * 1.2f);
        var glyph = Initial(b);
        var width = font.GetStringSize(glyph, HorizontalAlignment.Left, -1, size).X;
        on.DrawString(font, at + new Vector2(-width / 2, size * 0.36f), glyph, HorizontalAlignment.Left, -1, size, Colors.White);
	}
}
