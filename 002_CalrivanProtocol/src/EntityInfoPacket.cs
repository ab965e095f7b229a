using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// Bulk entity metadata for the client's nameplate cache: the ids a tick named that the client has no nameplate for,
/// and what each one is. Server->client only (<see cref="PacketType.EntityInfo"/>), like the frame itself.
///
/// A nameplate is resolved on a frame that doesn't carry it, so the kind travels with the id, once, when the entity
/// becomes visible - never per state change. The species is sent as the content id, which the client already resolves
/// for everything else, rather than as a kind enum: an enum would drift from the content the day a species is added.
/// </summary>
public static class EntityInfoPacket
{
    /// <summary>Most entries one packet carries. More visible entities than this are split across packets: the
    /// client's cache is per-id and order never matters, so nothing pairs a packet with another.</summary>
    public const int MaxEntries = 64;

    /// <summary>Bytes per entry: the id's varint at its widest, plus the generation and the species.</summary>
    public const int MaxEntrySize = 10;

    /// <summary>The body: the opcode, the count, and <see cref="MaxEntries"/> of the widest entry.</summary>
    public const int MaxSize = 1 + 1 + MaxEntries * MaxEntrySize;

    /// <summary>
    /// Reads entries into <paramref name="dest"/> from a body already past its opcode, returning the count.
    /// <para>
    /// Into rather than out, because this is read every frame for every player: a small buffer handed down the read
    /// avoids an array allocated and thrown away each time.
    /// </para>
    /// </summary>
    public static int Read(ref WireReader r, Span<EntityInfoEntry> dest)
    {
        var count = r.VarU();
        // Two independent refusals: the wire's cap, and the room in <paramref name="dest"/>.
        if (count > MaxEntries || count > dest.Length) throw new FormatException("bad entity info count");
        for (var i = 0; i < count; i++)
            dest[i] = new EntityInfoEntry { Id = r.VarU(), Gen = r.U8(), Species = r.U32() };
        // Trailing bytes are refused as well as short ones, so a count that disagrees with the
        // body fails.
        if (r.Remaining != 0) throw new FormatException("entity info size");
        // Count is at most 64 here, so it fits an int.
        return (int)count;
    }
}
