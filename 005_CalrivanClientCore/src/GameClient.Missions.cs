using System.Buffers.Binary;
using Obririx.Net;
using Obririx.Net.Action;
using Obririx.Sim.Kernel;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>Managed repairs, the quest and village records the server advertises, and the
/// quest-abandon and village-board requests.</summary>
public sealed partial class GameClient
{
    // ----- managed repairs (the repair rows) --------------------------------------------------

    /// <summary>The rejections the repair intents have taken, across both verbs.</summary>
    public int RepairRejects => _repairIntent.Rejects;

    /// <summary>The seq and code of the LAST repair rejection.</summary>
    public (ushort Seq, string Code) LastRepairReject => _repairIntent.LastReject;

    /// <summary>Ask the smith at <paramref name="npc"/> for a repair (<c>0</c> before the
    /// welcome).</summary>
    public ushort SendSmithRepair(uint npc, byte target = 0, byte slot = 0, long itemId = 0)
        => SendRepair(new RepairIntentPacket { Op = RepairOp.Smith, Npc = npc, Target = target, Slot = slot, ItemId = itemId });

    /// <summary>Spend the kit at <paramref name="bagSlot"/> (<c>0</c> before the welcome).</summary>
    public ushort SendUseRepairKit(byte bagSlot)
        => SendRepair(new RepairIntentPacket { Op = RepairOp.UseKit, Slot = bagSlot });

    private ushort SendRepair(RepairIntentPacket p)
    {
        // A seq is drawn only when sending, so calls before the welcome consume none.
        if (!Welcomed) return 0;
        p.Seq = _repairIntent.Next();
        return _repairIntent.Send(p, _sendReliable);
    }

    // ----- quest board (read) + turn-in -----------------------------------------------------

    /// <summary>Our own quest rows by id, as last advertised. Read-only.</summary>
    public IReadOnlyDictionary<uint, QuestRowEntry> Quests => _quests;

    /// <summary>Village rows by village id, as advertised. Read-only.</summary>
    public IReadOnlyDictionary<uint, VillageRowEntry> Villages => _villages;

    /// <summary>The quest flag word, as last advertised.</summary>
    public ulong QuestFlags { get; private set; }

    /// <summary>How many quest advertisements have arrived.</summary>
    public long QuestReceived { get; private set; }

    /// <summary>Ask to abandon the quest at <paramref name="questIndex"/>. <c>false</c> before the
    /// welcome or for an index past 255.</summary>
    public bool RequestQuestAbandon(int questIndex, long nowMs)
    {
        // The uint cast also rejects negatives, so only 0 to 255 pass.
        if (!Welcomed || (uint)questIndex > 255u) return false;
        // One pending action is held. A later request overwrites these three fields.
        _pendActionId = 6;
        _pendActionArg = (byte)questIndex;
        _pendActionView = RenderTime(nowMs);
        return true;
    }

    /// <summary>The village board we are asking about, or <c>null</c> when none is open.</summary>
    public BoardEntry? Board { get; private set; }

    /// <summary>The client clock instant the open board's page arrived.</summary>
    public long BoardReceivedMs { get; private set; }

    /// <summary>How many board pages have been accepted from the server.</summary>
    public long BoardReceived { get; private set; }

    /// <summary>Ask to open the village board. <c>false</c> before the welcome or for a request
    /// past 31.</summary>
    public bool RequestBoard(int request, bool turnIn, long nowMs)
    {
        // The uint cast rejects negatives, so only 0 to 31 pass.
        if (!Welcomed || (uint)request > 31u) return false;
        _pendActionId = 7;
        _pendActionArg = InputActionId.BoardArg(turnIn, request);
        _pendActionView = RenderTime(nowMs);
        return true;
    }

    /// <summary>Drop the open board so a leave or walk-away costs no stale screen.</summary>
    public bool RequestBoardClose(long nowMs)
    {
        // The local close always clears the overlay, whether or not the close can be sent.
        Board = null;
        if (!Welcomed) return false;
        _pendActionId = 7;
        // An argument of 255 with action 7 is the close request.
        _pendActionArg = 255;
        _pendActionView = RenderTime(nowMs);
        return true;
    }

    private void OnQuestSnapshot(ReadOnlySpan<byte> data)
    {
        QuestReceived++;
        var packet = Packet.Read<QuestSnapshotPacket>(data);
        // A snapshot replaces both tables wholesale; rows absent from it disappear.
        _quests.Clear();
        foreach (QuestRowEntry q in packet.Quests) _quests[q.Quest] = q;
        _villages.Clear();
        foreach (VillageRowEntry v in packet.Villages) _villages[v.Village] = v;
        QuestFlags = packet.Flags;
    }

    private void OnQuestUpdate(ReadOnlySpan<byte> data, long nowMs)
    {
        QuestReceived++;
        var packet = Packet.Read<QuestUpdatePacket>(data);
        switch (packet.Kind)
        {
            case QuestUpdateKind.Quest:
                // Logged before the table changes, so it is logged even when the row is removed.
                LogQuest(in packet.Quest);
                // A None status removes the row instead of storing it.
                if (packet.Quest.Status == QuestRowEntry.StatusNone) _quests.Remove(packet.Quest.Quest);
                else _quests[packet.Quest.Quest] = packet.Quest;
                break;
            case QuestUpdateKind.Village:
                _villages[packet.Village.Village] = packet.Village;
                break;
            case QuestUpdateKind.Flags:
                QuestFlags = packet.Flags;
                break;
            case QuestUpdateKind.Board:
                BoardReceived++;
                // Board id 0 closes the board, and it still counts as a received page.
                Board = packet.Board.Board == 0 ? null : packet.Board;
                // Stamped with the client's own clock, not the wire's.
                BoardReceivedMs = nowMs;
                break;
        }
    }

    public PacketSender SendBulk { get; set; }
}
