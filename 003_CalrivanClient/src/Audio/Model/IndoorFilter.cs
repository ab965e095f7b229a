using System;

namespace Calrivan.Client.Audio.Model;

/// <summary>The indoor character, as a pure simulation.</summary>
public sealed class IndoorFilter
{
	/// <summary>Cutoff of the open state in Hz: the filter stops there.</summary>
	public const float OpenHz = 20_500f;

	private readonly IndoorConfig _config;

	public IndoorFilter(IndoorConfig config)
		=> _config = config ?? throw new ArgumentNullException(nameof(config));

	/// <summary>The driven indoor state, 0 outdoor to 1 indoor.</summary>
	public float Amount { get; private set; }

	/// <summary>The driven low-pass cutoff in Hz; 20.5 kHz is open.</summary>
	/// <remarks>
	/// The cutoff runs logarithmically from OpenHz at Amount 0 to Cutoff at
	/// Amount 1, so the ear hears a linear fade of the transition.
	/// </remarks>
	public float CutoffHz => MathF.Exp(
		MathF.Log(OpenHz) + (MathF.Log(Math.Max(1f, _config.CutoffHz)) - MathF.Log(OpenHz)) * Amount);

	/// <summary>The driven mix depth of the indoor sends in dB, scaled by the indoor state.</summary>
	public float GainDb => _config.GainDb * Amount;

	/// <summary>Whether a zone name lives indoors under the configured list.</summary>
	public bool IsIndoorZone(string? zone)
	{
		// The match is exact and case-sensitive, and a null zone matches only a null entry.
		foreach (var name in _config.Zones)
			if (name == zone)
				return true;
		return false;
	}

	/// <summary>Advances a step by <paramref name="dt" /> toward the indoor or outdoor state.</summary>
	public void Step(float dt, bool indoor, float barSeconds)
	{
		// The fade lasts FadeBars bars, so it follows the tempo. FadeBars 2 at 2 s per bar takes 4
		// s. The 0.01 s floor stops a zero length from dividing by zero.
		var span = Math.Max(0.01f, _config.FadeBars * barSeconds);
		var delta = dt / span;
		// The fade is linear and clamped, so Amount stays in 0..1.
		Amount = indoor ? Math.Min(1f, Amount + delta) : Math.Max(0f, Amount - delta);
	}
}
