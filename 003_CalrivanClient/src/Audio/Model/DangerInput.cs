using System.Collections.Generic;

namespace Calrivan.Client.Audio.Model;

/// <summary>One instant of the danger input, raw, unsmoothed.</summary>
/// <param name="Zone">The current zone name; also decides indoor.</param>
/// <param name="CampDistanceM">Distance in m to a camp, if one is known.</param>
/// <param name="AwareDistancesM">Distance in m of creatures that see or hear the player.</param>
public readonly record struct DangerInput(
	string Zone,
	float? CampDistanceM,
	IReadOnlyList<float> AwareDistancesM);
