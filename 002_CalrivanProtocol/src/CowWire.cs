/*
 * Converts a cow pet record from the world port into a flat wire struct and back, and serializes
 * its state as a fixed 19-byte block. The cow number is not in the block, so ReadState takes it as
 * the id and callers pair each block with its id. The lick tick travels as an offset from
 * FromTick, and NoLick marks a record whose Licks is false.
 */
using Obririx.Net;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// What the client needs to show a cow pet: `Of` the port's record and `Pet` back.
public struct CowWire : IEquatable<CowWire>
{
    public const int StateSize = 4 + 4 + 1 + 4 + 4 + 2;
    public const ushort NoLick = ushort.MaxValue;

    public int Cow;
    public uint HeldTicks;
    public uint ByIndex;
    public byte ByGen;
    public uint FromTick;
    public uint UntilTick;
    public ushort LickAfter;

    /// <summary>
    /// Example: FromTick 100 and LickTick 130 give LickAfter 30. The offset is capped one below
    /// NoLick so that a real lick never reads as none.
    /// </summary>
    public static CowWire Of(int cow, in CowPet p) => new()
    {
        Cow = cow,
        HeldTicks = (uint)p.HeldTicks,
        ByIndex = p.By.Index,
        ByGen = (byte)p.By.Generation,
        FromTick = (uint)p.FromTick,
        UntilTick = (uint)p.UntilTick,
        LickAfter = p.Licks ? (ushort)Math.Min(p.LickTick - p.FromTick, ushort.MaxValue - 1L) : NoLick,
    };

    /// <summary>
    /// Rebuilds the record and turns LickAfter back into an absolute tick, so 100 + 30 = 130 in the
    /// example above.
    /// </summary>
    public readonly CowPet Pet => new(
        HeldTicks, new EntityId(ByIndex, ByGen), FromTick, UntilTick,
        (long)(LickAfter == NoLick ? ulong.MaxValue : (ulong)FromTick + LickAfter));

    public readonly int WriteState(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U32(HeldTicks);
        w.U32(ByIndex);
        w.U8(ByGen);
        w.U32(FromTick);
        w.U32(UntilTick);
        w.U16(LickAfter);
        return w.Position;
    }

    public static CowWire ReadState(uint id, ReadOnlySpan<byte> state)
    {
        // Rejects any block that is not exactly StateSize bytes, and any id above 1024.
        if (state.Length != StateSize || id > 1024u) throw new FormatException("cow state");
        var r = new WireReader(state);
        var w = new CowWire
        {
            Cow = (int)id, HeldTicks = r.U32(), ByIndex = r.U32(), ByGen = r.U8(),
            FromTick = r.U32(), UntilTick = r.U32(), LickAfter = r.U16(),
        };
        if (w.UntilTick < w.FromTick) throw new FormatException("cow scratch ends before it starts");
        return w;
    }

    public readonly bool Equals(CowWire o) =>
        Cow == o.Cow && HeldTicks == o.HeldTicks && ByIndex == o.ByIndex && ByGen == o.ByGen &&
        FromTick == o.FromTick && UntilTick == o.UntilTick && LickAfter == o.LickAfter;

    public override readonly bool Equals(object? obj) => obj is CowWire c && Equals(c);

    public override readonly int GetHashCode() =>
        HashCode.Combine(Cow, HeldTicks, ByIndex, ByGen, FromTick, UntilTick, LickAfter);
}
