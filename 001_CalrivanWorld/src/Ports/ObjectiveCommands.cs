using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// An objective's spawn: one slot of one part of a wave.
/// </summary>
/// <param name="Slot">the spawn's slot.</param>
/// <param name="Wave">the spawn's wave.</param>
/// <param name="Index">which spawn.</param>
/// <param name="Part">which part of the wave.</param>
/// <param name="Parts">how many parts the wave has.</param>
public readonly record struct ObjectiveSpawn(uint Slot, ObjectiveWave Wave, int Index, int Part, int Parts);

/// <summary>A point on the arena's floor, millimetres.</summary>
public readonly record struct ObjectivePoint(int X, int Y);

/// <summary>
/// Declares the run's objective. <c>Targets</c> are the authored objective
/// volumes, by scene hash.
/// </summary>
public sealed record SetObjectiveCommand(
    ObjectiveKind Kind, int ParTicks) : Command
{
    /// <summary>Authored objective volumes, by scene hash.</summary>
    public uint[] Targets { get; init; } = [];

    /// <summary>The Interactive objective's lanterns.</summary>
    public ObjectivePoint[] Lanterns { get; init; } = [];

    /// <summary>How long the channel runs, in ticks.</summary>
    public int ChannelTicks { get; init; }

    /// <summary>The Interactive objective's hold point.</summary>
    public ObjectivePoint Hold { get; init; }

    /// <summary>The radius of <see cref="Hold"/>, in millimetres.</summary>
    public int HoldRadiusMm { get; init; }

    /// <summary>The wave's PART LENGTHS, in order.</summary>
    public byte[] WaveParts { get; init; } = [];

    /// <summary>How long a wave part stalls, in ticks.</summary>
    public int StallTicks { get; init; }

    /// <summary>The gap AFTER the wave part stalled, in ticks.</summary>
    public int GapTicks { get; init; }

    /// <summary>The slots of the creeping set.</summary>
    public uint[] CreepSlots { get; init; } = [];

    /// <summary>The creep's wait before the first walk.</summary>
    public int CreepAfterTicks { get; init; }

    /// <summary>The creep's beat between walks.</summary>
    public int CreepEveryTicks { get; init; }
}

/// <summary>
/// Lights one of the Interactive objective's lanterns.
/// </summary>
public sealed record LightObjectiveCommand(int Lantern) : Command;

/// <summary>Marks the objective done, for tests.</summary>
public sealed record TestObjectiveDoneCommand : Command;

/// <summary>
/// A stair VOTE's input: <paramref name="Body"/> is on stair
/// <paramref name="Stair"/>, and <paramref name="Standing"/> tells whether it stands there.
/// </summary>
public readonly record struct StairVoter(EntityId Body, int Stair, bool Standing);
