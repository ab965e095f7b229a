/*
 * An in-memory bank source: a fixed 24-slot bag array and a vault array, with three seeded bag
 * stacks. Deposit, Withdraw, BuySlots and Close edit those arrays or counters and then go through
 * Done. Done runs Rebuild, which copies the arrays into the Bag and Vault lists, and then raises
 * Changed. Checks that fail raise Rejected with a "reject."-prefixed code. Coins and Bought are
 * kept locally and checked against the catalog's prices.
 */
using System;
using System.Collections.Generic;
using Calrivan.Client.Ui.Inventory;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Bank.Model;

public sealed class FakeBankSource : IBankSource
{
    public const int BagSlots = 24;

    /// <summary>
    /// The arrays hold the state; the lists below are what callers read, refreshed only by Rebuild.
    /// </summary>
    private readonly BankStack[] _bagSlots = new BankStack[BagSlots];
    private readonly List<BankStack> _bag = [];
    private readonly List<BankStack> _vault = [];
    private readonly BankCatalog _catalog;
    private readonly ItemCatalog _items;
    /// <summary>
    /// Sized from MaxCapacity, the capacity once every expansion is bought; the loops and checks
    /// below touch only the first Capacity entries.
    /// </summary>
    private BankStack[] _vaultSlots;
    private bool _open;
    private long _nextItemId = 9500;

    public FakeBankSource(BankCatalog catalog, ItemCatalog? items = null, long coins = 1240)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _items = items ?? ItemCatalog.Shipped;
        _vaultSlots = new BankStack[_catalog.MaxCapacity];
        // Each slot gets an empty stack carrying its own index, since a default BankStack would
        // report slot 0.
        for (var i = 0; i < BagSlots; i++)
        {
            _bagSlots[i] = new BankStack(i, 0, 0, 0, 0);
        }

        for (var i = 0; i < _vaultSlots.Length; i++)
        {
            _vaultSlots[i] = new BankStack(i, 0, 0, 0, 0);
        }

        Coins = coins;
        // Only the count-1 hood gets an item id, and a nonzero id keeps a stack from ever merging
        // in the vault.
        Put(0, "tardale:rootwolf_pelt", 37);
        Put(1, "tardale:salt", 3);
        Put(2, "base:head_hood", 1);
        // Without a bank def there is no bank to open.
        _open = _catalog.Def is not null;
        Rebuild();
    }

    public bool IsOpen => _open;
    /// <summary>
    /// Zero while closed, so Rebuild then exposes an empty vault and Withdraw turns down every
    /// slot.
    /// </summary>
    public int Capacity => _open && _catalog.Def is { } d ? d.Capacity(Bought) : 0;
    public int Bought { get; private set; }
    public long Coins { get; private set; }
    public IReadOnlyList<BankStack> Bag => _bag;
    public IReadOnlyList<BankStack> Vault => _vault;
    public int Closes { get; private set; }

    public event Action? Changed;
    public event Action<string>? Rejected;

    public void SetCoins(long coins)
    {
        Coins = coins;
        Done();
    }

    public bool Deposit(int bagSlot)
    {
        if (!_open || bagSlot < 0 || bagSlot >= BagSlots || _bagSlots[bagSlot].IsEmpty)
        {
            return false;
        }

        var source = _bagSlots[bagSlot];
        if (!Fits(source))
        {
            return Refuse("bank.full");
        }

        // The bag slot is emptied but keeps its index, so the bag stays one stack per slot.
        _bagSlots[bagSlot] = new BankStack(bagSlot, 0, 0, 0, 0);
        Store(source);
        return Done();
    }

    public bool Withdraw(int vaultSlot)
    {
        // The bound is the bought capacity, not the array length, so slots beyond the current
        // expansion cannot be withdrawn.
        if (!_open || vaultSlot < 0 || vaultSlot >= Capacity || _vaultSlots[vaultSlot].IsEmpty)
        {
            return false;
        }

        // The whole stack moves into the first empty bag slot with its item id, count and wear;
        // only Slot is rewritten.
        var freeBag = Array.FindIndex(_bagSlots, b => b.IsEmpty);
        if (freeBag < 0)
        {
            return Refuse("inventory.bag-full");
        }

        _bagSlots[freeBag] = _vaultSlots[vaultSlot] with { Slot = freeBag };
        _vaultSlots[vaultSlot] = new BankStack(vaultSlot, 0, 0, 0, 0);
        return Done();
    }

    public bool BuySlots()
    {
        if (!_open)
        {
            return false;
        }

        var price = _catalog.NextPrice(Bought);
        if (price == BankCatalog.NoExpansion)
        {
            return Refuse("bank.no-expansion");
        }

        if (price > Coins)
        {
            return Refuse("wallet.overdraw");
        }

        // With 1240 coins and a price of 500, Coins becomes 740 and Bought 1, which raises
        // Capacity and moves NextPrice to the following entry.
        Coins -= price;
        Bought++;
        return Done();
    }

    public void Close()
    {
        if (!_open)
        {
            return;
        }

        _open = false;
        Closes++;
        Done();
    }

    public void Poll()
    {
    }

    private int StackMax(uint def) => _items.TryGet(def, out var d) ? Math.Max(1, d.StackMax) : 1;

    /// <summary>
    /// Only stacks without an item id merge, and only into a same-def vault stack below its stack
    /// limit.
    /// </summary>
    private bool Merges(BankStack v, BankStack s) => s.ItemId == 0 && v.ItemId == 0 && v.Def == s.Def && v.Count < StackMax(s.Def);

    /// <summary>
    /// Any empty slot within Capacity is enough, since Store can place the whole remainder there.
    /// Otherwise spare room in mergeable stacks must cover the count: with a limit of 20, a full
    /// vault of 15 and 18 salt, depositing 6 gives 6-5-2 = -1, so it fits.
    /// </summary>
    private bool Fits(BankStack s)
    {
        var remaining = s.Count;
        for (var i = 0; i < Capacity; i++)
        {
            var v = _vaultSlots[i];
            if (v.IsEmpty)
            {
                return true;
            }

            if (Merges(v, s))
            {
                remaining -= StackMax(s.Def) - v.Count;
            }
        }

        return remaining <= 0;
    }

    /// <summary>
    /// Tops up mergeable stacks in slot order, then puts any remainder as one stack into the first
    /// empty slot: with a limit of 20, a vault of 15 salt and an empty slot, depositing 8 gives 5
    /// to slot 0 and 3 to slot 1.
    /// </summary>
    private void Store(BankStack s)
    {
        var remaining = s.Count;
        var max = StackMax(s.Def);
        for (var i = 0; i < Capacity && remaining > 0; i++)
        {
            var v = _vaultSlots[i];
            if (v.IsEmpty || !Merges(v, s))
            {
                continue;
            }

            var move = Math.Min(remaining, max - v.Count);
            _vaultSlots[i] = v with { Count = v.Count + move };
            remaining -= move;
        }

        for (var i = 0; i < Capacity && remaining > 0; i++)
        {
            if (_vaultSlots[i].IsEmpty)
            {
                _vaultSlots[i] = s with { Slot = i, Count = remaining };
                remaining = 0;
            }
        }
    }

    /// <summary>
    /// Successful changes end here, so the exposed lists are rebuilt before listeners see Changed.
    /// </summary>
    private bool Done()
    {
        Rebuild();
        Changed?.Invoke();
        return true;
    }

    private bool Refuse(string code)
    {
        Rejected?.Invoke("reject." + code);
        return true;
    }

    private void Put(int slot, string def, int count) => _bagSlots[slot] = new BankStack(slot, ContentId.Hash(def), count, count == 1 ? _nextItemId++ : 0, 0);

    private void Rebuild()
    {
        _bag.Clear();
        _bag.AddRange(_bagSlots);
        _vault.Clear();
        // Vault exposes only the current Capacity slots, growing after each purchase and empty
        // while closed.
        for (var i = 0; i < Capacity; i++)
        {
            _vault.Add(_vaultSlots[i]);
        }
    }
}
