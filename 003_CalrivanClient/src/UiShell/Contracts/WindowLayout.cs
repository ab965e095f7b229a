using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// A single rectangle that a window's resize must not overlap with.
/// </summary>
/// <param name="Area"> Screen-space rectangle to avoid overlapping when resizing.</param>
/// <param name="Edges"> Which edges of Area to resolve against.</param>
public sealed record CollisionResolver(Godot.Rect2 Area, ResolverEdges Edges, bool Circle = false);

/// <summary>
/// Every tuned drag/snap/minimize/opacity number used by window layout's resize interaction,
/// bundled together rather than hardcoded into the drag code.
/// </summary>
/// <param name="TitleBarReachPx">
/// Pointer may be this far above a window's top edge and still grab it to resize.
///</param>
/// <param name="SnapDistancePx">
/// Once grabbed, a window only breaks free of its anchored edge after the pointer has travelled
/// more than this.
/// </param>
/// <param name="SnapPointerTravelPx">
/// After SnapDistancePx is crossed, the margin snaps over this many pixels of pointer travel.
/// </param>
/// <param name="ResolverMarginRightPx">
/// Gap left between a released window and the world rect's right edge.
/// </param>
/// <param name="ResolverMarginLeftPx">
/// Gap left between a released window and the world rect's left edge.
/// </param>
/// <param name="SizeMarginPx">
/// Minimum margin kept between a window and everything it overlaps while a drag is in progress.
/// </param>
/// <param name="MinimizeDelaySeconds">
/// How long a window can be left untouched before it starts minimizing toward its title bar.
/// </param>
/// <param name="MinimizeMinHeightPx">
/// A window can't be minimized any shorter than this.
/// </param>
/// <param name="MinimizeSpeedPerSecond">
/// How fast, per second, a collapsing window's height slides toward its target.
/// </param>
/// <param name="PinnedAlpha">
/// Opacity a pinned window fades to once the pointer hovers over it.
/// </param>
public sealed record WindowLayoutTunables(
	float TitleBarReachPx         = 40f,
	float SnapDistancePx          = 6f,
	float SnapPointerTravelPx     = 8f,
	float ResolverMarginRightPx   = 30f,
	float ResolverMarginLeftPx    = 15f,
	float SizeMarginPx            = 8f,
	float MinimizeDelaySeconds    = 0.25f,
	float MinimizeMinHeightPx     = 24f,
	float MinimizeSpeedPerSecond  = 5f,
	float PinnedAlpha             = 0.55f);
