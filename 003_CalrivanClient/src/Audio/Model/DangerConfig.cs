using System.Collections.Generic;

namespace Calrivan.Client.Audio.Model;

/// <summary>
/// Danger tunables and per-zone directional-threat values.
/// </summary>
/// <param name="Zones">Per-zone danger.</param>
/// <param name="Camp">The camp zone's pinned zone-danger.</param>
/// <param name="CampRadiusM">Distance from the camp point that counts as camped, metres.</param>
/// <param name="PerAware">Directional threat one PER point adds.</param>
/// <param name="AwareM">One Awareness skill level reads this many metres farther.</param>
/// <param name="Cap">No floor exceeds this.</param>
/// <param name="FadeS">The ramp between playing the zone line and playing its danger copy, seconds.</param>
/// <param name="LeaveHoldS">Hold after an older zone departs the current aura's right edge, seconds.</param>
public sealed record DangerConfig(
    IReadOnlyDictionary<string, float> Zones,
    float Camp,
    float CampRadiusM,
    float PerAware,
    float AwareM,
    float Cap,
    float FadeS,
    float LeaveHoldS);
