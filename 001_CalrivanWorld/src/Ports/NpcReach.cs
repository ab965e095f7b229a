/*
 * Reports whether player i is out of an NPC's reach: the NPC is gone or not an NPC body, the
 * player is down, or too far.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The shop's reach check, once, for the commands that ask it.</summary>
public static class NpcReach
{
    public static bool Left(IEntityView entities, IBodyView bodies, IHealthView health,
        int i, EntityId npc, long tick, int closeRangeMm)
    {
        int n = (int)npc.Index;
        var kind = bodies.Kind;
        if (!entities.IsAlive(npc) || n >= kind.Length || kind[n] != BodyKind.Npc) return true;
        if (health.IsDown(i, tick)) return true;
        // Compares squared distances, and the long cast keeps the squared range from overflowing
        // int.
        return BodyRange.DistSq(bodies, i, n) > (long)closeRangeMm * closeRangeMm;
    }
}
