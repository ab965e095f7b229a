using System;
using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Bank.Model;

/// A bank source reading a live <see cref="GameClient"/>'s bank and own-bag mirrors. There is no
/// callback to subscribe to: the caller's own tick (<see cref="Poll"/>) notices the mirrors moved and
/// rebuilds. Every action is sent to the server as a bank intent packet.
public sealed partial class NetBankSource : IBankSource
{
    /// <summary>
    /// Read on every use, so Poll notices when the client is swapped or lost.
    /// </summary>
    private readonly Func<GameClient?> _client;
    private GameClient? _seen;

    // The last-rebuilt values — what Vault/Bag/Coins/etc expose between rebuilds, and what Poll
    // compares the client's own getters against.
    private BankContentsPacket? _packet;
    /// <summary>
    /// Set by a local Close; cleared when a different packet arrives or the client changes.
    /// </summary>
    private bool _closedHere;
    private int _rejects;
    private uint _coins;
    private readonly List<BankStack> _bag = [];
    private readonly List<BankStack> _vault = [];
    private int _bagUpdates = -1;

    public NetBankSource(Func<GameClient?> client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>Open while a bank packet is held that no local Close has masked.</summary>
    public bool IsOpen => _packet is not null && !_closedHere;

    /// <summary>
    /// Read from the last accepted packet; 0 while closed.
    /// </summary>
    public uint Npc => IsOpen ? _packet!.Value.Npc : 0;
    public int Capacity => IsOpen ? _packet!.Value.Capacity : 0;
    public int Bought => IsOpen ? _packet!.Value.Bought : 0;
    public long Coins => _coins;
    public IReadOnlyList<BankStack> Bag => _bag;
    public IReadOnlyList<BankStack> Vault => _vault;
    public event Action? Changed;
    public event Action<string>? Rejected;

    public bool Deposit(int bagSlot)
    {
        // Bounds come from the live bag mirror, not the rebuilt _bag.
        if (!IsOpen || _client() is not { } c || bagSlot < 0 || bagSlot >= c.OwnBag.Length)
        {
            return false;
        }

        var bag = c.OwnBag[bagSlot];
        // A send result of 0 counts as failure.
        return bag.Def != 0 && c.SendBankIntent(BankOp.Deposit, Npc, (byte)bagSlot, bag.Def, bag.ItemId) != 0;
    }

    public bool Withdraw(int vaultSlot)
    {
        // Bounds come from the last rebuilt vault, which can trail the server by a poll.
        if (!IsOpen || _client() is not { } c || vaultSlot < 0 || vaultSlot >= _vault.Count)
        {
            return false;
        }

        var stack = _vault[vaultSlot];
        return !stack.IsEmpty && c.SendBankIntent(BankOp.Withdraw, Npc, (byte)vaultSlot, stack.Def, stack.ItemId) != 0;
    }

    /// <summary>
    /// The current Bought count is sent as the expansion index.
    /// </summary>
    public bool BuySlots() => IsOpen && _client() is { } c && c.SendBankIntent(BankOp.Expand, Npc, (byte)Bought, 0, 0) != 0;

    public void Close()
    {
        // No-op when already closed. `_closedHere` masks the still-stale packet until the server's
        // next update arrives.
        if (!IsOpen)
        {
            return;
        }

        // With no client only the local close happens.
        _client()?.SendBankIntent(BankOp.Close, Npc, 0, 0, 0);
        _closedHere = true;
        // Rebuilt at once so Vault empties on this tick rather than after the server's reply.
        Rebuild(_client());
        Changed?.Invoke();
    }

    /// Re-reads the client's mirrors (new client, new packet, more rejects, bag or coins moved) and
    /// rebuilds if anything actually changed — the caller's own tick calls this every frame.
    public void Poll()
    {
        var c = _client();
        var changed = false;
        // A new or lost client drops all state for the old one; its current reject count becomes
        // the baseline so earlier rejects are not replayed.
        if (!ReferenceEquals(c, _seen))
        {
            _seen = c;
            _packet = null;
            _closedHere = false;
            _rejects = c?.BankRejects ?? 0;
            _bagUpdates = -1;
            changed = true;
        }

        if (c is not null)
        {
            // Only the newest reject is raised, even if several arrived since the last poll.
            if (c.BankRejects != _rejects)
            {
                _rejects = c.BankRejects;
                Rejected?.Invoke("reject." + c.LastBankReject.Item2);
            }

            var packet = c.Bank;
            if (!SamePacket(packet, _packet))
            {
                _packet = packet;
                _closedHere = false;
                changed = true;
            }

            // Either counter moving forces a rebuild of the bag and coins.
            if (c.BagUpdates != _bagUpdates || c.Coins != _coins)
            {
                _bagUpdates = c.BagUpdates;
                _coins = c.Coins;
                changed = true;
            }
        }
        else if (_coins != 0)
        {
            _coins = 0;
            changed = true;
        }

        if (!changed)
        {
            return;
        }

        Rebuild(c);
        Changed?.Invoke();
    }

    /// <summary>
    /// Two nulls match; a null never matches a packet.
    /// </summary>
    private static bool SamePacket(BankContentsPacket? a, BankContentsPacket? b)
        => a is { } av && b is { } bv && av.Npc == bv.Npc && av.Capacity == bv.Capacity && av.Bought == bv.Bought && av.Slots == bv.Slots
            || a is null && b is null;

    private void Rebuild(GameClient? c)
    {
        _bag.Clear();
        _vault.Clear();

        // The bag is derived straight from the own-bag mirror, not from the packet.
        if (c is not null)
        {
            for (var i = 0; i < c.OwnBag.Length; i++)
            {
                // The bag is rebuilt even while the bank is closed.
                _bag.Add(StackOf(i, c.OwnBag[i]));
            }
        }

        if (!IsOpen)
        {
            return;
        }

        for (var i = 0; i < Capacity; i++)
        {
            _vault.Add(new BankStack(i, 0, 0, 0, 0));
        }

        foreach (var e in _packet!.Value.Slots ?? Array.Empty<ItemSlotEntry>())
        {
            // Entries past the current capacity are dropped.
            if (e.Slot < _vault.Count)
            {
                _vault[(int)e.Slot] = StackOf(e.Slot, e);
            }
        }
    }

    /// <summary>
    /// Def 0 becomes a fully zeroed stack, dropping any count or id.
    /// </summary>
    private static BankStack StackOf(int slot, in ItemSlotEntry e) => e.Def == 0 ? new BankStack(slot, 0, 0, 0, 0) : new BankStack(slot, e.Def, e.Count, e.ItemId, e.Wear);
}
