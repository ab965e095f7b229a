/*
 * Connects the inventory UI to a networked game client. Moves, splits, discards, gifts and
 * repair-kit uses are checked against locally cached item views, then sent to the client as
 * intents; a returned sequence of 0 means nothing was sent and becomes a reject. Nothing is
 * changed locally on send: Poll must run regularly, comparing the client's counters with the last
 * seen values. It raises Rejected for new rejects, and rebuilds the bag and equipment views when
 * the bag, gear or maker-name counters move. Equipment is addressed by UI index and translated to
 * the server's column by slot name through ServerSlot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Party;
using Calrivan.World.Ports;
using ItemSlot = Calrivan.World.Ports.ItemSlot;

namespace Calrivan.Client.Ui.Inventory;

public sealed class NetInventorySource : IInventorySource, IPolledSource, IHandoverSource, IRepairKitSource
{
    private readonly Func<GameClient?> _client;
    private readonly ItemCatalog _catalog;
    /// <summary>
    /// Bit in an entry's Flags that marks a handed-over drop.
    /// </summary>
    private const byte HandedOverFlag = 2;
    /// <summary>
    /// Sequence of the last repair-kit intent this source sent, so Poll reports only that kit's
    /// rejects.
    /// </summary>
    private ushort _kitSeq;

    public NetInventorySource(Net.NetSimHost host, ItemCatalog? catalog = null)
        : this(() => host.Client, catalog)
    {
    }

    public NetInventorySource(Func<GameClient?> client, ItemCatalog? catalog = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _catalog = catalog ?? ItemCatalog.Shipped;
    }

    /// <summary>
    /// Fixed 24-tile bag cache, filled from the client's OwnBag in Poll.
    /// </summary>
    private readonly ItemView?[] _bag = new ItemView?[24];
    private readonly ItemView?[] _equip = new ItemView?[InventoryRules.EquipSlots.Count];

    public IReadOnlyList<ItemView?> Bag => _bag;
    /// <summary>
    /// Builds a fresh dictionary on each read, pairing each authored equip slot name with the
    /// cached view at the same index.
    /// </summary>
    public IReadOnlyDictionary<string, ItemView?> Equipment =>
        InventoryRules.EquipSlots.Select((id, i) => (id, i))
            .ToDictionary(p => p.id, p => _equip[p.i], StringComparer.Ordinal);

    public event Action? Changed;
    public event Action<string>? Rejected;

    /// <summary>Ledger id at a ui slot, 0 when empty.</summary>
    public long ItemIdAt(SlotRef slot) => Entry(slot)?.ItemId ?? 0;

    public MoveResult Move(SlotRef from, SlotRef to, int count)
    {
        var c = _client();
        // Without a client that has been welcomed, the item is treated as absent and the move is
        // rejected as empty.
        var item = c != null && c.Welcomed ? Get(from) : null;
        if (item == null) return MoveResult.Reject("ui.reject.empty");
        if (from == to) return MoveResult.Accepted;
        if (!InventoryRules.Accepts(to, item)) return MoveResult.Reject("ui.reject.slot");

        // A count strictly between 0 and the stack size is a split: 3 of a stack of 10 splits,
        // while 0 or 10 moves the whole stack.
        var partial = count > 0 && count < item.Count;
        ushort seq;
        switch ((from.Container, to.Container))
        {
            case ("bag", "bag"):
                seq = partial
                    ? (Get(to) == null
                        // a split only lands on an empty tile
                        ? c!.SendItemIntent(ItemOp.Split, (byte)from.Index, (byte)to.Index, (ushort)count)
                        : (ushort)0)
                    // a plain move carries the whole stack
                    : c!.SendItemIntent(ItemOp.Move, (byte)from.Index, (byte)to.Index, 0);
                break;
            case ("bag", "equip"):
                if (partial) return MoveResult.Reject("ui.reject.split_target");
                // A target index with no server column yields seq 0, which becomes a slot reject
                // below.
                seq = ServerSlot(to) is { } eTo
                    ? c!.SendItemIntent(ItemOp.Equip, (byte)from.Index, (byte)eTo, 0)
                    : (ushort)0;
                break;
            case ("equip", "bag"):
                seq = ServerSlot(from) is { } col
                    ? c!.SendItemIntent(ItemOp.Unequip, (byte)col, (byte)to.Index, 0)
                    : (ushort)0;
                break;
            default:
                seq = 0; // equip->equip: no such container op
                break;
        }

        // Seq 0 covers unsent intents as well as a split onto an occupied tile, which is reported
        // as a split-target reject.
        return seq != 0 ? MoveResult.Accepted
            : MoveResult.Reject(partial ? "ui.reject.split_target" : "ui.reject.slot");
    }

    public MoveResult Split(SlotRef from, int count)
    {
        if (Get(from) is not { } src) return MoveResult.Reject("ui.reject.empty");
        // Only 1 to Count-1 can be split off, so a stack of 5 accepts 1 through 4.
        if (count <= 0 || count >= src.Count) return MoveResult.Reject("ui.reject.split_target");

        static MoveResult R(string k) => MoveResult.Reject(k);

        // The split goes to the first empty bag tile, then runs through Move as a partial
        // bag-to-bag transfer.
        var free = Array.IndexOf(_bag, null);
        return free < 0 ? R("ui.reject.bag_full") : Move(from, new SlotRef("bag", free), count);
    }

    public MoveResult Destroy(SlotRef slot, string itemId)
    {
        var c = _client();
        var item = c != null && c.Welcomed ? Get(slot) : null;
        if (item == null) return MoveResult.Reject("ui.reject.empty");
        // The caller's item id must still match the cached item, or the view is stale.
        if (item.Id != itemId) return MoveResult.Reject("ui.reject.stale");
        if (slot.Container != "bag") return MoveResult.Reject("ui.reject.slot");

        // The discard carries the ledger id read from the client's entry, not from the cached
        // view.
        var seq = c!.SendItemIntent(ItemOp.Discard, (byte)slot.Index, 0, 0, itemId: ItemIdAt(slot));
        return seq != 0 ? MoveResult.Accepted : MoveResult.Reject("ui.reject.empty");
    }

    public IReadOnlyList<(string, string)> GiveTargets(SlotRef slot)
    {
        var c = _client();
        if (c == null || slot.Container != "bag") return Array.Empty<(string, string)>();
        // Only a real ledger item whose trade window tick is positive can be given.
        if (Entry(slot) is not { } e || e.ItemId == 0 || e.TradeUntilTick <= 0) return Array.Empty<(string, string)>();
        // A handed-over drop is never giftable (contested loot), whatever the clock says.
        if ((e.Flags & HandedOverFlag) != 0) return Array.Empty<(string, string)>();
        var result = new List<(string, string)>();
        // Offers every online party member except the player, keyed by character id as an
        // invariant string.
        foreach (var f in c.PartyFrames())
        {
            if (f.Self || !f.Online) continue;
            result.Add((f.CharacterId.ToString(CultureInfo.InvariantCulture), f.Name));
        }

        return result;
    }

    public MoveResult Give(SlotRef slot, string toId)
    {
        var c = _client();
        if (c == null || !c.Welcomed || ItemIdAt(slot) <= 0) return MoveResult.Reject("ui.reject.empty");
        // NumberStyles.None admits only plain digits, so "42" parses but " 42" or "-1" is
        // rejected.
        if (!ulong.TryParse(toId, NumberStyles.None, CultureInfo.InvariantCulture, out var to))
            return MoveResult.Reject("ui.reject.slot");
        var seq = c.SendLootIntent(LootOp.Transfer, 0, ItemIdAt(slot), to);
        return seq != 0 ? MoveResult.Accepted : MoveResult.Reject("ui.reject.empty");
    }

    // ---- replicated state -> views ----

    private int _seenBag = -1, _seenGear = -1, _seenItemRej, _seenLootRej, _seenRepairRej;
    private GameClient? _seen;
    private int _seenNames = -1;

    public void Poll()
    {
        var c = _client();
        // Client gone: cached views and counters are wiped once and listeners told, after which
        // further polls return early.
        if (c == null)
        {
            if (_seen == null) return; // never joined: say nothing
            Array.Clear(_bag);
            Array.Clear(_equip);
            _seen = null;
            _seenBag = _seenGear = _seenNames = -1;
            _seenItemRej = _seenLootRej = _seenRepairRej = 0;
            Changed?.Invoke();
            return;
        }

        if (!ReferenceEquals(c, _seen))
        {
            // a fresh client: rejects it already counted are not replayed
            _seen = c;
            // Resetting to -1 makes the new client's counters look unseen so its views are rebuilt
            // below.
            _seenBag = _seenGear = _seenNames = -1;
            _seenItemRej = c.ItemRejects;
            _seenLootRej = c.LootRejects;
            _seenRepairRej = c.RepairRejects;
        }

        // Each counter change reports only the latest reject code, so several rejects between
        // polls give a single message.
        if (c.ItemRejects != _seenItemRej)
        {
            _seenItemRej = c.ItemRejects;
            Rejected?.Invoke("reject." + c.LastItemReject.Code);
        }

        if (c.RepairRejects != _seenRepairRej)
        {
            // repair speaks through its own sync; only OUR last kit counts
            _seenRepairRej = c.RepairRejects;
            if (_kitSeq != 0 && c.LastRepairReject.Seq == _kitSeq)
                Rejected?.Invoke("reject." + c.LastRepairReject.Code);
        }

        if (c.LootRejects != _seenLootRej)
        {
            _seenLootRej = c.LootRejects;
            Rejected?.Invoke("reject." + c.LastLootReject.Code);
        }

        // The maker-name counter is included because ViewOf fills in maker names only once they
        // arrive.
        if (c.BagUpdates == _seenBag && c.GearUpdates == _seenGear && c.MakerNamesReceived == _seenNames) return;

        _seenBag = c.BagUpdates;
        _seenGear = c.GearUpdates;
        _seenNames = c.MakerNamesReceived;
        for (var i = 0; i < _bag.Length; i++) _bag[i] = ViewOf(c.OwnBag[i]);
        // An equip index whose name has no server column stays empty.
        for (var i = 0; i < _equip.Length; i++)
            _equip[i] = ServerSlot(new SlotRef("equip", i)) is { } s ? ViewOf(c.OwnGear[(int)s]) : null;
        Changed?.Invoke();
    }

    private ItemView? ViewOf(ItemSlotEntry e)
    {
        // Def 0 marks an empty server slot.
        if (e.Def == 0) return null;
        var view = _catalog.View(e.Def, e.Count);
        // grade, property and maker come from the server on the slot
        int max = _catalog.TryGet(e.Def, out var def) ? def.MaxDurability : 0;
        // Durability is max minus wear, floored at 0: max 100 with wear 30 gives 70, wear 120
        // gives 0.
        if (max > 0) view = view with { MaxDurability = max, Durability = Math.Max(0, max - e.Wear) };
        view = _catalog.Piece(view, e.Def, e.Grade, e.Property, e.MakerId);
        // The maker's name arrives separately; until it lands the view carries none.
        if (e.MakerId != 0 && _client() is { } nc && nc.MakerNameOf(e.MakerId) is { Length: > 0 } maker)
            view = view with { MakerName = maker };
        if (def is null || def.RuneSlots <= 0 || _client() is not { } rc) return view;
        // At most three rune slots are shown: a definition with 5 opens 3.
        var open = Math.Min(def.RuneSlots, 3);
        var runes = new ItemRune[open];
        for (var r = 0; r < open; r++)
        {
            var f = rc.RuneDefs.Of(e.Rune(r));
            // A rune id with no known definition leaves that slot at its default value.
            runes[r] = f is null ? default : new ItemRune(ItemDef.DefaultKey(f.Id), f.FocusCost);
        }
        return view with { RuneSlots = open, Runes = runes };
    }

    // ---- kit repair ----

    public bool IsRepairKit(SlotRef slot)
        => slot.Container == "bag" && Get(slot) is { } item && item.Id == "base:repair_kit";

    public MoveResult UseRepairKit(SlotRef slot)
    {
        var c = _client();
        if (c == null || !c.Welcomed || !IsRepairKit(slot)) return MoveResult.Reject("ui.reject.empty");
        var seq = c.SendUseRepairKit((byte)slot.Index);
        if (seq == 0) return MoveResult.Reject("ui.reject.empty");
        // Stored only after a successful send, so Poll can match a later repair reject to this
        // kit.
        _kitSeq = seq;
        return MoveResult.Accepted;
    }

    // ---- mapping ----

    private ItemView? Get(SlotRef slot) => slot.Container switch
    {
        "bag" when slot.Index >= 0 && slot.Index < _bag.Length => _bag[slot.Index],
        "equip" when slot.Index >= 0 && slot.Index < _equip.Length => _equip[slot.Index],
        _ => null
    };

    private ItemSlotEntry? Entry(SlotRef slot)
    {
        var c = _client();
        if (c == null) return null;
        // Bag entries come straight from the client's replicated array; anything else goes through
        // the equip name mapping, which yields null for unknown containers.
        if (slot.Container == "bag" && slot.Index >= 0 && slot.Index < c.OwnBag.Length)
            return c.OwnBag[slot.Index];
        return ServerSlot(slot) is { } s ? c.OwnGear[(int)s] : null;
    }

    /// <summary>The authored equip index the SERVER addresses, mapped by name (a UI bug must not be able
    /// to mean a different wire column).</summary>
    private static ItemSlot? ServerSlot(SlotRef slot)
        => slot.Container == "equip" && slot.Index >= 0 && slot.Index < InventoryRules.EquipSlots.Count
            ? ItemCatalog.SlotOf(InventoryRules.EquipSlots[slot.Index])
            : null;
}
