using Obririx.Net;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>One learned rank: node id -> 1..5.</summary>
public readonly record struct TalentRankEntry(uint Node, byte Rank);

/// <summary>One build slot: its spread, the rank map, and the four bound cells.</summary>
public sealed record TalentSlotState(AttributeSpread Spread, TalentRankEntry[] Ranks, AbilityBinding[] Bar)
{
    /// <summary>A fresh mirror: no spread, nothing learned, all four cells free.</summary>
    public static readonly TalentSlotState Empty = new(
        AttributeSpread.None, [], new AbilityBinding[4]);

    /// <summary>A node's rank here, 0 if unlearned.</summary>
    public int Rank(uint node)
    {
        // The first entry for a node wins. Read does not reject a node that is listed twice.
        foreach (var entry in Ranks) if (entry.Node == node) return entry.Rank;
        return 0;
    }

    /// <summary>Total ranks spent in this slot.</summary>
    public int Spent
    {
        // At most 255 × 5 = 1275, so an int cannot overflow.
        get { var total = 0; foreach (var entry in Ranks) total += entry.Rank; return total; }
    }
}

/// <summary>
/// The learned build and active slot of one hero: the read-only mirror the client holds so
/// the talent surface can show ranks and bound cells, while the server stays the only
/// authority. Both slots ride every time.
/// </summary>
public struct TalentStatePacket : IPacket<TalentStatePacket>
{
    public byte Active;                // 0 or 1, the selected slot
    public uint SwitchTicksLeft;       // the switch lock still running, 0 = free
    public TalentSlotState[] Slots;    // exactly two, in slot order

    public static PacketType Type => PacketType.TalentState;
    public static int MaxBytes => MaxSize;

    public const int MaxLearned = byte.MaxValue;       // the wire's one-byte count
    /// <summary>
    /// 4 attribute bytes + 1 count byte + 255 entries of 5 (u32 node, u8 rank) + 4 cells of 5 (u8
    /// kind, u32 value) = 1300.
    /// </summary>
    public const int SlotMaxSize = 4 + 1 + MaxLearned * 5 + 4 * 5;
    /// <summary>
    /// Type byte + Active + u32 switch ticks + two slots: 6 + 2 × 1300 = 2606.
    /// </summary>
    public const int MaxSize = 1 + 1 + 4 + 2 * SlotMaxSize;

    public readonly int Write(Span<byte> dest)
    {
        // Null or any length but two throws, since Read always builds exactly two slots.
        if (Slots is not { Length: 2 }) throw new ArgumentException("two build slots", nameof(Slots));
        var writer = new WireWriter(dest);
        writer.U8((byte)PacketType.TalentState);
        writer.U8(Active);
        writer.U32(SwitchTicksLeft);
        foreach (var slot in Slots)
        {
            var spread = slot.Spread;
            // Each attribute is sent as one byte, so values outside 0..255 throw here instead of
            // being cut by the casts below.
            if (spread.Might is < 0 or > byte.MaxValue
                || spread.Finesse is < 0 or > byte.MaxValue
                || spread.Lore is < 0 or > byte.MaxValue
                || spread.Vigour is < 0 or > byte.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(Slots), "attribute points past the wire bound");
            // More than 255 ranks would wrap the one-byte count. The bar must hold exactly four
            // cells because Read always reads four.
            if (slot.Ranks.Length > MaxLearned || slot.Bar.Length != 4)
                throw new ArgumentOutOfRangeException(nameof(Slots), "a slot past the wire bound");
            writer.U8((byte)spread.Might);
            writer.U8((byte)spread.Finesse);
            writer.U8((byte)spread.Lore);
            writer.U8((byte)spread.Vigour);
            writer.U8((byte)slot.Ranks.Length);
            // Write does not check node or rank. A zero node or a rank outside 1..5 makes the
            // receiving Read throw.
            foreach (var entry in slot.Ranks)
            {
                writer.U32(entry.Node);
                writer.U8(entry.Rank);
            }
            foreach (var binding in slot.Bar)
            {
                writer.U8((byte)binding.Kind);
                writer.U32(binding.Value);
            }
        }
        return writer.Position;
    }

    public static TalentStatePacket Read(ref WireReader r)
    {
        // Read starts at Active: the caller has already consumed the type byte that Write emits.
        var message = new TalentStatePacket
        {
            Active = r.U8(),
            SwitchTicksLeft = r.U32(),
            Slots = new TalentSlotState[2],
        };
        // Only 0 and 1 are accepted, so Active can index Slots directly.
        if (message.Active is not (0 or 1)) throw new FormatException("talent state slot");
        for (var i = 0; i < 2; i++)
        {
            var spread = new AttributeSpread(r.U8(), r.U8(), r.U8(), r.U8());
            var ranks = new TalentRankEntry[r.U8()];
            for (var n = 0; n < ranks.Length; n++)
            {
                ranks[n] = new TalentRankEntry(r.U32(), r.U8());
                // Node 0 and ranks outside 1..5 reject the whole packet.
                if (ranks[n].Node == 0 || ranks[n].Rank is 0 or > 5)
                    throw new FormatException("talent rank entry");
            }
            var bar = new AbilityBinding[4];
            for (var n = 0; n < bar.Length; n++)
            {
                bar[n] = new AbilityBinding((AbilityKind)r.U8(), r.U32());
                // Only Kind is range-checked. Value is taken as sent.
                if (bar[n].Kind > AbilityKind.RuneSocket) throw new FormatException("talent bar entry");
            }
            message.Slots[i] = new TalentSlotState(spread, ranks, bar);
        }
        r.End("talent state");
        return message;
    }
}
