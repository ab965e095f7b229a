using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// One indicator decal sized to an ability — a translucent fill over a graded outline, on the telegraph brightness ramp. Two
/// modes share the node, because they read as two different things: a <i>circle</i> is a zone or a radius (an AoE, a lockon's
/// horizontal scope, a leap or throw's landing); a <i>cone</i> is the <i>swing</i> of a melee ability, a sector centred on the
/// caster's facing. Neither is ever a box: an ability's footprint is what you're about to be hit by, so it's drawn as its
/// outline rather than as a square.
/// </summary>
public partial class AreaDecal : Node3D
{
	/// <summary>How far the inner area of a doubled AoE sits inside the outer outline.</summary>
	public const float BigInsetMetres = 0.3f;
	/// <summary>The smallest radius that still shows the inner area of a doubled AoE.</summary>
	public const float BigMinMetres = 0.6f;

	private static readonly Color RedOrange = new(1f, 0.22f, 0.10f);
	private static readonly Color Dryrot = new(0.8f, 0.35f, 1f);   // purple: the dryrot hazard's road
	private static readonly Color RimColour = new(0.08f, 0.03f, 0.02f, 0.9f);

	/// How dark the tinted fill band starts, and how much it brightens at full charge.
	private const float OwnFillDark = 0.5f, OwnFillBrighten = 0.15f;

	/// <summary>
	/// The world-space rim's width. The rim is an <i>edge</i>, so it stays the same width at every size — a fraction of the
	/// radius would double on a big disc and bunch up against the centre on a tiny one.
	/// </summary>
	private const float RimMetres = 0.12f;
	/// <summary>Height of the rim mesh above the decal's centre.</summary>
	private const float RimLift = 0.04f;

	// The caches below are static, and so is what keys them. Each build is gated on its key changing — once per geometry, not
	// every frame — and shared between every indicator instance.

	/// <summary>The radius quantum: sizes within a quarter-metre share a shape.</summary>
	private const float RadiusStepMetres = 0.25f;
	/// <summary>
	/// A ceiling on cached shapes: a moving caster would otherwise mint one per quarter metre forever, so past this the cache
	/// clears and rebuilds.
	/// </summary>
	private const int MaxCached = 16;

	private static StandardMaterial3D s_rimMaterial;
	private static StandardMaterial3D RimMaterial => s_rimMaterial ??= RimRecipe();

	private readonly Decal _outline;
	private readonly Decal _fill;
	private readonly Decal _inner;
	private readonly MeshInstance3D _rim;
	/// <summary>
	/// No real key can match this, because Show returns before the rim when the radius is under
	/// 0.01, so the first Show always builds a mesh.
	/// </summary>
	private (float, int) _rimKey = (-1f, -1);

	public AreaDecal()
	{
		Name = "AreaDecal";
		// Layer bit 4 is the one the decals' CullMask leaves out, so the fill and outline never
		// project onto the rim strip.
		_rim = new MeshInstance3D
		{
			Name = "Rim",
			MaterialOverride = RimMaterial,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			Layers = 4u,
		};
		_outline = Make();
		_fill = Make();
		_inner = Make();
		// The inner area is a second outline for a doubled AoE, not a second filled disc — doubling a translucent fill would
		// double the tint and darken the very interior the inset region is meant to read against.
		AddChild(_rim);
		AddChild(_outline);
		AddChild(_fill);
		AddChild(_inner);
		Visible = false;
	}

	/// <summary>Degrees of the cone last shown: 360 is the full ring — a circle, or a lockon's scope.</summary>
	public int Degrees { get; private set; }

	/// <summary>True when there is an inner-area decal for a doubled AoE.</summary>
	public bool Doubled => Visible && _inner.Visible;

	/// <summary>
	/// A circle of <paramref name="radius"/> (metres): a zone, or a lockon's horizontal scope. A lockon ties its tint to its
	/// progress through <see cref="ShowCircle(Vector3, float, float, Color)"/>; this one fills red-orange to full charge.
	/// </summary>
	public void ShowCircle(Vector3 centre, float radius, float progress, bool dryrot = false, bool big = false) =>
		Show(centre, Vector3.Forward, radius, 360, progress, OutlineOf(dryrot), Fill(dryrot, progress), big);

	/// <summary>
	/// A circle coloured by <paramref name="tint"/> rather than the fixed red-orange: the outline is the tint, the active fill
	/// a darkened band of it that brightens as the charge climbs. The lockon ring pulses the live gradient colour through this
	/// entry.
	/// </summary>
	public void ShowCircle(Vector3 centre, float radius, float progress, Color tint)
	{
		// The tint's alpha premultiplies both colours, so a fading tint fades the whole decal.
		float p = Mathf.Clamp(progress, 0f, 1f);
		// The alpha is clamped so the premultiplied channels stay within 0 to 1.
		float fa = Mathf.Clamp(tint.A, 0f, 1f);
		// The darkening goes from 0.5 at no charge to 0.35 at full charge.
		Color band = tint.Darkened(OwnFillDark - OwnFillBrighten * p);
		Show(centre, Vector3.Forward, radius, 360, progress,
			new Color(tint.R * fa, tint.G * fa, tint.B * fa, fa),
			new Color(band.R * fa, band.G * fa, band.B * fa, fa), false);
	}

	/// <summary>
	/// The <i>swing</i> of a melee cone ability: <paramref name="degrees"/> of arc centred on the axis from
	/// <paramref name="apex"/> towards <paramref name="axisEnd"/>, whose horizontal length is the reach.
	/// </summary>
	public void ShowCone(Vector3 apex, Vector3 axisEnd, int degrees, float progress, bool dryrot = false, bool big = false)
	{
		// A degenerate axis (the target standing on the caster) has no direction to hang the cone on, and shows nothing
		// rather than a sector nobody can aim.
		Vector3 axis = axisEnd - apex;
		// The axis is flattened so the reach is horizontal, whatever the height difference between
		// apex and target.
		axis.Y = 0f;
		float length = axis.Length();
		if (length < 0.01f) { Visible = false; return; }
		Show(apex, axis / length, length, degrees, progress, OutlineOf(dryrot), Fill(dryrot, progress), big);
	}

	/// <summary>A decal's outline tint: the signature red-orange, or the dryrot purple.</summary>
	private static Color OutlineOf(bool dryrot) => dryrot ? Dryrot : RedOrange;

	/// <summary>The active fill, shifting with the clamped charge.</summary>
	private static Color Fill(bool dryrot, float progress)
	{
		float p = Mathf.Clamp(progress, 0f, 1f);
		// The red-orange fill's green drops from 0.3 to 0.1 as the charge completes, and the
		// dryrot fill's red rises from 0.75 to 1.
		return dryrot ? new Color(0.75f + 0.25f * p, 0.35f, 1f) : new Color(1f, 0.3f - 0.2f * p, 0.10f);
	}

	/// <summary>
	/// Just the outline: hides the fill and the rim, leaving the outline decal alone over a zone too small for a fill to read.
	/// </summary>
	public void EdgeOnly()
	{
		// Show turns the fill and rim back on, so this has to follow every Show that should stay
		// edge-only. The inner area is left as it is.
		_fill.Visible = false;
		_rim.Visible = false;
	}

	/// <summary>
	/// Nothing: hiding the node hides the outline, the fill, the inner area and the rim with it.
	/// </summary>
	public void HideArea() => Visible = false;

	/// <summary>
	/// The one decal recipe: a glowing outline around the footprint, a dark rim strip just outside it, and underneath a
	/// translucent fill that grows from the centre to the outline as <paramref name="progress"/> rises — the whole point of a
	/// telegraph.
	/// </summary>
	private void Show(Vector3 centre, Vector3 dir, float radius, int degrees, float progress,
		Color outline, Color fill, bool big = false)
	{
		if (radius < 0.01f) { Visible = false; return; }

		Degrees = degrees;
		ShapeTextures tex = Textures(degrees, radius);
		_outline.TextureAlbedo = tex.Outline;
		_outline.TextureEmission = tex.OutlineGlow;
		_fill.TextureAlbedo = tex.Fill;
		_fill.TextureEmission = tex.FillGlow;

		// A yaw about Up that turns the decal's +Z onto the facing, so the cone, drawn about +Z, points along it.
		var basis = new Basis(Vector3.Up, Mathf.Atan2(dir.X, dir.Z));
		float p = Mathf.Clamp(progress, 0f, 1f);

		Visible = true;

		// The outline always renders at full size; the fill grows with the charge from the centre.
		float diameter = radius * 2f * tex.Padded;
		// The Y size is a projection box 2 m tall, a metre either side of the centre.
		_outline.Size = new Vector3(diameter, 2f, diameter);
		_outline.GlobalTransform = new Transform3D(basis, centre);
		_outline.Modulate = outline;

		_fill.Visible = p > 0f;
		// The fill is floored above zero so the decal never gets a zero size. Radius 4 at half
		// charge gives a fill radius of 2.
		float fillRadius = Mathf.Max(radius * p, 0.01f);
		_fill.Size = new Vector3(fillRadius * 2f * tex.Padded, 2f, fillRadius * 2f * tex.Padded);
		_fill.GlobalTransform = new Transform3D(basis, centre);
		_fill.Modulate = fill;

		// This must run before ShowInner, which copies _outline.EmissionEnergy onto the inner
		// decal.
		_outline.EmissionEnergy = _fill.EmissionEnergy = TelegraphEdge.Emission(p);

		// The doubled AoE's inner area: the same footprint and the same outline tint, inset. No inner filled disc exists to
		// match, so the outline stands on its own rather than joining a translucent fill.
		ShowInner(centre, basis, radius, degrees, outline, big && radius >= BigMinMetres);

		(float, int) key = (radius, degrees);
		// The rim is keyed on the exact radius, so any change in radius rebuilds its mesh.
		if (_rimKey != key)
		{
			_rimKey = key;
			_rim.Mesh = Rim(radius, degrees);
		}
		_rim.GlobalTransform = new Transform3D(basis, centre + new Vector3(0f, RimLift, 0f));
		_rim.Visible = true;
	}

	/// <summary>
	/// Shows or hides the <i>inner</i> area — the decal an ability <i>doubles</i> into. It is the same footprint as the
	/// outer one, inset by <see cref="BigInsetMetres"/>, drawn in the same tint as the outer outline.
	/// </summary>
	private void ShowInner(Vector3 centre, Basis basis, float radius, int degrees, Color outline, bool show)
	{
		_inner.Visible = show;
		if (!show) return;

		// Show only passes show when radius >= BigMinMetres, so the inner radius is at least 0.3.
		// Radius 2 gives 1.7.
		float inner = radius - BigInsetMetres;
		ShapeTextures tex = Textures(degrees, inner);
		_inner.TextureAlbedo = tex.Outline;
		_inner.TextureEmission = tex.OutlineGlow;
		_inner.Size = new Vector3(inner * 2f * tex.Padded, 2f, inner * 2f * tex.Padded);
		_inner.GlobalTransform = new Transform3D(basis, centre);
		_inner.Modulate = outline;
		_inner.EmissionEnergy = _outline.EmissionEnergy;
	}

	/// <summary>The world-space rim's recipe: a dark, nearly opaque unshaded band the rings read against.</summary>
	private static StandardMaterial3D RimRecipe()
	{
		var m = Mats.Unshaded(RimColour, false);
		m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;   // visible from either side
		return m;
	}

	private static Decal Make() => new()
	{
		EmissionEnergy = RimMetres,
		CullMask = 0xFFFFFu & ~4u,   // every render layer but the rim's, so the decals don't project onto it
		UpperFade = 0.3f,
		LowerFade = 0.3f,
	};

	/// <summary>
	/// The shape rim as actual geometry: a flat strip of the rim's width traced just outside the footprint; a cone's strip
	/// runs back along its straight sides to a corner behind the apex.
	/// </summary>
	private static ArrayMesh Rim(float radius, int degrees)
	{
		Vector3 P(Vector2 v) => new(v.X, 0f, v.Y);   // the footprint lies flat in the XZ plane

		// The boundary as an open polyline first, in the XZ plane about +Z (the caster's forward): an arc half a rim outside
		// the radius, closed for a ring, or widened past the cone's half-angle and joined to a corner behind the apex.
		const float half = RimMetres * 0.5f;
		float stop = Mathf.DegToRad(degrees * 0.5f);
		// The strip is centred half a rim outside the radius, so its inner edge lies on the
		// footprint and its outer edge at radius + RimMetres.
		float width = radius + half;
		// About one segment per 6 degrees, never fewer than 8: 360 gives 60, 90 gives 15, and 30
		// gives 8.
		int segments = Mathf.Max(8, degrees / 6);
		bool capped = degrees < 360;
		// Going asin(half / width) past the half-angle puts the arc's last point half a rim off
		// the straight side, where the side strip's outer edge runs.
		float end = capped ? stop + Mathf.Asin(half / width) : stop;
		// This is where the two side strips, each offset by half, meet behind the apex. For a
		// 90-degree cone, stop is 45 degrees, so z = -0.06 / 0.707 ≈ -0.085.
		Vector2 endOut = capped ? new Vector2(0f, -half / Mathf.Sin(stop)) : Vector2.Zero;

		var boundary = new System.Collections.Generic.List<Vector2>();
		// The corner opens and closes the polyline, so the strip runs out one side, round the arc
		// and back down the other. A ring's first and last arc points coincide at ±pi, which
		// closes it.
		if (capped) boundary.Add(endOut);
		for (int i = 0; i <= segments; i++)
		{
			float angle = -end + 2f * end * i / segments;
			boundary.Add(new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * width);
		}
		if (capped) boundary.Add(endOut);

		// Each boundary segment becomes a quad of the rim's width, two triangles.
		var verts = new System.Collections.Generic.List<Vector3>();
		for (int i = 0; i + 1 < boundary.Count; i++)
		{
			Vector2 a = boundary[i], b = boundary[i + 1];
			// The quad spans half a rim on each side of the polyline.
			Vector2 normal = (b - a).Normalized().Orthogonal() * half;
			verts.AddRange(new[] { P(a - normal), P(b - normal), P(b + normal),
				P(a - normal), P(b + normal), P(a + normal) });
		}

		var mesh = new ArrayMesh();
		var arrays = new Godot.Collections.Array();
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
		mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
		return mesh;
	}

	/// <summary>The interior fill's base alpha.</summary>
	private const float FillAlpha = 0.3f;
	private const float RingMetres = 0.9f, RingWidthMetres = 0.14f;
	private const float RingAlpha = 0.15f;
	/// <summary>The bright band just inside the outline: its width, and its alpha.</summary>
	private const float LeadMetres = 0.18f;
	private const float LeadAlpha = 0.78f;

	private static readonly System.Collections.Generic.Dictionary<(int, int), ShapeTextures> s_textures = new();

	/// <summary>One area's textures: the <i>outline</i> band and the <i>interior</i> fill, each with its glow, and the padding factor.</summary>
	private sealed record ShapeTextures(ImageTexture Outline, ImageTexture Fill,
		ImageTexture OutlineGlow, ImageTexture FillGlow, float Padded);

	private static ShapeTextures Textures(int degrees, float radius)
	{
		// Rebuilt only when the footprint's size step or cone changes.
		//
		// Texture resolution is a step of radius, not the radius itself: a moving caster changes the radius every frame, and
		// keying the texture on the exact value would rebuild every texture each frame. Only the texture is quantized; the rim
		// is a mesh (not through this cache) built on the exact radius.
		int step = Mathf.Max(1, Mathf.RoundToInt(radius / RadiusStepMetres));
		// Degrees is part of the key, so cones with different arcs never share textures.
		if (s_textures.TryGetValue((degrees, step), out ShapeTextures cached)) return cached;

		// A ceiling on cache entries: a moving caster would otherwise mint one per step forever. Clearing only drops the
		// cache's references; decals already holding a texture keep it.
		if (s_textures.Count >= MaxCached) s_textures.Clear();

		float radiusQ = step * RadiusStepMetres;
		int res = TelegraphEdge.SidePx(radiusQ * 2f);   // keyed on the footprint width, not just the radius
		int side = TelegraphEdge.AtlasSide(res);
		float pxPerM = res / (radiusQ * 2f);
		var outline = new float[side * side];
		var fill = new float[side * side];
		// The footprint radius comes from res rather than side, which leaves the padding empty
		// around the shape.
		float c = side * 0.5f, rPx = res * 0.5f;
		float stop = Mathf.DegToRad(degrees * 0.5f);
		const float ringRadius = RingMetres, ringW = RingWidthMetres, lead = LeadMetres;
		float ringMPx = ringRadius * pxPerM, ringWPx = ringW * pxPerM, leadPx = lead * pxPerM;

		for (int y = 0; y < side; y++)
		{
			for (int x = 0; x < side; x++)
			{
				// Sampling at pixel centres keeps the shape symmetric about c.
				float dx = x + 0.5f - c, dy = y + 0.5f - c;
				float dist = Mathf.Sqrt(dx * dx + dy * dy);
				// This is a signed distance in pixels: positive inside the circle, negative
				// outside.
				float edge = rPx - dist;

				// The cone: outside the sector's angle the footprint is bounded by its two straight sides, not by the arc.
				// The angle is measured from the caster's facing; abs() folds the mirrored +-stop arms together.
				if (degrees < 360)
				{
					float phi = Mathf.Abs(Mathf.Atan2(dx, dy)) - stop;
					float wedge = phi <= 0f ? (dist * Mathf.Sin(-phi))           // inside: the distance to the straight side
						: phi < Mathf.Pi * 0.5f ? -(dist * Mathf.Sin(phi))       // outside, beside the straight side
						: -dist;                                                 // behind the apex
					// Taking the minimum intersects the disc with the sector, so edge is the
					// distance to whichever bound is nearer.
					edge = Mathf.Min(edge, wedge);
				}

				int k = y * side + x;
				outline[k] = TelegraphEdge.Outline(edge, x, y, pxPerM);
				float aa = TelegraphEdge.Aa(edge);
				// The activity ring: a soft stroke repeating every RingMetres out from the centre.
				float ringT = Mathf.PosMod(dist, ringMPx);
				float ringA = TelegraphEdge.Aa(ringWPx - ringT) * TelegraphEdge.Aa(ringT);
				float glow = FillAlpha + RingAlpha * ringA;
				// The lead band is measured from the arc alone (rPx - dist), not from edge.
				glow = Mathf.Max(glow, LeadAlpha * TelegraphEdge.Aa(leadPx - (rPx - dist)));
				// Multiplying by aa cuts the fill at the footprint, including a cone's straight
				// sides.
				fill[k] = glow * aa;
			}
		}

		var shape = new ShapeTextures(TelegraphEdge.Texture(side, side, outline, false),
			TelegraphEdge.Texture(side, side, fill, false),
			TelegraphEdge.Texture(side, side, outline, true), TelegraphEdge.Texture(side, side, fill, true),
			(float)side / res);
		s_textures[(degrees, step)] = shape;
		return shape;
	}
}
