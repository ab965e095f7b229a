using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The gale's clock — the arena's wind at a body's feet (Combat.md "Gale").</summary>
/// <remarks>
/// <para>
/// Same rule as the dash table (Sim 5): sim state, so a restore resumes mid-gust;
/// sparse save rows, so the save format and the no-DLC digest hold.
/// </para>
/// </remarks>
internal sealed unsafe class GaleTable
{
    public long[] Until = Array.Empty<long>();
    public short[] PerMille = Array.Empty<short>();

    public void Grow(int cap)
    {
        EntityColumns.Grow(ref Until, cap);
        EntityColumns.Grow(ref PerMille, cap);
    }

    public void Reset(int index) { Until[index] = 0; PerMille[index] = 0; }
    public void Set(int index, in ActionState a) { Until[index] = a.GaleUntil; PerMille[index] = a.GalePerMille; }
    /// <summary>
    /// Must match Reset's values. A body with both columns zero is never saved.
    /// </summary>
    bool Fresh(int index) => Until[index] == 0 && PerMille[index] == 0;

    public void Write(SimWriter w, HealthTable health)
    {
        int count = 0;
        for (int i = 0; i < health.Slots; i++)
            if (health.Gen[i] != 0 && !Fresh(i)) count++;
        // The count uses the same filter as the row loop, so the reader knows exactly how many
        // rows follow.
        w.WriteInt32(count);
        for (int i = 0; i < health.Slots; i++)
        {
            if (health.Gen[i] == 0 || Fresh(i)) continue;
            w.WriteInt32(i);
            w.WriteInt64(Until[i]);
            w.WriteInt16(PerMille[i]);
        }
    }

    public void Read(ref SimReader r, HealthTable health)
    {
        // Every slot is reset first, so slots without a saved row come back fresh.
        for (int i = 0; i < health.Slots; i++) Reset(i);
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("combat save: negative gale row count");
        int last = -1;
        for (int k = 0; k < count; k++)
        {
            int index = r.ReadInt32();
            // Rows must arrive in strictly rising slot order, inside Slots, on live slots.
            if (index <= last || index >= health.Slots || health.Gen[index] == 0)
                throw new SimFormatException("combat save: gale rows out of order or without a row");
            last = index;
            Until[index] = r.ReadInt64();
            PerMille[index] = r.ReadInt16();
        }
    }
}
