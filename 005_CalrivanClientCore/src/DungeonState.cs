using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>Mirror of <see cref="WorldSystem"/>'s dungeon doors for the remote client.</summary>
/// <remarks>
/// No kernel to ask; this replays the same advance loop on the client's own clock, already
/// translated server-side. Keeping it here rather than in Scene means the CLI twin and the visual
/// builds cannot drift on the most failure-prone piece of the phase.
/// </remarks>
public readonly record struct DungeonDoorState(
    uint Id, bool Open, int RootExtent, bool Growing, long Tick, bool Portal = false)
{
    /// <summary>Same closed-form as the server: derives the root at <paramref name="serverTimeMs"/> with no per-tick state.</summary>
    public int RootAt(long serverTimeMs)
    {
        // Tick index at 20 ms grain; a time before Tick gives zero ticks, so the root never runs
        // backward. Example: Tick 100 at 2100 ms gives 5 ticks.
        long ticks = System.Math.Max(0, serverTimeMs / 20 - Tick);
        // Growth is 7 per tick, shrink 20, computed in long. With 5 ticks from 500: growing gives
        // 535, shrinking gives 400.
        long v = Growing ? RootExtent + ticks * 7
                         : RootExtent - ticks * 20;
        // Held to 0..1000 whatever the elapsed time.
        return (int)System.Math.Clamp(v, 0, 1000);
    }
}

/// <summary>Mirror of <see cref="WorldSnapshotPacket.BossArea"/>'s presence bit.</summary>
/// <remarks>Mid-digest is folded away: the client never receives it, and the CLI twin must print
/// the same line either way.</remarks>
public readonly record struct DungeonBossState(
    uint Entity, int Meter, bool HasArea, int X, int Y, int RadiusMm, long EndTick);

/// <summary>The dungeon's point, boss and brand state a view reads: the server's (<see cref="GameClient.DungeonState"/>)
/// or a stand-in scene's. <see cref="Version"/> moves when the state is rebuilt.</summary>
public interface IDungeonStateSource
{
    int Version { get; }
    System.ReadOnlySpan<DungeonPointState> Points { get; }
    System.ReadOnlySpan<DungeonBossState> Bosses { get; }
    bool CarriesBrand(uint entity);
}
