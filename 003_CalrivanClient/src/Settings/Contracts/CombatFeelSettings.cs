namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// Combat-feel toggles. Audio cues are part of the same pass but
/// ride the Audio mixer settings, not this contract.
/// </summary>
/// <param name="Hitstop">One frozen meaningful frame on the victim at impact.</param>
/// <param name="PerfectGuardText">Large "PERFECT" + shatter for a taken parry.</param>
public sealed record CombatFeelSettings(
    bool Hitstop,
    bool PerfectGuardText,
    bool WeaponTrails,
    bool StrikeOverlay)
{
    /// <summary>Floating damage number over every damaging actor.</summary>
    public bool DamageNumbers { get; init; } = true;

    /// <summary>Brief camera kick on heavy hits.</summary>
    public bool CameraKick { get; init; } = true;

    /// <summary>AoE warning outline for every telegraphed ground threat, not
    /// just your own casts. Off by default.</summary>
    public bool AllGroundTelegraphs { get; init; }

    /// <summary>Hold Attack and release to charge a
    /// <see cref="Calrivan.Protocol.HeavyAttackC2S"/>. On by default.</summary>
    public bool HoldToHeavy { get; init; } = true;

    /// <summary>
    /// Only four flags are passed here; the init properties keep their initializers, so
    /// DamageNumbers, CameraKick and HoldToHeavy start on and AllGroundTelegraphs starts off.
    /// </summary>
    public static CombatFeelSettings Default { get; } =
        new(Hitstop: true, PerfectGuardText: true, WeaponTrails: true, StrikeOverlay: false);
}
