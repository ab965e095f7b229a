using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Where a body is in a two-swing chain: 0 rest, 1 the next swing is the
/// opener, 2 it is the finisher.
/// </summary>
internal sealed class RhythmTable
{
    public byte[] Step = [];
    public long[] At = [];

    public void Grow(int cap)
    {
        EntityColumns.Grow(ref Step, cap);
        EntityColumns.Grow(ref At, cap);
    }

    /// <summary>
    /// The step a swing lands — and only once the swap it follows is over.
    /// </summary>
    public byte Of(int index, long swapReadyAt) =>
        Step[index] > 0 && At[index] >= swapReadyAt ? Step[index] : (byte)0;

    public void Write(SimWriter w, HealthTable health)
    {
        var n = 0;
        // Rows are counted first because the count precedes the rows. Only slots with a health row
        // and a nonzero step are written.
        for (var i = 0; i < health.Slots; i++) if (health.Gen[i] != 0 && Step[i] > 0) n++;
        w.WriteInt32(n);
        for (var i = 0; i < health.Slots; i++)
        {
            if (health.Gen[i] == 0 || Step[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteByte(Step[i]);
            w.WriteInt64(At[i]);
        }
    }

    public void Read(ref SimReader r, HealthTable health)
    {
        // Only Step is cleared, because Of never reads At for a slot whose step is 0.
        Array.Clear(Step, 0, health.Slots);
        var n = r.ReadInt32();
        if (n < 0) throw new SimFormatException("combat save: negative rhythm row count");
        var last = -1;
        for (var i = 0; i < n; i++)
        {
            var slot = r.ReadInt32();
            // Slots must strictly increase, which also rules out duplicates, and each must have a
            // health row.
            if (slot <= last || slot >= health.Slots || health.Gen[slot] == 0)
                throw new SimFormatException("combat save: rhythm rows out of order or without a row");
            last = slot;
            Step[slot] = r.ReadByte();
            At[slot] = r.ReadInt64();
            // Only 1 and 2 are valid, since rest rows are never written.
            if (Step[slot] is > 2 or 0) throw new SimFormatException("combat save: rhythm step out of range");
        }
    }
}
