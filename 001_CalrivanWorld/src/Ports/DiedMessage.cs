using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// THE ONLY terminal write (design HG-DEATH-001): logical death the instant current &lt;= 0. Participant
/// is the External <see cref="EntityId"/> + <see cref="BodyKind"/> for attribution in every build.
/// <see cref="Damage"/> is the damage dealt; <see cref="Attack"/> is the weapon/projectile;
/// <see cref="Killer"/> is <see cref="EntityId.None"/> for a non-hit death (HG-DEATH-002/003).
/// </summary>
public readonly record struct DiedMessage(EntityId Killer, BodyKind Kind)
{
    public int Damage { get; init; } = 0;

    /// <summary>
    /// Initializers run only via the constructor; default(DiedMessage) zeroes everything, so Attack
    /// need not equal AttackId.None.
    /// </summary>
    public AttackId Attack { get; init; } = AttackId.None;

    public bool Paid { get; init; } = false;

    public bool Run { get; init; } = false;
}

/// <summary>One living target's seal outcome from an attack application (public fact, doc15 D8).</summary>
public readonly record struct TakenHit(EntityId Attacker, AttackId Attack, int Damage, StrikeOutcome Outcome);

/// <summary>
/// A fixed-capacity (3, the wire cap) inline per-Update sweep totals record for one attacker -- no
/// per-message heap (IRD-008 inline buffer).
/// </summary>
public struct TakenHits
{
    /// <summary>
    /// Matches the three Hit fields and indexer arms; raising it needs both extended.
    /// </summary>
    public const int Capacity = 3;

    public TakenHit Hit0, Hit1, Hit2;
    public int Count;

    /// <summary>
    /// Only slots below Count are readable: with Count 2, index 2 throws.
    /// </summary>
    public readonly TakenHit this[int i] => i switch
    {
        0 when Count > 0 => Hit0,
        1 when Count > 1 => Hit1,
        2 when Count > 2 => Hit2,
        _ => throw new ArgumentOutOfRangeException(nameof(i)),
    };
}
