using Obririx.Net;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// The server's word on how an arrow ended: where it stopped, its velocity, why it ended and on what
/// material, the tick, and the attack that fired it.
/// </summary>
public struct ArrowEndPacket : IPacket<ArrowEndPacket>
{
    public static PacketType Type => PacketType.ArrowEnd;
    public static int MaxBytes => Size;

    /// <summary>
    /// Type 1 + arrow 2 + position 4 + velocity 4 + packed byte 1 + tick 4 + attack 1 gives 17.
    /// </summary>
    public const int Size = 17;

    const int MaterialShift = 2;
    const byte ReasonMask = 3;

    public ushort Arrow;
    /// Where the arrow ended.
    public ushort Qx, Qy;
    /// The arrow's velocity when it ended.
    public short Vx, Vy;
    /// Reason and Material share one byte: the reason in the low two bits, the material above.
    public ArrowEndReason Reason;
    public SurfaceMaterial Material;
    /// The tick the arrow ended on.
    public uint Tick;
    /// The attack that fired the arrow.
    public AttackId Attack;
    /// True for every attack but the plain arrow.
    public readonly bool Bolt => Attack != AttackId.PlayerArrow;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)Type);
        w.U16(Arrow);
        w.U16(Qx); w.U16(Qy);
        w.I16(Vx); w.I16(Vy);
        // Reason must fit two bits or it overlaps the material. Example: reason 1 with material 3
        // packs to 1 | 12 = 13.
        w.U8((byte)((byte)Reason | ((byte)Material << MaterialShift)));
        w.U32(Tick);
        w.U8((byte)Attack);
        return w.Position;
    }

    /// <summary>
    /// Reading begins at the arrow id; the type byte that Write emits is not read here.
    /// </summary>
    public static ArrowEndPacket Read(ref WireReader r)
    {
        var p = new ArrowEndPacket {
            Arrow = r.U16(),
            Qx = r.U16(), Qy = r.U16(),
            Vx = r.I16(), Vy = r.I16(),
        };
        byte packed = r.U8();
        p.Reason = (ArrowEndReason)(packed & ReasonMask);
        // The material takes the six bits above the reason.
        p.Material = (SurfaceMaterial)(packed >> MaterialShift);
        p.Tick = r.U32();
        p.Attack = (AttackId)r.U8();
        // A fizzle only ends a bolt.
        if (p.Reason == ArrowEndReason.Fizzle && !p.Bolt) throw new FormatException("arrow end");
        // Material values above Earth are refused.
        if (p.Material > SurfaceMaterial.Earth) throw new FormatException("arrow end");
        r.End("arrow end");
        return p;
    }
}
