using Godot;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

//  The game's own angle law: atan2(x, -y) on the screen axes, 0 up and clockwise. Pure
//  floats: no view state.

public static class ViewMath
{
	// The snap's rise to its overshoot, then its settle back to 1.
	public const float SnapRiseS = 0.08f;
	/// <summary>
	/// The whole snap lasts SnapRiseS + SnapFallS = 0.18 s; after that Snap holds 1.
	/// </summary>
	public const float SnapFallS = 0.1f;

	/// <summary>
	/// The facing a delta points at: atan2(x, -y) on the screen axes, 0 up and clockwise.
	/// </summary>
	public static float YawOf(int dx, int dy) => Mathf.Atan2(dx, -dy);

	/// <summary>The facing of an octant's direction.</summary>
	public static float YawOfOctant(byte octant)
	{
		IntGeometry.OctantVector(octant, out var ex, out var ey);
		// Under this law (0,-1) gives 0 (up), and (1,0) gives π/2, a clockwise quarter turn.
		return YawOf(ex, ey);
	}

	/// <summary>
	/// The facing of a streamed byte heading, by its lunge direction.
	/// </summary>
	public static float YawOfHeading(byte heading)
	{
		Lunge.Direction(heading, out var ex, out var ey);
		return YawOf(ex, ey);
	}

	/// <summary>
	/// The eased facing step toward <paramref name="to"/> at <paramref name="rate"/>.
	/// </summary>
	public static float TurnTowards(float from, float to, float rate, float dt)
		=> Mathf.LerpAngle(from, to, Damp(rate, dt));

	/// <summary>
	/// A frame-rate-independent damp factor for a lerp of speed <paramref name="rate"/>.
	/// The uncapped origin of <see cref="TurnCapped"/>'s per-call step.
	/// </summary>
	/// <seealso cref="Calrivan.Client.WorldRendering.Damp.Rate"/>
	public static float Damp(float rate, float dt)
		=> Calrivan.Client.WorldRendering.Damp.Rate(rate, dt);

	/// <summary>
	/// A frame-rate-independent damp factor for a time of <paramref name="seconds"/>.
	/// </summary>
	/// <seealso cref="Calrivan.Client.WorldRendering.Damp.Seconds"/>
	public static float DampSeconds(float seconds, float dt)
		=> Calrivan.Client.WorldRendering.Damp.Seconds(seconds, dt);

	/// <summary>
	/// Turns toward <paramref name="to"/>, at most <paramref name="maxStep"/> radians this call -
	/// <see cref="TurnTowards"/>'s eased step, capped.
	/// </summary>
	public static float TurnCapped(float from, float to, float rate, float dt, float maxStep)
	{
		// Measured as the shortest signed angle, so the step never goes the long way around ±π.
		// The sum below is not wrapped, so the result can leave -π..π.
		var step = Mathf.AngleDifference(from, TurnTowards(from, to, rate, dt));
		return from + Mathf.Clamp(step, -maxStep, maxStep);
	}

	/// <summary>
	/// A snap's overshoot and settle factor - rising from 0 to <paramref name="overshoot"/>
	/// over <see cref="SnapRiseS"/>, settling to 1 over <see cref="SnapFallS"/>, then 1.
	/// </summary>
	public static float Snap(float t, float overshoot)
	{
		// Overshoot 1.2: t 0.04 gives 0.6, t 0.13 gives 1.1, and t from 0.18 on gives 1.
		if (t < SnapRiseS)
			return Mathf.Lerp(0f, overshoot, t / SnapRiseS);
		if (t < SnapRiseS + SnapFallS)
			return Mathf.Lerp(overshoot, 1f, (t - SnapRiseS) / SnapFallS);
		return 1f;
	}

	/// <summary>
	/// Removes a finished view node: off its parent first, so it cannot draw - or keep being
	/// drawn - for the frames before the free lands.
	/// </summary>
	public static void Retire(Node node)
	{
		// A node with no parent is only queued for free.
		node.GetParent()?.RemoveChild(node);
		node.QueueFree();
	}
}
