/*
 * Mirrors one game client's vendor or smith session into lists the UI can show, and forwards the
 * player's actions to the client as vendor and repair intents. Poll is meant to run each frame. It
 * compares the client's reject and dialogue counters, its open vendor packet, its bag and gear
 * update counters and its coins against snapshots held here. When any of these differ, Rebuild
 * refills the stock, buyback, bag and repair lists from the catalog and the client, and then
 * Changed fires. The action methods check their arguments against the lists from the last Rebuild,
 * so any index passed in refers to those lists.
 */
using System;
using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Vendor.Model;

/// <summary>Owns the live vendor/smith session: tracks the client's open vendor packet,
/// sends intents, and rebuilds on new packets/inventory updates. Reject edge-triggers.</summary>
public sealed class NetVendorSource : IVendorSource
{
    /// <summary>
    /// This is read on every call rather than stored, so Poll can notice when a reconnect hands
    /// back a different client.
    /// </summary>
    readonly Func<GameClient?> _client;
    readonly Func<long> _nowMs;
    readonly VendorCatalog _catalog;
    /// <summary>
    /// Last seen value of the client's repair reject counter; Rejected fires whenever the client's
    /// count differs from it.
    /// </summary>
    int _repairRejects;
    GameClient? _seen;
    VendorOpenPacket? _packet;
    /// <summary>
    /// Set by Close to hide the screen locally. It makes Npc and Vendor report 0 until Poll sees a
    /// different packet or a different client.
    /// </summary>
    bool _closedHere;
    int _rejects;
    long _dialogues;
    uint _coins;
    /// <summary>
    /// Starts at -1 and is reset to -1 for each new client, so the next counter check copies the
    /// client's real counts.
    /// </summary>
    int _gearUpdates = -1;
    int _bagUpdates = -1;

    public NetVendorSource(Func<GameClient?> client, Func<long> nowMs, VendorCatalog? catalog = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        _catalog = catalog ?? VendorCatalog.Shipped;
    }

    public event Action? Changed;
    public event Action<string>? Rejected;

    public bool OpensOnTalk { get; set; }

    /// <summary>
    /// Reports 0 whenever the packet's Vendor is 0, so intents that use Npc never name an NPC
    /// without a vendor.
    /// </summary>
    public uint Npc => !_closedHere && _packet is { } p && p.Vendor != 0 ? p.Npc : 0u;
    public uint Vendor => !_closedHere && _packet is { } p ? p.Vendor : 0u;
    public long Coins => _coins;

    readonly List<VendorLine> _stock = [];
    public IReadOnlyList<VendorLine> Stock => _stock;
    readonly List<VendorSale> _buyback = [];
    public IReadOnlyList<VendorSale> Buyback => _buyback;
    readonly List<BagOffer> _bag = [];
    public IReadOnlyList<BagOffer> Bag => _bag;
    readonly List<RepairLine> _repairs = [];
    public IReadOnlyList<RepairLine> Repairs => _repairs;
    public int BagFree { get; private set; }

    /// <inheritdoc cref="IVendorSource.OpenAt"/>
    public bool OpenAt(uint npc)
        => _client() is { } c && c.SendVendorIntent(VendorOp.Open, npc, 0, 0, 0, 0, 0) != 0;

    /// <summary>
    /// The line index points into _stock, which skips hidden lines. The def sent is therefore the
    /// one stored in that VendorLine, not the catalog entry at the same position.
    /// </summary>
    public bool Buy(int line, int count)
        => Vendor != 0 && _client() is { } c
           && line >= 0 && line < _stock.Count && count is >= 1 and <= ushort.MaxValue
           && c.SendVendorIntent(VendorOp.Buy, Npc, _stock[line].Def, (ushort)count, 0, 0, 0) != 0;

    public bool Sell(int slot, int count)
    {
        // Casting to uint makes a negative slot wrap to a huge value, so one comparison rejects
        // both negative and too-large slots.
        if (Vendor == 0 || _client() is not { } c
            || (uint)slot >= (uint)c.OwnBag.Length || count is < 1 or > ushort.MaxValue)
            return false;
        var e = c.OwnBag[slot];
        // Empty slots (Def 0) are refused without sending anything.
        return e.Def != 0 && c.SendVendorIntent(VendorOp.Sell, Npc, 0, (ushort)count, (byte)slot, e.ItemId, 0) != 0;
    }

    public bool BuyBack(int index)
        => Vendor != 0 && _client() is { } c && index >= 0 && index < _buyback.Count
           && c.SendVendorIntent(VendorOp.BuyBack, Npc, _buyback[index].Def, 0, 0, 0, (byte)index) != 0;

    /// <summary>
    /// A null line sends a repair-all with zeroed fields. Otherwise the location byte is 1 for worn
    /// gear and 2 for a bag slot.
    /// </summary>
    public bool Repair(RepairLine? line)
        => Vendor != 0 && _client() is { } c
           && (line == null
               ? c.SendSmithRepair(Npc, 0, 0, 0) != 0
               : c.SendSmithRepair(Npc, line.Worn ? (byte)1 : (byte)2, (byte)line.Slot, line.ItemId) != 0);

    /// <summary>Reports the tap without waiting for inventory echo; the screen hides at once.</summary>
    public void Close()
    {
        if (Vendor == 0) return;
        // With no client, nothing is sent, but the local close still applies.
        _client()?.SendVendorIntent(VendorOp.Close, Npc, 0, 0, 0, 0, 0);
        _closedHere = true;
        Changed?.Invoke();
    }

    /// <summary>Call every frame. A <b>different</b> GameClient (reconnect) resets snapshots.
    /// Lists are rebuilt on every bag/gear update or coin change.</summary>
    public void Poll()
    {
        var c = _client();
        var changed = false;
        // A switch from null to a client, or back to null, counts as a new session as well.
        if (!ReferenceEquals(c, _seen)) // new session: reset snapshots
        {
            _seen = c;
            _packet = null;
            _closedHere = false;
            // Counters are seeded from the new client so that rejects and dialogues it has already
            // counted do not raise events.
            _rejects = c?.VendorRejects ?? 0;
            _dialogues = c?.DialogueReceived ?? 0;
            _bagUpdates = -1;
            _gearUpdates = -1;
            _repairRejects = c?.RepairRejects ?? 0;
            changed = true;
        }
        if (c != null)
        {
            if (c.VendorRejects != _rejects)
            {
                _rejects = c.VendorRejects;
                Rejected?.Invoke("reject." + c.LastVendorReject.Item2);
            }

            if (c.RepairRejects != _repairRejects)
            {
                _repairRejects = c.RepairRejects;
                Rejected?.Invoke("reject." + c.LastRepairReject.Item2);
            }

            if (c.DialogueReceived != _dialogues)
            {
                _dialogues = c.DialogueReceived;
                // A dialogue opens the shop only if OpensOnTalk is set, the talking NPC's def maps
                // to a vendor and the open intent was sent. Only then is the dialogue asked to
                // close.
                if (OpensOnTalk && c.Dialogue is { } dialogue && _catalog.VendorOfNpc(dialogue.NpcDef) != 0
                    && OpenAt(dialogue.Npc))
                    c.RequestDialogueClose(_nowMs());
            }

            var vendor = c.Vendor;
            // Comparing field by field means a repeat of an unchanged packet does not undo a local
            // Close.
            if (!SamePacket(vendor, _packet))
            {
                _packet = vendor;
                _closedHere = false; // a genuinely fresh server open re-shows the screen
                changed = true;
            }

            if (c.BagUpdates != _bagUpdates || c.GearUpdates != _gearUpdates || c.Coins != _coins)
            {
                _bagUpdates = c.BagUpdates;
                _gearUpdates = c.GearUpdates;
                _coins = c.Coins;
                changed = true;
            }
        }
        else if (_coins != 0)
        {
            _coins = 0;
            changed = true;
        }

        if (!changed) return;
        Rebuild(c);
        Changed?.Invoke();
    }

    /// <summary>
    /// Two nulls count as the same packet; one null against a packet counts as different.
    /// </summary>
    static bool SamePacket(VendorOpenPacket? a, VendorOpenPacket? b)
        => a is { } x
            ? b is { } y
              && x.Vendor == y.Vendor && x.Npc == y.Npc && x.Left == y.Left && x.Buyback == y.Buyback
            : b == null;

    void Rebuild(GameClient? c)
    {
        _stock.Clear();
        _buyback.Clear();
        _bag.Clear();
        _repairs.Clear();
        BagFree = 0;
        // If the catalog lacks the vendor, stock and buyback stay empty and every bag offer gets a
        // sell price of -1.
        var vendor = _catalog.TryVendor(Vendor, out var v) ? v : null;
        if (Vendor != 0 && vendor != null && _packet is { } p)
        {
            var left = p.Left ?? [];
            // The loop stops at the shorter of the two arrays. For example, counts [MaxValue,
            // MaxValue-1, 3] give stock index 0 as unlimited, skip the hidden line, and give index
            // 1 with 3 left, because Index is taken from _stock.Count.
            for (var i = 0; i < vendor.Stock.Count && i < left.Length; i++)
                if (left[i] != ushort.MaxValue - 1) // hidden lines are OMITTED, not greyed
                    _stock.Add(new VendorLine(_stock.Count, vendor.Stock[i].Item, vendor.Stock[i].Price,
                        left[i] == ushort.MaxValue ? VendorLine.Unlimited : left[i]));
            var buy = p.Buyback ?? [];
            for (var i = 0; i < buy.Length; i++)
                _buyback.Add(new VendorSale(i, buy[i].Def, buy[i].Count, buy[i].ItemId, buy[i].Price));
        }

        // Without a client, bag, BagFree and repairs stay empty or 0.
        if (c == null) return;

        for (var slot = 0; slot < c.OwnBag.Length; slot++)
        {
            var e = c.OwnBag[slot];
            if (e.Def == 0)
            {
                BagFree++;
                continue;
            }

            var sell = vendor != null ? _catalog.SellPrice(vendor, e.Def, e.Count) : -1;
            _bag.Add(new BagOffer(slot, e.Def, e.Count, e.ItemId, sell));
        }

        // Repair lines exist only for vendors with a positive RepairBp. Gear is listed before bag
        // slots, which sets their Index order.
        if (vendor is not { RepairBp: > 0 }) return;
        for (var i = 0; i < c.OwnGear.Length; i++) AddRepair(vendor, true, i, c.OwnGear[i]);
        for (var i = 0; i < c.OwnBag.Length; i++) AddRepair(vendor, false, i, c.OwnBag[i]);
    }

    void AddRepair(VendorDef vendor, bool worn, int slot, ItemSlotEntry e)
    {
        var max = _catalog.MaxDurability(e.Def);
        // Items that are empty, have no item id, have no durability or have no wear are skipped.
        if (e.Def == 0 || e.ItemId == 0 || max <= 0 || e.Wear == 0) return;
        // For example, max 100 and wear 30 give current 70. Wear beyond max clamps to 0.
        var current = Math.Max(0, max - e.Wear);
        _repairs.Add(new RepairLine(_repairs.Count, worn, slot, e.Def, e.ItemId,
            current, max, _catalog.RepairCost(vendor, e.Def, current)));
    }
}
