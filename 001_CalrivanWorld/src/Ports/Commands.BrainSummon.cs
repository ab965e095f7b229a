/*
 * Declares data-only records: a summon command deriving from Command, and the settings a brain
 * move carries, including an optional follow-up. None of these types checks or changes its values.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record SummonToSlotCommand(uint Slot, uint Species, int Count,
                                         EntityId Target)
    : Command
{
    /// <summary>
    /// Nothing in this record clamps Count to this limit.
    /// </summary>
    public const int MaxCount = 8;

    public long Called { get; init; }

    public const int LeashMm = 14_000;
}

/// <summary>
/// A brain's follow-up move: after the given number of ticks the brain
/// casts the role's second move.
/// </summary>
public readonly record struct BrainFollowUp(int Role, int AfterTicks)
{
    public const int MinTicks = 25;
    public const int MaxTicks = 30;
}

public sealed record BrainMove(int Role)
{
    public int MinMm { get; init; }
    public bool Front { get; init; }
    public bool Cooldown { get; init; }
    /// <summary>
    /// Null when unset, so an explicit zero stays distinct from no value.
    /// </summary>
    public int? FirstAfterTicks { get; init; }
    public bool AlliesHurt { get; init; }
    public BrainAim Aim { get; init; }
    public BrainLanding Landing { get; init; }
    public bool Channel { get; init; }
    /// <summary>
    /// Defaults to 1 when an initializer omits it, while the other members default to zero, false
    /// or null.
    /// </summary>
    public int Weight { get; init; } = 1;
    public int MinAttacksBetween { get; init; }
    public int MaxConsecutive { get; init; }
    public bool Sight { get; init; }
    public BrainForce Force { get; init; }
    /// <summary>
    /// Null means the move has no follow-up.
    /// </summary>
    public BrainFollowUp? FollowUp { get; init; }
}
