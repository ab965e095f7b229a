using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The air you get from the guard — the launch's window and its direction.</summary>
/// <remarks>
/// <para>
/// Sim state like any other (Sim 5), so a restore resumes mid-roll and the gate sees
/// an ordinary input snapshot — no back door. The world clock, not the load clock.
/// </para>
/// <para>
/// Only these three columns are saved, and only as sparse rows: every body carries
/// three components, and all of them sit at their fresh values for nearly every body,
/// so only the rows that moved are written. See <see cref="GuardTable"/>.
/// </para>
/// </remarks>
internal sealed unsafe class DashTable
{
    public long[] Until = Array.Empty<long>();
    public short[] Vx = Array.Empty<short>();
    public short[] Vy = Array.Empty<short>();

    public void Grow(int cap)
    {
        EntityColumns.Grow(ref Until, cap);
        EntityColumns.Grow(ref Vx, cap);
        EntityColumns.Grow(ref Vy, cap);
    }

    public void Reset(int index) { Until[index] = 0; Vx[index] = Vy[index] = 0; }
    public void Set(int index, in ActionState a) { Until[index] = a.DashUntil; Vx[index] = a.DashVx; Vy[index] = a.DashVy; }
    /// <summary>
    /// A row is fresh only when all three columns are zero; ORing the two velocities tests both in
    /// one compare.
    /// </summary>
    bool Fresh(int index) => Until[index] == 0 && (Vx[index] | Vy[index]) == 0;

    /// <summary>Save format 8 — the save's second load-bearing rule.</summary>
    public void Write(SimWriter w, HealthTable health)
    {
        // The count and the row loop use the same filter. If they drift apart, the reader takes
        // the wrong number of rows.
        int count = 0;
        for (int i = 0; i < health.Slots; i++)
            if (health.Gen[i] != 0 && !Fresh(i)) count++;
        w.WriteInt32(count);
        for (int i = 0; i < health.Slots; i++)
        {
            if (health.Gen[i] == 0 || Fresh(i)) continue;
            // Rows go out in ascending slot order, which Read requires.
            w.WriteInt32(i);
            w.WriteInt64(Until[i]);
            w.WriteInt16(Vx[i]);
            w.WriteInt16(Vy[i]);
        }
    }

    public void Read(ref SimReader r, HealthTable health)
    {
        // Every slot is reset first, so a slot with no row in the save comes back fresh.
        for (int i = 0; i < health.Slots; i++) Reset(i);
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("combat save: negative dash row count");
        int last = -1;
        for (int k = 0; k < count; k++)
        {
            int index = r.ReadInt32();
            // Indexes must rise strictly, stay below Slots and name a live slot. A repeated or
            // descending index fails the load.
            if (index <= last || index >= health.Slots || health.Gen[index] == 0)
                throw new SimFormatException("combat save: dash rows out of order or without a row");
            last = index;
            Until[index] = r.ReadInt64();
            Vx[index] = r.ReadInt16();
            Vy[index] = r.ReadInt16();
        }
    }
}
