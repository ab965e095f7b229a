/*
 * Sends the player's food state as a fixed 16-byte packet: an event code, Food, Cap and Left, then
 * Buff and BuffTicksLeft.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// Server → client.
public struct FoodStatePacket : IPacket<FoodStatePacket>
{
    public const byte EventLast = 4;
    public const int MaxSize = 1 + 1 + 4 + 1 + 1 + 4 + 4;

    public static PacketType Type => PacketType.FoodState;
    public static int MaxBytes => MaxSize;

    public byte Event;
    public uint Food, Buff, BuffTicksLeft;
    public byte Cap, Left;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.FoodState);
        w.U8(Event);
        w.U32(Food);
        w.U8(Cap);
        w.U8(Left);
        w.U32(Buff);
        w.U32(BuffTicksLeft);
        return w.Position;
    }

    public static FoodStatePacket Read(ref WireReader r)
    {
        // Fields are read in Write's order, not declaration order, so Cap and Left sit between
        // Food and Buff.
        var v = new FoodStatePacket
        {
            Event = r.U8(), Food = r.U32(), Cap = r.U8(), Left = r.U8(),
            Buff = r.U32(), BuffTicksLeft = r.U32(),
        };
        // Accepts only event codes 0 through EventLast, and only a Left that is never above Cap.
        if (v.Event > EventLast || v.Left > v.Cap) throw new FormatException("food state");
        r.End("food state");
        return v;
    }
}
