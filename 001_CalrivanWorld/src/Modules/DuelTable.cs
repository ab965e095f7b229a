using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>The duel's per-participant clocks — who is dueling, and the bout's own bash clock.</summary>
/// <remarks>
/// <para>
/// Sparse save rows, like every combat column: every body carries both columns and
/// all of them sit at their fresh values for every body that never joined a duel,
/// so the save format is unchanged — and the no-DLC save digest stays
/// byte-identical (the base-game hard requirement). A save inside a duel must
/// resume its bash clock.
/// </para>
/// </remarks>
internal sealed unsafe class DuelTable
{
    /// <summary>
    /// A fresh row uses this sentinel instead of zero, so a bash clock of zero is real state and
    /// gets saved.
    /// </summary>
    const long NeverBashed = -2305843009213693952L;

    public EntityId[] Opened = Array.Empty<EntityId>();
    public long[] BashReadyAt = Array.Empty<long>();

    public void Grow(int cap)
    {
        EntityColumns.Grow(ref Opened, cap);
        EntityColumns.Grow(ref BashReadyAt, cap);
    }

    public void Reset(int index) { Opened[index] = EntityId.None; BashReadyAt[index] = NeverBashed; }
    /// <summary>
    /// Must test exactly the values Reset writes, or untouched bodies would be written as rows.
    /// </summary>
    bool Fresh(int index) => Opened[index] == EntityId.None && BashReadyAt[index] == NeverBashed;

    public void Write(SimWriter w, HealthTable health)
    {
        int count = 0;
        for (int i = 0; i < health.Slots; i++)
            if (health.Gen[i] != 0 && !Fresh(i)) count++;
        // Count first, then the rows under the same filter, in ascending slot order.
        w.WriteInt32(count);
        for (int i = 0; i < health.Slots; i++)
        {
            if (health.Gen[i] == 0 || Fresh(i)) continue;
            w.WriteInt32(i);
            w.WriteEntity(Opened[i]);
            w.WriteInt64(BashReadyAt[i]);
        }
    }

    public void Read(ref SimReader r, HealthTable health)
    {
        for (int i = 0; i < health.Slots; i++) Reset(i);
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("combat save: negative duel row count");
        int last = -1;
        for (int k = 0; k < count; k++)
        {
            int index = r.ReadInt32();
            // Rows must rise strictly, stay within Slots and sit on live slots.
            if (index <= last || index >= health.Slots || health.Gen[index] == 0)
                throw new SimFormatException("combat save: duel rows out of order or without a row");
            last = index;
            Opened[index] = r.ReadEntity();
            BashReadyAt[index] = r.ReadInt64();
        }
    }
}
