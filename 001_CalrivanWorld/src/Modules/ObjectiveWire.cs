/*
 * Encodes and decodes SetObjectiveCommand in one field order, with every list preceded by its
 * int32 count. Count caps each list on read (8 targets, 4 lanterns, 8 wave parts, 16 creep slots)
 * and throws SimFormatException for a negative count or one above the cap. Read checks nothing
 * else, so ObjectiveRules.Valid is what judges the decoded command. ObjectiveState's save also
 * uses Uints, ReadUints and Count.
 */
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>
/// The objective's command wire. One encoding, so what is written and what is read can never
/// disagree about a byte.
/// </summary>
internal static class ObjectiveWire
{
    public static void Write(SimWriter w, SetObjectiveCommand c)
    {
        w.WriteByte((byte)c.Kind);
        w.WriteInt32(c.ParTicks);
        Uints(w, c.Targets);
        w.WriteInt32(c.Lanterns.Length);
        foreach (var l in c.Lanterns) { w.WriteInt32(l.X); w.WriteInt32(l.Y); }
        w.WriteInt32(c.ChannelTicks);
        w.WriteInt32(c.Hold.X);
        w.WriteInt32(c.Hold.Y);
        w.WriteInt32(c.HoldRadiusMm);
        w.WriteInt32(c.WaveParts.Length);
        foreach (var p in c.WaveParts) w.WriteByte(p);
        w.WriteInt32(c.StallTicks);
        w.WriteInt32(c.GapTicks);
        Uints(w, c.CreepSlots);
        w.WriteInt32(c.CreepAfterTicks);
        w.WriteInt32(c.CreepEveryTicks);
    }

    public static SetObjectiveCommand Read(ref SimReader r)
    {
        // The cast is unchecked here; an unknown kind byte falls to the default arm of Valid's
        // switch and is refused there.
        var kind = (ObjectiveKind)r.ReadByte();
        var par = r.ReadInt32();
        var targets = ReadUints(ref r, 8);
        var lanterns = new ObjectivePoint[Count(ref r, 4)];
        for (var i = 0; i < lanterns.Length; i++) lanterns[i] = new ObjectivePoint(r.ReadInt32(), r.ReadInt32());
        var channel = r.ReadInt32();
        var hold = new ObjectivePoint(r.ReadInt32(), r.ReadInt32());
        var radius = r.ReadInt32();
        var parts = new byte[Count(ref r, 8)];
        for (var i = 0; i < parts.Length; i++) parts[i] = r.ReadByte();
        var stall = r.ReadInt32();
        var gap = r.ReadInt32();
        var creepSlots = ReadUints(ref r, 16);

        // An object initializer assigns in textual order, so the two creep tick fields are read
        // last, just as Write sends them.
        return new SetObjectiveCommand(kind, par)
        {
            Targets = targets,
            Lanterns = lanterns,
            ChannelTicks = channel,
            Hold = hold,
            HoldRadiusMm = radius,
            WaveParts = parts,
            StallTicks = stall,
            GapTicks = gap,
            CreepSlots = creepSlots,
            CreepAfterTicks = r.ReadInt32(),
            CreepEveryTicks = r.ReadInt32(),
        };
    }

    /// <summary>
    /// Writes the length as an int32, then each value, which is the layout that ReadUints expects.
    /// </summary>
    public static void Uints(SimWriter w, uint[] xs) { w.WriteInt32(xs.Length); foreach (var x in xs) w.WriteUInt32(x); }

    public static uint[] ReadUints(ref SimReader r, int max)
    {
        var xs = new uint[Count(ref r, max)];
        for (var i = 0; i < xs.Length; i++) xs[i] = r.ReadUInt32();
        return xs;
    }

    public static int Count(ref SimReader r, int max)
    {
        var n = r.ReadInt32();
        // With a cap of 4, a count of 5 or of -1 throws before any array is allocated.
        if (n < 0 || n > max) throw new SimFormatException("objective: a list past its limit");
        return n;
    }
}
