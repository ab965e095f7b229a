/*
 * Defines the request and the reply for inspecting a mob. The client sends a seq with the mob's id
 * and generation. The server answers with the same seq, id and generation, a found flag, a level
 * and up to nine item slots.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// Client → server: click-to-inspect a mob.
public struct InspectRequestPacket : IPacket<InspectRequestPacket>
{
    /// <summary>
    /// The type byte, seq, id and generation take 1 + 2 + 4 + 1 = 8 bytes.
    /// </summary>
    public const int Size = 1 + 2 + 4 + 1;

    public ushort Seq;
    public uint Id;
    public byte Gen;

    public static PacketType Type => PacketType.InspectRequest;
    public static int MaxBytes => Size;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)Type);
        w.U16(Seq);
        w.U32(Id);
        w.U8(Gen);
        return w.Position;
    }

    public static InspectRequestPacket Read(ref WireReader r)
    {
        var v = new InspectRequestPacket { Seq = r.U16(), Id = r.U32(), Gen = r.U8() };
        r.End("inspect request");
        return v;
    }
}

/// Server → client: the inspected thing. `Seq` echoes
/// the request so a slow reply can't paint over a newer mob.
public struct InspectPacket : IPacket<InspectPacket>
{
    public const int MaxEntries = 9;
    /// <summary>
    /// Sizes the fixed fields plus room for nine full slot entries of ItemSlotEntry.Size bytes
    /// each.
    /// </summary>
    public const int MaxSize = 1 + 2 + 4 + 1 + 1 + 1 + 1 +
        MaxEntries * ItemSlotEntry.Size;

    public ushort Seq;
    public uint Id;
    public byte Gen;
    public bool Found;
    public byte Level;
    public ItemSlotEntry[] Slots;

    public static PacketType Type => PacketType.Inspect;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)Type);
        w.U16(Seq);
        w.U32(Id);
        w.U8(Gen);
        w.Bool(Found);
        w.U8(Level);
        // A null Slots goes out as an empty list.
        w.List(Slots ?? Array.Empty<ItemSlotEntry>(), MaxEntries);
        return w.Position;
    }

    public static InspectPacket Read(ref WireReader r)
    {
        var v = new InspectPacket
        {
            Seq = r.U16(),
            Id = r.U32(),
            Gen = r.U8(),
            Found = r.Bool(),
            Level = r.U8(),
        };
        // MaxEntries is passed as the list bound; the slot numbers are checked separately below.
        v.Slots = r.List<ItemSlotEntry>(MaxEntries, "inspect");
        // Each entry is self-describing: a foreign slot would paint a gear
        // row no inventory will ever light.
        foreach (var slot in v.Slots)
            if (slot.Slot >= MaxEntries) throw new FormatException("bad inspect slot");
        r.End("inspect");
        return v;
    }
}
