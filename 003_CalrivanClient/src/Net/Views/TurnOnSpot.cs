using Godot;
using Calrivan.Client.WorldRendering;

namespace Calrivan.Client.Net.Views;

//  A large turn is a stepped clip, not a tank turn: while the yaw is far off and the body is
//  free to spend it, the Actor plays its turn clip at the clip's own turn rate, and only once
//  the yaw is nearly there does the rest ease in.

/// <summary>
/// A large turn is a stepped clip, not a tank turn. While the yaw is far off and the body is
/// standing, the Actor steps around with its turn clip; otherwise the yaw eases.
/// </summary>
public sealed class TurnOnSpot
{
	/// <summary>Off by more than this: step around rather than ease.</summary>
	public const float StartRad = 0.5f;

	/// <summary>While stepping, the clip stops once within this and the rest is the eased turn.</summary>
	public const float DoneRad = 0.03f;

	private const float FadeIn = 0.15f;
	private const float FadeOut = 0.20f;

	/// <summary>The clip we are mid-turn in, or "" when easing.</summary>
	public string Side { get; private set; } = "";

	/// <summary>
	/// Turns toward <paramref name="want"/> by one frame: while standing, clip-capable and more
	/// than <see cref="StartRad"/> off (or, mid-turn, more than <see cref="DoneRad"/>), the Actor
	/// steps around at the clip's turn rate; otherwise the yaw eases at <paramref name="easeRate"/>
	/// and <see cref="Side"/> clears. Returns the new yaw.
	/// </summary>
	public float Turn(CharacterActor a, float yaw, float want, float easeRate, bool standing, float dt)
	{
		var delta = Mathf.AngleDifference(yaw, want);
		var turn = Clips.TurnFor(delta);
		// The thresholds differ on purpose. A step starts only beyond StartRad (0.5 rad), but once
		// stepping it runs down to DoneRad (0.03 rad), so a yaw near 0.5 does not flicker between
		// clip and ease.
		if (!standing || !a.HasClip(turn) || Mathf.Abs(delta) <= (Stepping ? DoneRad : StartRad))
		{
			// Only hand back to locomotion if our turn clip is still playing; if another clip has
			// taken over, it is left alone.
			if (Stepping && a.State == Side)
				a.PlayLocomotion(FadeOut);
			Side = "";
			return ViewMath.TurnTowards(yaw, want, easeRate, dt);
		}
		if (a.State != turn)
			a.Play(turn, FadeIn);   // the clip names the side
		Side = turn;
		// At 90 deg/s and dt 1/60 this is about 0.026 rad. The clamp to delta keeps the last step
		// from overshooting want.
		var step = Mathf.DegToRad(a.TurnDegPerS(turn)) * dt;
		// Wrapped so the yaw stays in -π..π however many frames it steps.
		return Mathf.Wrap(yaw + Mathf.Clamp(delta, -step, step), -Mathf.Pi, Mathf.Pi);
	}

	public bool Stepping => Side.Length > 0;
}
