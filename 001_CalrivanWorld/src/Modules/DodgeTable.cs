/*
 * Stores, per body slot, the roll tick its swing has paid for, or the None sentinel when empty.
 * Only slots that are filled and have a live row in the health table are saved. Read expects the
 * health table to be loaded already, since it checks each saved slot against its Gen column.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>
/// The roll tick a body's swing has paid for, per body. <see cref="None"/> is empty.
/// </summary>
internal sealed class DodgeTable
{
    private const long None = long.MinValue / 4;

    public long[] PaidRoll = [];

    public void Grow(int cap) => EntityColumns.Grow(ref PaidRoll, cap);

    public void Reset(int index) => PaidRoll[index] = None;

    public void Write(SimWriter w, HealthTable health)
    {
        var n = 0;
        for (var i = 0; i < health.Slots; i++)
            if (health.Gen[i] != 0 && PaidRoll[i] != None) n++;
        w.WriteInt32(n);
        for (var i = 0; i < health.Slots; i++)
        {
            if (health.Gen[i] == 0 || PaidRoll[i] == None) continue;
            w.WriteInt32(i);
            w.WriteInt64(PaidRoll[i]);
        }
    }

    public void Read(ref SimReader r, HealthTable health)
    {
        // Clearing every slot first leaves bodies that are absent from the save empty.
        for (var i = 0; i < health.Slots; i++) Reset(i);
        var n = r.ReadInt32();
        if (n < 0) throw new SimFormatException("combat save: negative dodge row count");
        var last = -1;
        for (var i = 0; i < n; i++)
        {
            var slot = r.ReadInt32();
            // Slots must rise strictly, as Write emits them, and must point at an occupied health
            // row.
            if (slot <= last || slot >= health.Slots || health.Gen[slot] == 0)
                throw new SimFormatException("combat save: dodge rows out of order or without a row");
            last = slot;
            PaidRoll[slot] = r.ReadInt64();
        }
    }
}
