using System;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>Client → server: act on a rune socket. Op picks the act; the weapon, socket
/// and bag coordinates say where. 7 bytes.</summary>
public struct RuneIntentPacket : IPacket<RuneIntentPacket>
{
    public static PacketType Type => PacketType.RuneIntent;
    public ushort Seq;
    public RuneOp Op;
    public byte Weapon;     // player inventory slot (<HoldableInventory.SlotCount)
    public byte Socket;     // splice: index among the weapon's sockets
    public byte BagSlot;    // 0..2 into the weapon's rune bag

    /// <summary>
    /// 1 type + 2 seq + 4 single bytes = 7.
    /// </summary>
    public const int MaxSize = 7;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.RuneIntent);
        w.U16(Seq);
        w.U8((byte)Op);
        w.U8(Weapon);
        w.U8(Socket);
        w.U8(BagSlot);
        return w.Position;
    }

    public static RuneIntentPacket Read(ref WireReader r)
    {
        var p = new RuneIntentPacket { Seq = r.U16(), Op = (RuneOp)r.U8() };
        // Op is range-checked before the coordinates are read. Clear is the highest op accepted.
        if (p.Op > RuneOp.Clear) throw new FormatException("rune op");
        p.Weapon = r.U8();
        p.Socket = r.U8();
        p.BagSlot = r.U8();
        r.End("rune intent");
        return p;
    }
}

/// <summary>Server → viewers: a rune event, independent of WorkMeter. Kind 1 cast;
/// 2 broken mend; 3 clean mend.</summary>
public struct RuneCastPacket : IPacket<RuneCastPacket>
{
    public static PacketType Type => PacketType.RuneCast;
    public const byte KindCast = 1, KindMendBroken = 2, KindMendDone = 3;
    public byte Kind;       // KindCast / KindMendBroken / KindMendDone
    public uint Caster;
    public byte CasterGen;
    public uint Rune;
    public int X, Y;        // the caster's position fixed-point
    public byte Facing;     // the caster's facing
    public uint AtMs;       // the server's sim clock at the act
    public byte Socket;     // mend events only: the socket being mended
    public short AimX, AimY;// cast events only: the client's aim
    public ushort AimMm;    // facing-axis offset in millimeters

    /// <summary>
    /// 32 assumes Caster's VarU takes at most 5 bytes: 2 + 5 + 1 + 4 + 8 + 1 + 4 + 1 + 4 + 2 = 32.
    /// </summary>
    public const int MaxSize = 32;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.RuneCast);
        w.U8(Kind);
        w.VarU(Caster);
        w.U8(CasterGen);
        w.U32(Rune);
        // Signed positions travel as their raw 32-bit pattern, so negative values round-trip
        // through the casts in Read.
        w.U32((uint)X);
        w.U32((uint)Y);
        w.U8(Facing);
        w.U32(AtMs);
        // Socket and the aim fields are always written, whatever the kind. The layout is fixed,
        // and the unused fields just carry whatever was set.
        w.U8(Socket);
        w.I16(AimX); w.I16(AimY);
        w.U16(AimMm);
        return w.Position;
    }

    public static RuneCastPacket Read(ref WireReader r)
    {
        var p = new RuneCastPacket { Kind = r.U8() };
        // Kind 0 and anything past 3 are rejected, so a default-initialized packet does not
        // decode.
        if (p.Kind is < KindCast or > KindMendDone) throw new FormatException("rune event kind");
        p.Caster = r.VarU();
        p.CasterGen = r.U8();
        p.Rune = r.U32();
        p.X = (int)r.U32(); p.Y = (int)r.U32();
        p.Facing = r.U8();
        p.AtMs = r.U32();
        p.Socket = r.U8();
        p.AimX = r.I16(); p.AimY = r.I16();
        p.AimMm = r.U16();
        r.End("rune cast");
        return p;
    }
}
