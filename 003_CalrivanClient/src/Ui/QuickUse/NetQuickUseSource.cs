using System;
using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Client.Ui.Inventory;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.QuickUse;

/// <summary>
/// The played session's quick-use table: every food the bag holds, one entry per kind in bag
/// order, re-read against the bag on every call. A use arms the eat edge on the first slot
/// holding that food; the server judges it, so nothing here counts down ahead of the answer.
/// </summary>
public sealed class NetQuickUseSource : IQuickUseSource
{
    private readonly Func<GameClient?> _client;
    private readonly ItemCatalog _items;
    private int _bagUpdates = -1;

    public NetQuickUseSource(Func<GameClient?> client, ItemCatalog? items = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _items = items ?? ItemCatalog.Shipped;
    }

    public event Action? Changed;

    private GameClient? Live => _client() is { Welcomed: true } c ? c : null;

    public IReadOnlyList<QuickUseEntry> Ring(string ringId)
    {
        var ring = new List<QuickUseEntry>();
        if (ringId != IQuickUseSource.RootRing || Live is not { } c) return ring;
        var seen = new HashSet<uint>();
        foreach (var e in c.OwnBag)
            if (e.Def != 0 && c.FoodDefs.Of(e.Def) is not null && seen.Add(e.Def)
                && Entry(_items.IdOf(e.Def)) is { } entry)
                ring.Add(entry);
        return ring;
    }

    /// <summary>A food by its item id, with the count the bag holds; null for anything else.</summary>
    public QuickUseEntry? Entry(string id)
    {
        uint def = ContentId.Hash(id);
        if (Live is not { } c || c.FoodDefs.Of(def) is null) return null;
        int count = 0;
        foreach (var e in c.OwnBag)
            if (e.Def == def) count += e.Count;
        return new QuickUseEntry(id, _items.NameKeyOf(def), "", count);
    }

    public bool Use(string id)
    {
        uint def = ContentId.Hash(id);
        if (Live is not { } c || c.FoodDefs.Of(def) is null) return false;
        for (int i = 0; i < c.OwnBag.Length; i++)
            if (c.OwnBag[i].Def == def && c.OwnBag[i].Count > 0) return c.RequestEat(i);
        return false;
    }

    /// <summary>Raises <see cref="Changed"/> when the bag moved since the last poll.</summary>
    public void Poll()
    {
        int updates = _client()?.BagUpdates ?? -1;
        if (updates == _bagUpdates) return;
        _bagUpdates = updates;
        Changed?.Invoke();
    }
}
