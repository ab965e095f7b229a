using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>The goodberry-eat clock — the second thing that switches motion off.</summary>
/// <remarks>
/// <para>
/// One column, <see cref="Until"/>, the tick the current eat ends. While
/// <c>nowTick &lt; Until</c> the body has its feet planted. The clock is serialized
/// state: a save inside an eat resumes it exactly.
/// </para>
/// <para>
/// Sparse save rows, like every combat column: every body carries the column and, for
/// every body that is NOT mid-eat, its value is the column's default, 0, so the
/// save format is unchanged and the no-DLC save digest stays byte-identical (the
/// base-game hard requirement).
/// </para>
/// </remarks>
internal sealed unsafe class EatTable
{
    /// <summary>
    /// Zero means not eating, and only nonzero values are saved.
    /// </summary>
    public long[] Until = Array.Empty<long>();

    public void Grow(int cap) => EntityColumns.Grow(ref Until, cap);

    /// <summary>Save format 9 — the momentum rule's second row (<see cref="DashTable"/>'s).</summary>
    public void Write(SimWriter w, HealthTable health)
    {
        int count = 0;
        for (int i = 0; i < health.Slots; i++)
            if (health.Gen[i] != 0 && Until[i] != 0) count++;
        // Count and rows share one filter, a live slot with nonzero Until, so the count always
        // equals the rows written.
        w.WriteInt32(count);
        for (int i = 0; i < health.Slots; i++)
        {
            if (health.Gen[i] == 0 || Until[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteInt64(Until[i]);
        }
    }

    public void Read(ref SimReader r, HealthTable health)
    {
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("combat save: negative eat row count");
        int last = -1;
        for (int k = 0; k < count; k++)
        {
            int index = r.ReadInt32();
            // Indexes must rise strictly, stay below Slots and name a live slot, so a repeated or
            // reordered row fails the load.
            if (index <= last || index >= health.Slots || health.Gen[index] == 0)
                throw new SimFormatException("combat save: eat rows out of order or without a row");
            last = index;
            // A saved zero is accepted and reads as not eating.
            Until[index] = r.ReadInt64();
        }
    }
}
