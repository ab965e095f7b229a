/*
 * Encodes and decodes one door-fade message. Write puts out the type byte, the variable-length
 * entity, the door, the tick count and the 0/1 flag. Read takes the same fields back in that order
 * but reads no type byte, so the reader must already be past it.
 */
namespace Calrivan.Protocol;

using Obririx.Net;

/// A door's fade, sent to whoever saw it; `Inward` travels as a flag byte that is 0 or 1.
public struct DoorFadePacket : IPacket<DoorFadePacket>
{
    public const int MaxSize = 12;

    public uint Entity;
    public uint Door;
    public byte Ticks;
    public bool Inward;

    public static PacketType Type => PacketType.DoorFade;

    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.DoorFade);
        w.VarU(Entity);
        w.U32(Door);
        w.U8(Ticks);
        w.U8(Inward ? (byte)1 : (byte)0);
        return w.Position;
    }

    public static DoorFadePacket Read(ref WireReader r)
    {
        var q = new DoorFadePacket
        {
            Entity = r.VarU(),
            Door = r.U32(),
            Ticks = r.U8(),
        };

        var flags = r.U8();
        // Any flag byte above 1 is rejected rather than read as true.
        if (flags > 1) throw new FormatException($"door fade flags {flags}");
        q.Inward = flags == 1;

        r.End("door fade");
        return q;
    }
}
