/*
 * Defines immutable combat data: struct messages addressed to an entity (a guarded blow, a hit, an
 * aim octant) and SimEvent records reporting judged strikes and swings, with their times in
 * milliseconds.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct GuardedBlowMessage(EntityId Player, int Blocked, int AttackDamage, bool Perfect);

/// <summary>One hit against the entity holding it.</summary>
public readonly record struct HurtMessage(EntityId Attacker)
{
    /// <summary>
    /// Optional hit details are init-only with neutral defaults, so a hit needs only its attacker
    /// and sets the rest in an object initializer.
    /// </summary>
    public int Damage { get; init; } = 0;
    public int Poise { get; init; } = 0;
    public AttackId Attack { get; init; } = AttackId.None;
    public bool Paid { get; init; } = false;
    public bool Heavy { get; init; } = false;
    public bool Dot { get; init; } = false;
    public bool Counter { get; init; } = false;
    public bool Added { get; init; } = false;
}

/// <summary>Aim input into a player's body.</summary>
public readonly record struct FaceMessage(byte Octant);

/// <summary>A struck beat was judged.</summary>
public sealed record StrikeJudgedEvent(
    int Player,
    EntityId Monster,
    long HitMs,
    long JudgedAtMs,
    long FrameMs,
    StrikeOutcome Outcome,
    int Damage) : SimEvent;

/// <summary>A player swing was judged.</summary>
public sealed record AttackJudgedEvent(
    int Player,
    long AppliedMs,
    long JudgedMs,
    int Hits,
    int HitsWithoutRewind) : SimEvent
{
    public int ComboHit { get; init; }
    /// <summary>
    /// Unless set, a judged swing reports PlayerSwing1 as its attack and zero as its combo hit.
    /// </summary>
    public AttackId Attack { get; init; } = AttackId.PlayerSwing1;
    public bool Dropped { get; init; }
}
