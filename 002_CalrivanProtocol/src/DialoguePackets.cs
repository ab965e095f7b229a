/*
 * Serializes the two dialogue beats that bracket an NPC conversation: an open packet with the NPC,
 * its definition, the node, the sequence and the line and choice counts, and a close packet that
 * names only the NPC. Each Write puts the type tag first and returns the writer's position as the
 * byte count. Each Read starts at the fields and reads no tag byte.
 */
using System.Buffers.Binary;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>The open beat: the NPC's entity id, its definition id, the node the server
/// resolved, the transition's sequence, and the line and choice counts.</summary>
public struct DialogueOpenPacket : IPacket<DialogueOpenPacket>
{
    /// <summary>
    /// The tag, up to 5 bytes for the variable-length NPC id, 4 for the definition, 2 for the node
    /// and three single bytes make 15; a small NPC id makes the packet shorter.
    /// </summary>
    public const int MaxSize = 1 + 5 + 4 + 2 + 1 + 1 + 1;

    public uint Npc;
    public uint NpcDef;
    public ushort Node;
    public byte Seq;
    public byte Lines;
    public byte Choices;

    public static PacketType Type => PacketType.DialogueOpen;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.DialogueOpen);
        w.VarU(Npc);
        w.U32(NpcDef);
        w.U16(Node);
        w.U8(Seq);
        w.U8(Lines);
        w.U8(Choices);
        return w.Position;
    }

    public static DialogueOpenPacket Read(ref WireReader r)
    {
        var packet = new DialogueOpenPacket
        {
            Npc = r.VarU(),
            NpcDef = r.U32(),
            Node = r.U16(),
            Seq = r.U8(),
            Lines = r.U8(),
            Choices = r.U8(),
        };
        // Node 0 is refused here, but Write does not check it, so a 0 that is sent fails on the
        // receiving Read.
        if (packet.Node == 0) throw new FormatException("dialogue node 0");
        r.End("dialogue open");
        return packet;
    }
}

/// <summary>The close beat: the dialogue with this NPC has ended.</summary>
public struct DialogueClosePacket : IPacket<DialogueClosePacket>
{
    /// <summary>
    /// The tag plus at most 5 bytes for the variable-length NPC id.
    /// </summary>
    public const int MaxSize = 1 + 5;

    public uint Npc;

    public static PacketType Type => PacketType.DialogueClose;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.DialogueClose);
        w.VarU(Npc);
        return w.Position;
    }

    public static DialogueClosePacket Read(ref WireReader r)
    {
        var packet = new DialogueClosePacket { Npc = r.VarU() };
        r.End("dialogue close");
        return packet;
    }
}
