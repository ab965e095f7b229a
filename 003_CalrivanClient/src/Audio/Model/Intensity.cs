using System;
using System.Collections.Generic;

namespace Calrivan.Client.Audio.Model;

/// <summary>The tuning of the combat intensity.</summary>
public sealed record IntensityConfig(
	float PerTarget,
	float NearM,
	float FarM,
	float Boss,
	float Hit,
	float HitDecayS,
	float AttackS,
	float HoldS,
	float ReleaseS,
	IReadOnlyDictionary<string, float> Zones);

/// <summary>One instant of the intensity input, raw, unsmoothed.</summary>
/// <param name="TargetDistancesM">Distance in m of every combative creature in sight.</param>
/// <param name="Boss">Whether a boss fight is running.</param>
/// <param name="Zone">The current zone, shifting the base.</param>
/// <param name="HitsTaken">Hits the player took since the last sample; raises the hit memory.</param>
public readonly record struct IntensityInput(
	IReadOnlyList<float> TargetDistancesM,
	bool Boss,
	string Zone,
	int HitsTaken);

/// <summary>The combat intensity and its time behavior, as a pure simulation.</summary>
/// <remarks>
/// The target is the sum of creature threat, boss flag, zone factor and a decaying
/// hit memory; the value rises towards it over AttackS, stays for HoldS once the
/// target drops and then falls over ReleaseS.
/// </remarks>
public sealed class IntensityModel
{
	private readonly IntensityConfig _c;
	private float _hitPeak;
	private float _hold;
	/// <summary>
	/// Starting at MaxValue keeps the hit memory at 0 until the first hit, and adding dt cannot
	/// overflow past it.
	/// </summary>
	private float _sinceHit = float.MaxValue;

	/// <summary>A model starting calm, with no hit memory.</summary>
	public IntensityModel(IntensityConfig config)
		=> _c = config ?? throw new ArgumentNullException(nameof(config));

	/// <summary>The driven intensity, 0 to 1.</summary>
	public float Value { get; private set; }

	/// <summary>The pure target before the time behavior.</summary>
	public float Raw { get; private set; }

	/// <summary>The phase of the last update.</summary>
	public IntensityPhase Phase { get; private set; }

	/// <summary>The remaining hold time in seconds.</summary>
	public float HoldLeftS => Phase == IntensityPhase.Hold ? _hold : 0f;

	/// <summary>The target for one input and hit memory, clamped to 0..1.</summary>
	public float Target(in IntensityInput input, float hitMemory)
	{
		var total = _c.Zones.TryGetValue(input.Zone ?? "", out var zone) ? zone : 0f;
		// Falloff checks NearM first, so a NearM equal to FarM gives a hard step without dividing
		// by zero.
		foreach (var distance in input.TargetDistancesM)
			total += _c.PerTarget * Falloff(distance);
		if (input.Boss)
			total += _c.Boss;
		total += hitMemory;
		return Math.Clamp(total, 0f, 1f);
	}

	/// <summary>Advances the model by <paramref name="dt" />.</summary>
	public void Update(float dt, in IntensityInput input)
	{
		_sinceHit += dt;
		var memory = HitMemory();
		if (input.HitsTaken > 0)
		{
			// New hits stack on the memory that is left and restart the decay: 0.1 left plus 2
			// hits at Hit 0.2 peaks at 0.5.
			_hitPeak = memory + input.HitsTaken * _c.Hit;
			_sinceHit = 0f;
			memory = _hitPeak;
		}

		Raw = Target(in input, memory);

		// A rising or steady target attacks and refreshes the hold.
		if (Raw >= Value)
		{
			// An equal target reports Hold and leaves Value unchanged.
			Phase = Raw > Value ? IntensityPhase.Attack : IntensityPhase.Hold;
			// Attack moves at 1/AttackS per second whatever the gap, and it stops at Raw.
			Value = Math.Min(Raw, Value + dt / Math.Max(0.01f, _c.AttackS));
			_hold = _c.HoldS;
			return;
		}

		// While the hold lasts, Value stays put however far Raw falls, and the hold counts down
		// only while Raw is below Value.
		if (_hold > 0f)
		{
			Phase = IntensityPhase.Hold;
			_hold = Math.Max(0f, _hold - dt);
			return;
		}

		Phase = IntensityPhase.Release;
		// Release falls at 1/ReleaseS per second and never below Raw.
		Value = Math.Max(Raw, Value - dt / Math.Max(0.01f, _c.ReleaseS));
	}

	// The remaining hit memory, decaying linearly over HitDecayS.
	private float HitMemory()
		=> _sinceHit >= _c.HitDecayS
			? 0f
			: _hitPeak * (1f - _sinceHit / Math.Max(0.01f, _c.HitDecayS));

	// Full depth up to the near distance, decaying linearly down to far.
	private float Falloff(float d)
		=> d <= _c.NearM ? 1f : d >= _c.FarM ? 0f : 1f - (d - _c.NearM) / (_c.FarM - _c.NearM);
}
