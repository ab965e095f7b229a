/*
 * Holds one barrage's state: scalar volley fields plus three parallel arrays, each indexed by
 * volley slot 0 to 2.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>A barrage: three volley slots.</summary>
internal sealed class MotherRow
{
    public long VolleyStart;

    public int VolleyNext;

    public int Telegraph;
    public readonly EntityId[] Target = new EntityId[3];
    public readonly byte[] Heading = new byte[3];
    public readonly byte[] Steps = new byte[3];
}
