using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Hazard pools and residue — ground damage fields. A kind's type, shape, timing and damage share
/// are data; this file is the def table, the message factories, and the geometry and scheduling
/// helpers — no I/O, no clock, no Random.
public readonly record struct HazardDef(
    HazardKind Kind,
    HazardType Type,
    int RadiusMm,
    int LifetimeTicks,
    int ArmTicks,
    int PeriodTicks,
    int DamagePercent);

public static class Hazards
{
    public const int MaxLive = 64;
    /// <summary>
    /// Matches the EndTick 0 that NextPulse treats as no end.
    /// </summary>
    public const int UntilCleared = 0;
    public const int MaxLifetimeTicks = 30000;
    public const int MaxRadiusMm = 20000;
    public const int MinPeriodTicks = 5;
    public const int PoolArmTicks = 40;
    public const int PoolPeriodTicks = 25;
    public const int PoolLifetimeTicks = 250;
    /// <summary>
    /// The other BloomRing offsets are written for 5000, so changing this alone skews the ring.
    /// </summary>
    public const int BloomRingMm = 5000;
    public const int BloomArmTicks = 50;
    public const int HeartrotLifetimeTicks = 250;

    /// Six (x, y) offsets in millimetres, evenly spaced on a ring of radius `BloomRingMm`.
    public static ReadOnlySpan<int> BloomRing =>
        new[] { BloomRingMm, 0, 2500, 4330, -2500, 4330, -5000, 0, -2500, -4330, 2500, -4330 };

    /// The def for `kind`, or null when the kind is None or unknown.
    public static HazardDef? Of(HazardKind kind) => kind switch
    {
        HazardKind.HeartrotPool => HeartrotDef,
        HazardKind.None => null,
        _ when (byte)kind < Defs.Length => Defs[(byte)kind],
        _ => null,
    };

    /// A spawn request for `kind` at (x, y): the def's timing, its damage share of the strike (at
    /// least 1), and the def's radius unless `radiusMm` overrides it.
    public static SpawnHazardMessage Spawn(HazardKind kind, int x, int y, int strikeDamage, AttackId cause, int radiusMm = 0)
    {
        // Throws for None and for kinds outside the table.
        var def = Of(kind) ?? throw new ArgumentOutOfRangeException(nameof(kind), "unknown hazard kind");
        // Widened to long so the product cannot overflow int before dividing. A 3-damage strike at
        // 20% gives 0, which is raised to 1.
        var damage = (int)IntMath.Max(1L, (long)strikeDamage * def.DamagePercent / 100L);
        // A radius of zero or less keeps the def's radius.
        return new SpawnHazardMessage(
            kind, x, y, radiusMm > 0 ? radiusMm : def.RadiusMm,
            def.LifetimeTicks, def.ArmTicks, def.PeriodTicks, damage)
        {
            Cause = cause,
        };
    }

    /// True when the point (px, py) stands inside the circle at (x, y).
    public static bool Covers(int px, int py, int x, int y, int radiusMm) =>
        Lunge.InCapsule(px, py, x, y, x, y, radiusMm);

    /// The first pulse tick at or after `tick`, or -1 once the hazard has ended by then.
    public static long NextPulse(in HazardState h, long tick)
    {
        long armed = h.SpawnTick + h.ArmTicks;
        // Rounds up to the next period boundary after arming. With spawn 100, arm 40 and period
        // 25, tick 150 gives 165.
        long next = tick <= armed
            ? armed
            : armed + (tick - armed + h.PeriodTicks - 1L) / h.PeriodTicks * h.PeriodTicks;
        // An EndTick of 0 never ends the hazard. A pulse landing exactly on EndTick does not fire.
        return h.EndTick == 0L || next < h.EndTick ? next : -1L;
    }

    /// <summary>
    /// Heartrot is matched by name in Of before the array lookup, so it needs no slot here.
    /// </summary>
    private static readonly HazardDef HeartrotDef =
        new(HazardKind.HeartrotPool, HazardType.Rot, 1500, HeartrotLifetimeTicks, PoolArmTicks, PoolPeriodTicks, 20);

    /// <summary>
    /// Indexed by the kind's byte value, so entry order must follow the enum numbering. Slot 0
    /// stands in for None.
    /// </summary>
    private static readonly HazardDef[] Defs =
    {
        default,
        new(HazardKind.SporePool, HazardType.Spore, 2000, PoolLifetimeTicks, PoolArmTicks, PoolPeriodTicks, 20),
        new(HazardKind.MotherPool, HazardType.Spore, 2000, PoolLifetimeTicks, PoolArmTicks, PoolPeriodTicks, 20),
        new(HazardKind.BloomPool, HazardType.Spore, 1500, PoolLifetimeTicks, BloomArmTicks, PoolPeriodTicks, 20),
        new(HazardKind.Embers, HazardType.Fire, 1200, 200, 40, 25, 25),
    };
}

/// A hazard spawn request: where, how big, its timing, and the damage each pulse deals.
public readonly record struct SpawnHazardMessage(
    HazardKind Kind,
    int X, int Y, int RadiusMm,
    int LifetimeTicks, int ArmTicks, int PeriodTicks, int Damage)
{
    /// The attack whose contact put this hazard down. Neutral (None) for spawns that no attack put
    /// down.
    public AttackId Cause { get; init; } = AttackId.None;
}

/// Clears the whole hazard population.
public readonly record struct ClearHazardsMessage;

/// A hazard pulse: the damage it deals where it stands, with the id, kind, area and cause it came
/// from.
public readonly record struct HazardPulseMessage(
    int Id, HazardKind Kind, int X, int Y, int RadiusMm, int Damage, AttackId Cause);
