
namespace Calrivan.World.Ports;

/// <summary>
/// The monster's one generic attack event (law 7): everything a guard needs to
/// translate — read the strike and AuthorBloom — is on this type. Timings are
/// in eval ticks at the 30 Hz combat clock.
/// LEGACY (D15): retained for save-included pre-0A tables (no Pattern block);
/// the attack table redesign is CombatSession. <see cref="GameSession.AttackTablePath"/>
/// is null → this path; all Doc 1 sessions run the attack-table path.
/// </summary>
public record struct MonsterAttack(
    AttackId Id,
    int TelegraphTicks,
    int RecoverTicks,
    StrikeShape Shape,
    int NearMm,
    int FarMm,
    int RadiusMm,
    int DamagePercent,
    bool Dryrot)
{
    /// <summary>The attack-table entry's def id (0A-4: throw identity).</summary>
    public string Def { get; set; } = "";

    /// <summary>0A-4: when set, the strike is a throw — RadiusMm is shard reach,
    /// TravelMm the flight distance (the engine draws the flight strip).</summary>
    public bool Thrown { get; set; }

    /// <summary>Consecutive swings in the chain (Heavy_Chain = 2) — the engine
    /// interleaves the swings' visuals from the one resolved attack.</summary>
    public int Repeats { get; set; } = 1;

    /// <summary>Doc 8 world-token line: melee Heavy/Light tokens, or the ranged
    /// class (Stinger tether projectile / drake spit beam).</summary>
    public TokenClass Token { get; set; } = TokenClass.Melee;

    /// <summary>Doc 8 0A-5′ melee token cost (0 = untokenized, legacy tables).</summary>
    public int TokenCost { get; set; } = 1;

    /// <summary>Doc 8 Stinger: player range (mm) that starts the attack.</summary>
    public int TriggerMm { get; set; }

    /// <summary>Doc 8 Stinger: ticks play must stay in range before the strike —
    /// the cancellable charge (escaping refunds it to the ranged bank).</summary>
    public int CooldownTicks { get; set; }

    /// <summary>Doc 8 Stinger: how long the spent tether strand flies before
    /// recovery — the pull-on-extension window (2A-3) lands as it lands.</summary>
    public int ActiveTicks { get; set; } = 1;

    /// <summary>Doc 8 0A-5′ Unguardable class (Snapmaw_Grasp): no parry window,
    /// no escape, and a grasp that lands breaks the held guard (0A-4).</summary>
    public bool Unguardable { get; set; }

    /// <summary>0A-4 for the legacy (pre-0A-5′) table path: the melee token line
    /// is the weight class. NEVER feed this to DryrotMath — Dryrot NAMES the
    /// driver, it is not a weight read of the base stat (§14 dryrot-mislabel).</summary>
    public HitWeight Weight =>
        Big ? HitWeight.Heavy
            : Token == TokenClass.Heavy ? HitWeight.Heavy
            : Token == TokenClass.Light ? HitWeight.Light
            : HitWeight.Normal;

    /// <summary>0A-4: Big_Sink — sub-threshold suffixed drain (10% of chunk).</summary>
    public bool Big { get; set; }

    /// <summary>0A-4: tell-window rest-pose AABB (tell→strike frame, mm) — present
    /// ticks only; dodging INTO it dodges the attack.</summary>
    public int EndPoseTicks { get; set; }

    /// <summary>0A-4 Tail_Sweep: degrees/s the tell pose tracks the player before
    /// the frozen fan commits.</summary>
    public int TrackDegS { get; set; }

    /// <summary>
    /// Defaults to false when the entry leaves it unset. Like every init property here, it takes
    /// part in value equality and in the printed form, so two attacks that differ only in this flag
    /// compare unequal.
    /// </summary>
    public bool SweepCw { get; set; }

    /// <summary>
    /// Millimetres, like the other Mm fields. Defaults to 0, so a thrown attack built without it
    /// has no flight distance. It is also part of value equality.
    /// </summary>
    public int TravelMm { get; set; }

    /// <summary>0A-5′ named monster surface (torn_meat / ticked / eyes / inner).</summary>
    public SurfaceSpec Surface { get; set; }
}
