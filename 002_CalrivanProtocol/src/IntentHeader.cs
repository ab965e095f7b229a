/*
 * Defines the common prefix of client intent packets (a type tag, a 16-bit sequence and an op
 * byte) and the party intent built on it. Writers call IntentHeader.Write, then append their body.
 * Readers call IntentHeader.Read, which starts after the tag and checks the op against the
 * packet's last op, and then read the body.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>The shared intent header: tag, client sequence, op, then the body.</summary>
public readonly record struct IntentHeader(ushort Seq, byte Op)
{
    /// <summary>
    /// Tag, seq and op take 4 bytes, which each intent's MaxSize counts.
    /// </summary>
    public const int Size = 1 + 2 + 1;

    public static void Write(ref WireWriter w, PacketType type, ushort seq, byte op)
    {
        w.U8((byte)type);
        w.U16(seq);
        w.U8(op);
    }

    /// <summary>Op 0 is never valid; ops past <paramref name="lastOp"/> are rejected.</summary>
    public static IntentHeader Read(ref WireReader r, byte lastOp, string packet)
    {
        var header = new IntentHeader(r.U16(), r.U8());
        // Valid ops run from 1 to lastOp; with lastOp 6, op 0 or 7 throws before any body byte is
        // read.
        if (header.Op == 0 || header.Op > lastOp) throw new FormatException($"bad {packet} op");
        return header;
    }
}

/// <summary>Client->server party intents.</summary>
public struct PartyIntentPacket : IPacket<PartyIntentPacket>
{
    /// <summary>
    /// The 4-byte header, a 4-byte party id, up to 5 bytes for the entity and 8 for the character
    /// make 21.
    /// </summary>
    public const int MaxSize = IntentHeader.Size + 4 + 5 + 8;

    public ushort Seq;
    public PartyOp Op;
    public uint PartyId;
    public uint Entity;
    public ulong CharacterId;

    public static PacketType Type => PacketType.PartyIntent;
    public static int MaxBytes => MaxSize;

    /// <summary>
    /// All three body fields go out for every op, so the layout is fixed and unused fields still
    /// take their bytes.
    /// </summary>
    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        IntentHeader.Write(ref w, Type, Seq, (byte)Op);
        w.U32(PartyId);
        w.VarU(Entity);
        w.U64(CharacterId);
        return w.Position;
    }

    public static PartyIntentPacket Read(ref WireReader r)
    {
        var header = IntentHeader.Read(ref r, 6, "party");
        var packet = new PartyIntentPacket
        {
            Seq = header.Seq,
            Op = (PartyOp)header.Op,
            PartyId = r.U32(),
            Entity = r.VarU(),
            CharacterId = r.U64(),
        };
        r.End("party intent");
        return packet;
    }
}
