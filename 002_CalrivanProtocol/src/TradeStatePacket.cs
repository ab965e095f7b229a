/*
 * Carries the server's trade state to one client in a fixed field order: stage and end bytes, the
 * partner as a VarU, the revision and a flags byte, then each side's coins followed by its item
 * list, mine before theirs. Read range-checks stage and end but passes Flags through as read;
 * Write checks neither.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The trade state stream, server to client: stage and end ride every packet, then the
/// partner, the revision, the flags, and each side's coins followed by its offered stacks.
/// </summary>
public struct TradeStatePacket : IPacket<TradeStatePacket>
{
    public const int MaxLines = 8;
    /// <summary>
    /// Bits of the Flags byte; Read does not check them, so unknown bits reach the caller
    /// unchanged.
    /// </summary>
    public const byte FlagMine = 1;
    public const byte FlagTheirs = 2;

    public TradeStageWire Stage;
    public TradeEndWire End;
    public uint Partner;
    public ushort Revision;
    public byte Flags;
    public uint MyCoins;
    public ItemSlotEntry[] Mine;
    public uint TheirCoins;
    public ItemSlotEntry[] Theirs;

    public static PacketType Type => PacketType.TradeState;
    public static int MaxBytes => MaxSize;
    public const int MaxSize = 837;

    public readonly int Write(Span<byte> dest)
    {
        var writer = new WireWriter(dest);
        writer.U8((byte)PacketType.TradeState);
        writer.U8((byte)Stage);
        writer.U8((byte)End);
        writer.VarU(Partner);
        writer.U16(Revision);
        writer.U8(Flags);
        writer.U32(MyCoins);
        // A null side is written as an empty list, and each side's list is bounded by MaxLines.
        writer.List<ItemSlotEntry>(Mine ?? [], MaxLines);
        writer.U32(TheirCoins);
        writer.List<ItemSlotEntry>(Theirs ?? [], MaxLines);
        return writer.Position;
    }

    public static TradeStatePacket Read(ref WireReader r)
    {
        var message = new TradeStatePacket { Stage = (TradeStageWire)r.U8(), End = (TradeEndWire)r.U8() };
        // A stage past Finished or an end past Hostility fails here, before any later field is
        // read.
        if ((byte)message.Stage > (byte)TradeStageWire.Finished
            || (byte)message.End > (byte)TradeEndWire.Hostility) throw new FormatException("trade state");
        message.Partner = r.VarU();
        message.Revision = r.U16();
        message.Flags = r.U8();
        message.MyCoins = r.U32();
        message.Mine = r.List<ItemSlotEntry>(MaxLines, "trade mine");
        message.TheirCoins = r.U32();
        message.Theirs = r.List<ItemSlotEntry>(MaxLines, "trade theirs");
        r.End("trade state");
        return message;
    }
}
