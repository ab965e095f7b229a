using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>A live, timed territory strike record. Cleared in place by
/// <see cref="Reset"/> (never a fresh object) so it can be reused without allocating.</summary>
internal sealed class LiveStrike
{
    public EntityId Monster;
    public MonsterStrikeMessage Strike;
    /// <summary>The sim tick of the last tick recorded for this strike.</summary>
    public long LastTick;
    /// <summary>Wall-clock ms at which the strike ends.</summary>
    public long EndMs;
    /// <summary>Wall-clock ms at which the strike lands.</summary>
    public long LandMs;
    /// <summary>Defenders already hit by this strike. Cleared with the record.</summary>
    public readonly List<EntityId> Done = new();
    /// <summary>Defenders that escaped this strike. Cleared with the record like Done.</summary>
    public readonly List<EntityId> Dodged = new();

    /// <summary>Claim this record for a new strike from <paramref name="monster"/>,
    /// everything else reset.</summary>
    public void Reset(EntityId monster, in MonsterStrikeMessage strike, long landMs, long lastTick, long endMs)
    {
        // Every field is overwritten here, so nothing from an earlier claim survives.
        Monster = monster;
        Strike = strike;
        LandMs = landMs;
        LastTick = lastTick;
        EndMs = endMs;
        // Clear rather than replace: both lists are readonly and keep their capacity, so a reused
        // record starts with no defenders from its previous strike.
        Done.Clear();
        Dodged.Clear();
    }
}
