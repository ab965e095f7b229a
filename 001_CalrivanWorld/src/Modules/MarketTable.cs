/*
 * Keeps each market's order book and per-owner boxes of coins and item lines, plus per-entity
 * columns recording which market a character has open and through which NPC. Books sit in an array
 * parallel to Defs, which SetDefs sorts by Id, so a market's position in Defs is also its book's
 * index; lookups go from a market hash through IndexOf. Within a book, boxes are kept sorted by
 * Owner and orders by OrderId so both can be found by binary search. Export and Write serialize
 * the books (Write also adds the entity rows), and Read rebuilds both from a save, validating
 * everything it loads.
 */
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// One owner's holdings in one market: a coin total and item lines, where AddItems merges counts
/// for an item that already has a line.
/// </summary>
internal sealed class MarketBox
{
    public long Owner;
    public long Coins;
    public readonly List<MarketBoxLine> Lines = new List<MarketBoxLine>();

    public bool IsEmpty => Coins == 0 && Lines.Count == 0;

    /// <summary>
    /// Scans for a line with the same item and replaces it with the summed count; otherwise
    /// appends. Example: lines [(5,2)], AddItems(5,3) gives [(5,5)], then AddItems(7,1) gives
    /// [(5,5),(7,1)].
    /// </summary>
    public void AddItems(uint item, int count)
    {
        int i = 0;
        while (i < Lines.Count)
        {
            MarketBoxLine l = Lines[i];
            if (l.Item == item)
            {
                Lines[i] = new MarketBoxLine(item, l.Count + count);
                return;
            }
            i++;
        }

        Lines.Add(new MarketBoxLine(item, count));
    }
}

/// <summary>
/// One market's orders and boxes. Boxes must stay sorted ascending by Owner for BoxIndex, and
/// Orders ascending by OrderId for OrderIndex.
/// </summary>
internal sealed class MarketBook
{
    public bool Dirty;

    public readonly List<MarketOrder> Orders = new List<MarketOrder>();
    public readonly List<MarketBox> Boxes = new List<MarketBox>();

    /// <summary>Index of an owner's box, or the complement of its sort slot.</summary>
    public int BoxIndex(long owner)
    {
        // Binary search over Owner; on a miss lo is the insertion slot and ~lo is negative.
        // Example: owners [3,8] and owner 5 end with lo 1 and return -2, and ~(-2) is 1. An empty
        // list returns -1.
        int lo = 0;
        int hi = Boxes.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            long o = Boxes[mid].Owner;
            if (o == owner)
                return mid;
            if (o < owner)
                lo = mid + 1;
            else
                hi = mid - 1;
        }

        return ~lo;
    }

    public MarketBox Box(long owner)
    {
        int i = BoxIndex(owner);
        return i >= 0 ? Boxes[i] : null;
    }

    /// <summary>
    /// Inserting at ~i, the slot BoxIndex reported, keeps Boxes sorted.
    /// </summary>
    public MarketBox EnsureBox(long owner)
    {
        int i = BoxIndex(owner);
        if (i >= 0)
            return Boxes[i];
        MarketBox b = new MarketBox { Owner = owner };
        Boxes.Insert(~i, b);
        return b;
    }

    /// <summary>
    /// Removes the box only when it exists and holds no coins and no lines.
    /// </summary>
    public void DropIfEmpty(long owner)
    {
        int i = BoxIndex(owner);
        if (i >= 0 && Boxes[i].IsEmpty)
            Boxes.RemoveAt(i);
    }

    /// <summary>Index of an order, or -1.</summary>
    public int OrderIndex(long orderId)
    {
        // Same binary search as BoxIndex, but a miss gives -1 with no insertion slot.
        int lo = 0;
        int hi = Orders.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            long o = Orders[mid].OrderId;
            if (o == orderId)
                return mid;
            if (o < orderId)
                lo = mid + 1;
            else
                hi = mid - 1;
        }

        return -1;
    }

    /// <summary>
    /// Linear count, since Orders is sorted by id, not by owner.
    /// </summary>
    public int OpenOrdersOf(long owner)
    {
        int n = 0;
        foreach (MarketOrder o in Orders)
            if (o.Owner == owner)
                n++;
        return n;
    }
}

internal sealed class MarketTable : IMarketView
{
    /// <summary>
    /// Written first by Export and accepted by Read from 1 up to this value.
    /// </summary>
    public const int SaveVersion = 1;

    public MarketDef[] Defs = Array.Empty<MarketDef>();
    public MarketBook[] Books = Array.Empty<MarketBook>();
    /// <summary>
    /// Starts at 1; ReadBooks rejects a saved value below 1 and any loaded order id at or above it.
    /// </summary>
    public long NextOrderId = 1;

    /// <summary>
    /// One past the highest live row; a row is live when its Gen entry is nonzero.
    /// </summary>
    public int Slots;
    public uint[] Gen = Array.Empty<uint>();
    public int[] Player = Array.Empty<int>();
    public EntityId[] OpenNpc = Array.Empty<EntityId>();
    /// <summary>
    /// Stores the market's Defs index plus one, so 0 means no market open.
    /// </summary>
    public int[] OpenMarketCol = Array.Empty<int>();
    public readonly List<SimEvent> Journal = new List<SimEvent>();

    /// <summary>
    /// Copies the defs and sorts them by ordinal Id so positions do not depend on how DefDb lists
    /// them. All books are replaced with empty ones, so existing orders and boxes are discarded.
    /// </summary>
    public void SetDefs(DefDb defs)
    {
        IReadOnlyList<MarketDef> all = defs.All<MarketDef>("market");
        Defs = new MarketDef[all.Count];
        for (int i = 0; i < all.Count; i++)
            Defs[i] = all[i];

        Array.Sort(Defs, (a, b) => string.CompareOrdinal(a.Id, b.Id));

        Books = new MarketBook[Defs.Length];
        for (int i = 0; i < Books.Length; i++)
            Books[i] = new MarketBook();
    }

    /// <summary>
    /// Linear search by Hash; -1 when no def matches.
    /// </summary>
    public int IndexOf(uint market)
    {
        for (int i = 0; i < Defs.Length; i++)
            if (Defs[i].Hash == market)
                return i;
        return -1;
    }

    public bool AnyOrders()
    {
        foreach (MarketBook b in Books)
            if (b.Orders.Count > 0 || b.Boxes.Count > 0)
                return true;
        return false;
    }

    public MarketDef Def(uint market)
    {
        int i = IndexOf(market);
        return i >= 0 ? Defs[i] : null;
    }

    public bool OpenMarket(EntityId character, out EntityId npc, out MarketDef market)
    {
        int i = (int)character.Index;
        // The generation check stops an id for a reused slot from reading another entity's open
        // market.
        if (Has(i, character.Generation) && OpenMarketCol[i] != 0)
        {
            npc = OpenNpc[i];
            market = Defs[OpenMarketCol[i] - 1];
            return true;
        }

        npc = EntityId.None;
        market = null;
        return false;
    }

    public int OrderCount(uint market)
    {
        int i = IndexOf(market);
        return i >= 0 ? Books[i].Orders.Count : 0;
    }

    public MarketOrder OrderAt(uint market, int index)
    {
        int i = IndexOf(market);
        // The uint casts reject negative and too-large indexes in one compare; a miss returns the
        // default order.
        return i >= 0 && (uint)index < (uint)Books[i].Orders.Count
            ? Books[i].Orders[index]
            : default;
    }

    public long BoxCoins(uint market, long owner)
    {
        int i = IndexOf(market);
        if (i < 0)
            return 0;
        MarketBox b = Books[i].Box(owner);
        return b == null ? 0 : b.Coins;
    }

    public int BoxLineCount(uint market, long owner)
    {
        int i = IndexOf(market);
        if (i < 0)
            return 0;
        MarketBox b = Books[i].Box(owner);
        return b == null ? 0 : b.Lines.Count;
    }

    public MarketBoxLine BoxLineAt(uint market, long owner, int index)
    {
        int i = IndexOf(market);
        MarketBox b = i >= 0 ? Books[i].Box(owner) : null;
        return b == null || (uint)index >= (uint)b.Lines.Count ? default : b.Lines[index];
    }

    /// <summary>
    /// The version goes first, then the books with order ticks stored relative to tick.
    /// </summary>
    public byte[] Export(long tick)
    {
        var data = new SimWriter(256);
        data.WriteInt32(SaveVersion);
        WriteBooks(data, tick);
        return data.ToArray();
    }

    /// <summary>
    /// Generation 0 marks an empty row and never matches; the uint cast also rejects negative i.
    /// </summary>
    public bool Has(int i, uint generation) =>
        generation != 0 && (uint)i < (uint)Slots && Gen[i] == generation;

    /// <summary>
    /// A live row only updates Player, and only when player is nonzero. A new row grows all four
    /// columns to the same capacity and resets the open-market fields.
    /// </summary>
    public int Ensure(EntityId e, int player)
    {
        int i = (int)e.Index;
        if (Has(i, e.Generation))
        {
            if (player != 0)
                Player[i] = player;
            return i;
        }

        if (i >= Gen.Length)
        {
            int n = EntityColumns.GrownCapacity(Gen.Length, i);
            EntityColumns.Grow(ref Gen, n);
            EntityColumns.Grow(ref Player, n);
            EntityColumns.Grow(ref OpenNpc, n);
            EntityColumns.Grow(ref OpenMarketCol, n);
        }

        Gen[i] = e.Generation;
        Player[i] = player;
        OpenNpc[i] = EntityId.None;
        OpenMarketCol[i] = 0;
        if (i >= Slots)
            Slots = i + 1;
        return i;
    }

    /// <summary>
    /// After clearing, Slots shrinks past trailing empty rows. Example: Gen [1,0,2] with Slots 3,
    /// Remove(2) leaves Slots 1.
    /// </summary>
    public void Remove(int i)
    {
        Gen[i] = 0;
        Player[i] = 0;
        OpenNpc[i] = EntityId.None;
        OpenMarketCol[i] = 0;
        while (Slots > 0 && Gen[Slots - 1] == 0)
            Slots--;
    }

    public void Close(int i)
    {
        // The event reads Player and OpenNpc before they are cleared, so the order of these steps
        // matters.
        Journal.Add(new MarketClosedEvent(Player[i], OpenNpc[i]));
        OpenNpc[i] = EntityId.None;
        OpenMarketCol[i] = 0;
    }

    /// <summary>
    /// For each def in Defs order: hash, orders, then boxes with their lines. ReadBooks reads the
    /// same layout.
    /// </summary>
    private void WriteBooks(SimWriter w, long tickBase)
    {
        w.WriteInt64(NextOrderId);
        w.WriteInt32(Defs.Length);
        for (int i = 0; i < Defs.Length; i++)
        {
            w.WriteUInt32(Defs[i].Hash);
            MarketBook b = Books[i];
            w.WriteInt32(b.Orders.Count);
            foreach (MarketOrder o in b.Orders)
            {
                w.WriteInt64(o.OrderId);
                w.WriteByte((byte)o.Side);
                w.WriteUInt32(o.Item);
                w.WriteInt64(o.Price);
                w.WriteInt32(o.Qty);
                w.WriteInt32(o.Filled);
                w.WriteInt64(o.Owner);
                // Ticks are stored relative to tickBase; ReadBooks adds its own tickBase back.
                w.WriteInt64(o.PlacedTick - tickBase);
                w.WriteInt64(o.ExpiresTick - tickBase);
            }

            w.WriteInt32(b.Boxes.Count);
            foreach (MarketBox bx in b.Boxes)
            {
                w.WriteInt64(bx.Owner);
                w.WriteInt64(bx.Coins);
                w.WriteInt32(bx.Lines.Count);
                foreach (MarketBoxLine l in bx.Lines)
                {
                    w.WriteUInt32(l.Item);
                    w.WriteInt32(l.Count);
                }
            }
        }
    }

    /// <summary>
    /// Every ID, remaining quantity, box and coin total is checked.
    /// </summary>
    public (long, MarketBook[]) ReadBooks(ref SimReader r, long tickBase)
    {
        // Loads into new books and returns them with the next id, so the caller's state is
        // untouched if a SimFormatException is thrown partway.
        long nextOrder = r.ReadInt64();
        if (nextOrder < 1)
            throw new SimFormatException("market save: bad next order id");
        int marketCount = r.ReadInt32();
        if (marketCount < 0 || marketCount > 1000)
            throw new SimFormatException("market save: bad market count");

        // Sized from the current Defs; saved markets are matched by hash, so markets missing from
        // the save keep empty books.
        MarketBook[] books = new MarketBook[Defs.Length];
        for (int i = 0; i < books.Length; i++)
            books[i] = new MarketBook();

        for (int m = 0; m < marketCount; m++)
        {
            int col = IndexOf(r.ReadUInt32());
            if (col < 0)
                throw new SimFormatException("market save: a market whose def is gone");
            MarketBook b = books[col];
            if (b.Orders.Count > 0 || b.Boxes.Count > 0)
                throw new SimFormatException("market save: a market twice");

            int orderCount = r.ReadInt32();
            if (orderCount < 0 || orderCount > 4096)
                throw new SimFormatException("market save: bad order count");
            long lastOrder = 0;
            for (int i = 0; i < orderCount; i++)
            {
                MarketOrder o = new MarketOrder(
                    r.ReadInt64(), (MarketSide)r.ReadByte(), r.ReadUInt32(),
                    r.ReadInt64(), r.ReadInt32(), r.ReadInt32(), r.ReadInt64(),
                    r.ReadInt64() + tickBase, r.ReadInt64() + tickBase);
                // Ids must rise strictly and stay below nextOrder, which keeps OrderIndex's binary
                // search valid.
                if (o.OrderId <= lastOrder || o.OrderId >= nextOrder)
                    throw new SimFormatException("market save: orders out of order");

                // Filled must be below Qty, so a fully filled order is rejected rather than
                // loaded.
                if (o.Side != MarketSide.Buy && o.Side != MarketSide.Sell
                    || o.Price is < 1 or > 10_000_000 || o.Qty is < 1 or > 9999
                    || o.Filled < 0 || o.Filled >= o.Qty || o.Owner == 0)
                    throw new SimFormatException("market save: an order out of range");

                lastOrder = o.OrderId;
                b.Orders.Add(o);
            }

            int boxCount = r.ReadInt32();
            if (boxCount < 0)
                throw new SimFormatException("market save: negative box count");
            // Starting at long.MinValue lets any first owner pass; after that owners must rise
            // strictly, which keeps BoxIndex valid.
            long lastBox = long.MinValue;
            for (int i = 0; i < boxCount; i++)
            {
                MarketBox bx = new MarketBox { Owner = r.ReadInt64(), Coins = r.ReadInt64() };
                if (bx.Owner <= lastBox || bx.Owner == 0 || bx.Coins < 0)
                    throw new SimFormatException("market save: boxes out of order");
                lastBox = bx.Owner;

                int lines = r.ReadInt32();
                // A box may hold 0 to 52 lines, each with a count of at least 1.
                if (lines < 0 || lines > 52)
                    throw new SimFormatException("market save: bad box line count");
                for (int j = 0; j < lines; j++)
                {
                    MarketBoxLine l = new MarketBoxLine(r.ReadUInt32(), r.ReadInt32());
                    if (l.Count < 1)
                        throw new SimFormatException("market save: an empty box line");
                    bx.Lines.Add(l);
                }

                b.Boxes.Add(bx);
            }
        }

        return (nextOrder, books);
    }

    /// <summary>
    /// Books are written with tickBase 0, so ticks stay absolute. Then the live-row count and each
    /// row follow, in slot order.
    /// </summary>
    public void Write(SimWriter w)
    {
        WriteBooks(w, 0);

        int n = 0;
        for (int i = 0; i < Slots; i++)
            if (Gen[i] != 0)
                n++;
        w.WriteInt32(n);
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0)
                continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            w.WriteInt32(Player[i]);
            w.WriteEntity(OpenNpc[i]);
            // Saves the market hash rather than the column, so a row still maps correctly if the
            // defs sort differently when the save is loaded.
            w.WriteUInt32(OpenMarketCol[i] == 0 ? 0 : Defs[OpenMarketCol[i] - 1].Hash);
        }
    }

    /// <summary>
    /// Rejects a version outside 1 to SaveVersion, replaces the books, then rebuilds the entity
    /// rows.
    /// </summary>
    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("market", version, 1, SaveVersion);

        var pending = ReadBooks(ref r, 0);
        NextOrderId = pending.Item1;
        Books = pending.Item2;

        // With Gen cleared and Slots at 0, Ensure treats every loaded row as new and resets its
        // fields.
        Array.Clear(Gen);
        Slots = 0;
        Journal.Clear();

        int n = r.ReadInt32();
        if (n < 0)
            throw new SimFormatException("market save: negative row count");

        int lastSlot = -1;
        for (int i = 0; i < n; i++)
        {
            int slot = r.ReadInt32();
            uint gen = r.ReadUInt32();
            // Slots must rise strictly and carry a nonzero generation, matching the order Write
            // uses.
            if (slot <= lastSlot || gen == 0)
                throw new SimFormatException("market save: rows out of order or without a generation");
            lastSlot = slot;

            int row = Ensure(new EntityId((uint)slot, gen), r.ReadInt32());
            OpenNpc[row] = r.ReadEntity();
            uint marketHash = r.ReadUInt32();
            // IndexOf returns -1 for an unknown hash, so the +1 gives 0, which the next check
            // rejects.
            OpenMarketCol[row] = marketHash == 0 ? 0 : IndexOf(marketHash) + 1;
            if (marketHash != 0 && OpenMarketCol[row] == 0)
                throw new SimFormatException("market save: an open market whose def is gone");
        }
    }
}
