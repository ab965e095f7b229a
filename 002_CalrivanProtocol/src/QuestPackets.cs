/*
 * Encodes the quest log: a full snapshot of global flags, quest rows and village rows, and deltas
 * that each replace one quest, one village, the flags or one board. Row types write fixed-order
 * fields, and their Reads reject any status or state byte past the last defined value.
 * QuestUpdatePacket marks its body with a kind byte, and both Write and Read switch on that byte
 * so exactly one body follows it.
 */
using System.Buffers.Binary;
using Obririx.Net;

namespace Calrivan.Protocol;

public struct QuestRowEntry : IWireItem<QuestRowEntry>
{
    public const int MaxCounters = 8;
    /// <summary>
    /// Quest id, status, step, the counter count and up to eight 2-byte counters make 23 bytes.
    /// </summary>
    public const int MaxSize = 4 + 1 + 1 + 1 + 2 * MaxCounters;
    public const byte StatusNone = 0;
    public const byte StatusActive = 1;
    public const byte StatusDone = 2;

    public uint Quest;
    public byte Status;
    public byte Step;
    public ushort[] Counters;

    public readonly void Write(ref WireWriter w)
    {
        w.U32(Quest);
        w.U8(Status);
        w.U8(Step);
        // A null counter array is written as zero counters; more than eight throws before the
        // count byte is written.
        var counters = Counters ?? Array.Empty<ushort>();
        if (counters.Length > MaxCounters) throw new ArgumentOutOfRangeException(nameof(Counters), "counters over the wire bound");
        w.U8((byte)counters.Length);
        foreach (var c in counters) w.U16(c);
    }

    public static QuestRowEntry Read(ref WireReader r)
    {
        var entry = new QuestRowEntry { Quest = r.U32(), Status = r.U8(), Step = r.U8() };
        if (entry.Status > StatusDone) throw new FormatException("quest status");
        var n = r.U8();
        // A count over eight is refused before allocating, so a read never allocates more than
        // eight counters.
        if (n > MaxCounters) throw new FormatException("quest counters");
        entry.Counters = new ushort[n];
        for (var i = 0; i < n; i++) entry.Counters[i] = r.U16();
        return entry;
    }
}

public struct VillageRowEntry : IWireItem<VillageRowEntry>
{
    /// <summary>
    /// Village id, state, kilns and seconds left make 11 fixed bytes.
    /// </summary>
    public const int Size = 4 + 1 + 2 + 4;

    public uint Village;
    public byte State;
    public ushort Kilns;
    public uint SecondsLeft;

    public readonly void Write(ref WireWriter w)
    {
        w.U32(Village);
        w.U8(State);
        w.U16(Kilns);
        w.U32(SecondsLeft);
    }

    public static VillageRowEntry Read(ref WireReader r)
    {
        var entry = new VillageRowEntry { Village = r.U32(), State = r.U8(), Kilns = r.U16(), SecondsLeft = r.U32() };
        // Only states 0 and 1 are accepted.
        if (entry.State > 1) throw new FormatException("village state");
        return entry;
    }
}

/// <summary>One board slot: the request index, its state and the seconds left on its timer.</summary>
public struct BoardSlotEntry : IWireItem<BoardSlotEntry>
{
    /// <summary>
    /// Request, state and a 4-byte timer make 6 bytes.
    /// </summary>
    public const int Size = 1 + 1 + 4;
    public const byte StateOpen = 0;
    public const byte StateTaken = 1;
    public const byte StateReady = 2;
    public const byte StateDone = 3;
    public const byte StateFull = 4;

    public byte Request;
    public byte State;
    public uint SecondsLeft;

    public readonly void Write(ref WireWriter w)
    {
        w.U8(Request);
        w.U8(State);
        w.U32(SecondsLeft);
    }

    public static BoardSlotEntry Read(ref WireReader r)
    {
        var entry = new BoardSlotEntry { Request = r.U8(), State = r.U8(), SecondsLeft = r.U32() };
        // States 0 to 4 (open through full) pass; 5 and above are refused.
        if (entry.State > StateFull) throw new FormatException("board slot state");
        return entry;
    }
}

/// <summary>
/// Does not implement IWireItem; it is written and read directly by QuestUpdatePacket's board case.
/// </summary>
public struct BoardEntry
{
    public const int MaxSlots = 6;
    /// <summary>
    /// The board id, the rested percent and the slot count byte take 6, and six 6-byte slots take
    /// 36, for 42.
    /// </summary>
    public const int MaxSize = 4 + 1 + 1 + MaxSlots * BoardSlotEntry.Size;

    public uint Board;
    public byte RestedPct;
    public BoardSlotEntry[] Slots;

    public readonly void Write(ref WireWriter w)
    {
        w.U32(Board);
        w.U8(RestedPct);
        // Null slots are written as an empty list.
        w.List<BoardSlotEntry>(Slots ?? Array.Empty<BoardSlotEntry>(), MaxSlots);
    }

    public static BoardEntry Read(ref WireReader r) => new()
    {
        Board = r.U32(),
        RestedPct = r.U8(),
        Slots = r.List<BoardSlotEntry>(MaxSlots, "board slots"),
    };
}

/// <summary>The quest log's incremental wire: Quest/Village/Flags/Board deltas after a
/// full snapshot.</summary>
public struct QuestUpdatePacket : IPacket<QuestUpdatePacket>
{
    /// <summary>
    /// Tag and kind take 2, and the 42-byte board body comes after them; a quest row is 23, a
    /// village 11 and flags 8, so 44 covers every kind.
    /// </summary>
    public const int MaxSize = 1 + 1 + BoardEntry.MaxSize;   // the board delta is the widest

    public QuestUpdateKind Kind;
    public QuestRowEntry Quest;
    public VillageRowEntry Village;
    public ulong Flags;
    public BoardEntry Board;

    public static PacketType Type => PacketType.QuestUpdate;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.QuestUpdate);
        w.U8((byte)Kind);
        switch (Kind)
        {
            case QuestUpdateKind.Quest: Quest.Write(ref w); break;
            case QuestUpdateKind.Village: Village.Write(ref w); break;
            case QuestUpdateKind.Flags: w.U64(Flags); break;
            case QuestUpdateKind.Board: Board.Write(ref w); break;
            // An unknown kind throws before any body is written.
            default: throw new ArgumentOutOfRangeException(nameof(Kind));
        }
        return w.Position;
    }

    public static QuestUpdatePacket Read(ref WireReader r)
    {
        var packet = new QuestUpdatePacket { Kind = (QuestUpdateKind)r.U8() };
        switch (packet.Kind)
        {
            case QuestUpdateKind.Quest: packet.Quest = QuestRowEntry.Read(ref r); break;
            case QuestUpdateKind.Village: packet.Village = VillageRowEntry.Read(ref r); break;
            case QuestUpdateKind.Flags: packet.Flags = r.U64(); break;
            case QuestUpdateKind.Board: packet.Board = BoardEntry.Read(ref r); break;
            // An unknown kind read from the wire is refused rather than leaving every body empty.
            default: throw new FormatException("quest update kind");
        }
        r.End("quest update");
        return packet;
    }
}

public struct QuestSnapshotPacket : IPacket<QuestSnapshotPacket>
{
    public const int MaxQuests = 64;
    public const int MaxVillages = 8;
    /// <summary>
    /// Tag and 8 flag bytes, then each list's count byte and full rows: 9 + 1 + 64 × 23 + 1 + 8 ×
    /// 11 = 1571.
    /// </summary>
    public const int MaxSize = 1 + 8
        + 1 + MaxQuests * QuestRowEntry.MaxSize
        + 1 + MaxVillages * VillageRowEntry.Size;

    public ulong Flags;
    public QuestRowEntry[] Quests;
    public VillageRowEntry[] Villages;

    public static PacketType Type => PacketType.QuestSnapshot;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.QuestSnapshot);
        w.U64(Flags);
        // Null lists are written as empty; quests come before villages, and Read takes them in
        // that order.
        w.List<QuestRowEntry>(Quests ?? Array.Empty<QuestRowEntry>(), MaxQuests);
        w.List<VillageRowEntry>(Villages ?? Array.Empty<VillageRowEntry>(), MaxVillages);
        return w.Position;
    }

    public static QuestSnapshotPacket Read(ref WireReader r)
    {
        var packet = new QuestSnapshotPacket { Flags = r.U64() };
        packet.Quests = r.List<QuestRowEntry>(MaxQuests, "quest rows");
        packet.Villages = r.List<VillageRowEntry>(MaxVillages, "village rows");
        r.End("quest snapshot");
        return packet;
    }
}
