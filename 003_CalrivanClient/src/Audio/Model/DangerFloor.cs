using System;

namespace Calrivan.Client.Audio.Model;

/// <summary>The global danger floor and its awareness layer, as a pure simulation.</summary>
public sealed class DangerFloor
{
	private readonly DangerConfig _c;
	private float _leave;
	private float _speed;

	public DangerFloor(DangerConfig config) => _c = config ?? throw new ArgumentNullException(nameof(config));

	/// <summary>The area factor: the chill target of the current zone or camp.</summary>
	public float Area { get; private set; }

	/// <summary>The chill layer: glides with the area, never jumps.</summary>
	public float Floor { get; private set; }

	/// <summary>The alert layer: follows the aware creatures without smoothing.</summary>
	public float Awareness { get; private set; }

	/// <summary>The held remaining time of the de-escalation.</summary>
	public float LeaveLeftS { get; private set; }

	/// <summary>The driven danger level, 0 relaxed to 1 critical.</summary>
	public float Level => Math.Min(_c.Cap, Floor + Awareness);

	/// <summary>
	/// The zone sets the chill target; a nearby camp raises it to at least the camp value.
	/// </summary>
	public float AreaOf(in DangerInput input)
	{
		// A null zone is looked up under an empty name, and a zone missing from the table counts
		// as 0.
		var area = _c.Zones.TryGetValue(input.Zone ?? "", out var zone) ? zone : 0f;
		return input.CampDistanceM is { } camp && camp <= _c.CampRadiusM
			? Math.Max(area, _c.Camp)
			: area;
	}

	/// <summary>Advances the chill and alert layers by <paramref name="dt" />.</summary>
	public void Update(float dt, in DangerInput input)
	{
		var target = AreaOf(in input);
		var prev = Area;

		// Escalation snaps up at once; relaxing to a calmer area is held for LeaveHoldS.
		if (target >= Area)
		{
			Area = target;
			// Any rise or steady target restarts the hold, so a later drop waits the full
			// LeaveHoldS.
			_leave = _c.LeaveHoldS;
		}
		else if ((_leave -= dt) <= 0f)
		{
			Area = target;
			_leave = _c.LeaveHoldS;
		}
		LeaveLeftS = target < Area ? Math.Max(0f, _leave) : 0f;

		// Each area shift is faded in evenly over FadeS.
		if (Area != prev || _speed == 0f)
			_speed = Math.Abs(Area - Floor) / Math.Max(0.01f, _c.FadeS);
		Floor = Floor < Area
			? Math.Min(Area, Floor + _speed * dt)
			: Math.Max(Area, Floor - _speed * dt);

		// Every aware creature within AwareM adds, the nearer the more.
		var aware = 0f;
		foreach (var distance in input.AwareDistancesM)
			if (distance < _c.AwareM)
				aware += _c.PerAware * (1f - Math.Max(0f, distance) / _c.AwareM);
		Awareness = Math.Min(_c.Cap, aware);
	}
}
