using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Hud;

/// <summary>
/// A HUD icon drawn as strokes and filled shapes, optionally over a round
/// backdrop. The drawing follows the theme's sizes and colours and is
/// redrawn whenever the on-screen scale changes.
/// </summary>
public partial class HudGlyph : Control
{
	public HudGlyph()
		: this(HudGlyphBox.Icon, backdrop: false)
	{
	}

	public HudGlyph(HudGlyphBox box, bool backdrop)
	{
		Box = box;
		Backdrop = backdrop;
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public HudGlyphBox Box { get; }
	public bool Backdrop { get; }

	private HudGlyphKind _kind = HudGlyphKind.None;

	/// <summary>A semantic token name, not a resolved color: it is resolved
	/// against the theme at draw time, so a theme switch re-colours it.</summary>
	private string _colourToken = "ink";

	public HudGlyphKind Kind => _kind;

	public string ColourToken => _colourToken;

	/// <summary>
	/// Outside the tree no theme tokens are read, so the side reports 0.
	/// </summary>
	public float Side => IsInsideTree() ? BoxSide(new UiTokens(this)) : 0f;

	public void Render(HudGlyphKind kind, string colourToken)
	{
		// An unchanged kind and token skip the redraw.
		if (kind == _kind && colourToken == _colourToken)
			return;
		_kind = kind;
		_colourToken = colourToken;
		Visible = kind != HudGlyphKind.None;
		QueueRedraw();
	}

	public override void _Notification(int what)
	{
		if (what == NotificationThemeChanged)
			ApplyTokens();
	}

	public override void _Ready()
	{
		ApplyTokens();
	}

	public override void _Draw()
	{
		// Recorded on every draw, so _Process compares against the scale of the last actual draw.
		_drawnScreenScale = ScreenScale();
		if (_kind == HudGlyphKind.None)
			return;
		var tokens = new UiTokens(this);
		var box = BoxSide(tokens);
		if (Backdrop)
			DrawCircle(Size / 2f, BackdropDiameter(tokens) / 2f, tokens.Colour("surface-sunken"));
		// The glyph is laid out in screen pixels and centred in the control,
		// so it stays sharp at any on-screen scale.
		var designSide = new Vector2(box, box) * _drawnScreenScale;
		// In screen pixels. With Size 24, scale 2 and box 20: designSide is 40, and the offset is
		// (48 - 40) / 2 = 4 on each axis.
		var offset = (Size * _drawnScreenScale - designSide) / 2f;
		var ink = HudInk.Colour(tokens, _colourToken);
		var shape = HudGlyphs.Shape(_kind, designSide);
		var stroke = StrokeOf(tokens, box) * _drawnScreenScale;
		// The 1/scale transform cancels the canvas scale, so points land on screen pixels. The
		// identity reset afterwards keeps later drawing unscaled.
		DrawSetTransform(Vector2.Zero, 0f, Vector2.One / _drawnScreenScale);
		foreach (var fill in shape.Fills)
			DrawColoredPolygon(Offset(fill, offset), ink);
		foreach (var path in shape.Strokes)
			DrawPolyline(Offset(path, offset), ink, stroke, antialiased: true);
		DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
	}

	public override void _Process(double delta)
	{
		// The scale is polled every frame. A redraw is queued only when the glyph is shown and its
		// scale differs from the last draw.
		if (!NeedsRedrawForScale())
			return;
		QueueRedraw();
	}

	private bool NeedsRedrawForScale()
		=> _kind != HudGlyphKind.None
			&& IsVisibleInTree()
			&& ScreenScale() != _drawnScreenScale;

	private float ScreenScale()
	{
		if (!IsInsideTree())
			return 1f;
		var scale = (GetViewport().GetFinalTransform() * GetGlobalTransformWithCanvas()).Scale.X;
		// A non-finite or non-positive scale falls back to 1, so the 1/scale transform never
		// divides by zero.
		return float.IsFinite(scale) && scale > 0f ? scale : 1f;
	}

	private static float StrokeOf(UiTokens tokens, float side)
		=> side * tokens.Space(1) / 48f;

	private float BoxSide(UiTokens tokens)
		=> Box == HudGlyphBox.Trend ? tokens.Space(4) : tokens.Icon;

	/// <summary>
	/// The backdrop is the icon box plus one and a half spacing steps.
	/// </summary>
	private static float BackdropDiameter(UiTokens tokens)
		=> tokens.Icon + tokens.Space(1) + tokens.Space(1) / 2;

	private float _drawnScreenScale = 1f;

	private void ApplyTokens()
	{
		if (!IsInsideTree())
			return;
		var tokens = new UiTokens(this);
		var side = BoxSide(tokens);
		if (Backdrop)
			side = BackdropDiameter(tokens);
		// With a backdrop the minimum size is the circle, so the icon box sits centred inside it.
		CustomMinimumSize = new Vector2(side, side);
		QueueRedraw();
	}

	private static Vector2[] Offset(Vector2[] points, Vector2 origin)
	{
		var shifted = new Vector2[points.Length];
		for (var i = 0; i < shifted.Length; i++)
			shifted[i] = points[i] + origin;
		return shifted;
	}
}
