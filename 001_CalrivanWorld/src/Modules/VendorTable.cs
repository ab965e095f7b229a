/*
 * Keeps a session's vendor state: shared per-def data and per-character slots. The per-def data
 * covers defs sorted by Id, the remaining stock per line, the next restock tick and the economy
 * switch flags. Each slot holds the bound player, the open vendor and a buyback list of up to B
 * entries. A def is addressed by its sorted index, and OpenVendorCol stores that index plus one,
 * so 0 means none. SetDefs must run before Read, which checks the save against the loaded defs.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The per-session vendor tables: the defs, the live stock, the open vendors.</summary>
internal sealed class VendorTable : IVendorView
{
    public const int SaveVersion = 2;
    private const int B = 10; // buyback length per character
    public int Slots;

    public VendorDef[] Defs = [];
    /// <summary>
    /// Indexed by def and then by stock line; lines with Limit 0 are unlimited, never restocked,
    /// and reported as -1 by Left.
    /// </summary>
    public int[][] LeftCol = [];    // the live stock per def per line
    public long[] RestockAt = [];
    /// One flag per economy switch; slot 0 is never used.
    public readonly bool[] Off = new bool[5];

    // Per character.
    public uint[] Gen = [];
    public int[] Player = [];
    public EntityId[] OpenNpc = [];
    public int[] OpenVendorCol = [];   // 0 = not vending
    /// <summary>
    /// Buyback lists are flat: character i owns cells i*B through i*B+9, with the newest at i*B.
    /// </summary>
    public ItemStack[] BuyItem = [];
    public long[] BuyPrice = [];
    public int[] BuyCount = [];

    public readonly List<SimEvent> Journal = [];

    /// Seed the defs and a full stock.
    public void SetDefs(DefDb defs)
    {
        var all = defs.All<VendorDef>("vendors");
        Defs = new VendorDef[all.Count];
        for (int i = 0; i < all.Count; i++) Defs[i] = all[i];
        // The ordinal sort gives each def the same index whatever order the files load in, which
        // the save relies on when it checks hashes index by index.
        Array.Sort(Defs, (a, b) => string.CompareOrdinal(a.Id, b.Id));   // files order deterministically
        LeftCol = new int[Defs.Length][];
        RestockAt = new long[Defs.Length];
        for (int i = 0; i < Defs.Length; i++)
        {
            LeftCol[i] = new int[Defs[i].Stock.Count];
            // With tick 0, every limited line fills to its Limit and the first restock falls due
            // at RestockTicks.
            Restock(i, 0);
        }
    }

    /// <summary>Restock: `AMOUNT-LEFT = AMOUNT-START` for every line with a limit.</summary>
    public bool Restock(int v, long tick)
    {
        // Returns true only when some line actually changed: a line with Limit 5 and 2 left goes
        // back to 5, while a full or unlimited line is skipped. The next restock is scheduled
        // either way.
        var d = Defs[v];
        bool any = false;
        for (int l = 0; l < d.Stock.Count; l++)
        {
            if (d.Stock[l].Limit == 0 || LeftCol[v][l] == d.Stock[l].Limit) continue;
            LeftCol[v][l] = d.Stock[l].Limit;
            any = true;
        }
        RestockAt[v] = tick + d.RestockTicks;
        return any;
    }

    // ---- reads --------------------------------------------------------

    public int IndexOf(uint vendor)
    {
        for (int i = 0; i < Defs.Length; i++) if (Defs[i].Hash == vendor) return i;
        return -1;
    }

    public VendorDef? Def(uint vendor) { int i = IndexOf(vendor); return i >= 0 ? Defs[i] : null; }

    public bool OpenVendor(EntityId character, out EntityId npc, out VendorDef? vendor)
    {
        int i = (int)character.Index;
        if (Has(i, character.Generation) && OpenVendorCol[i] != 0)
        {
            npc = OpenNpc[i];
            vendor = Defs[OpenVendorCol[i] - 1];
            return true;
        }
        npc = EntityId.None; vendor = null;
        return false;
    }

    /// <summary>
    /// Gives -1 for an unlimited line, and 0 for an unknown vendor or a line out of range.
    /// </summary>
    public int Left(VendorDef vendor, int line)
    {
        int v = IndexOf(vendor.Hash);
        if (v < 0 || (uint)line >= (uint)vendor.Stock.Count) return 0;
        return vendor.Stock[line].Limit == 0 ? -1 : LeftCol[v][line];
    }

    public int BuybackCount(EntityId character) => Has((int)character.Index, character.Generation) ? BuyCount[(int)character.Index] : 0;

    /// <summary>
    /// Index 0 is the newest buyback; an out-of-range index gives an empty stack and price 0.
    /// </summary>
    public ItemStack BuybackAt(EntityId character, int index, out long price)
    {
        int i = (int)character.Index;
        price = 0;
        if (!Has(i, character.Generation) || (uint)index >= (uint)BuyCount[i]) return ItemStack.Empty;
        price = BuyPrice[i * B + index];
        return BuyItem[i * B + index];
    }

    public bool SwitchedOff(EconomySwitch kind) => kind >= EconomySwitch.VendorBuy && kind <= EconomySwitch.Last
                                                   && Off[(int)kind];

    // ---- states --------------------------------------------------------

    public bool Has(int i, uint generation) => generation != 0 && (uint)i < (uint)Slots && Gen[i] == generation;

    /// <summary>
    /// On a live slot, player 0 leaves the existing binding alone; any other slot is cleared and
    /// bound afresh.
    /// </summary>
    public int Ensure(EntityId e, int player)
    {
        int i = (int)e.Index;
        if (Has(i, e.Generation))
        {
            if (player != 0) Player[i] = player;   // a re-connect re-binds the player
            return i;
        }
        if (i >= Gen.Length)
        {
            int n = EntityColumns.GrownCapacity(Gen.Length, i);
            EntityColumns.Grow(ref Gen, n);
            EntityColumns.Grow(ref Player, n);
            EntityColumns.Grow(ref OpenNpc, n);
            EntityColumns.Grow(ref OpenVendorCol, n);
            EntityColumns.Grow(ref BuyItem, n * B);
            EntityColumns.Grow(ref BuyPrice, n * B);
            EntityColumns.Grow(ref BuyCount, n);
        }
        Clear(i);
        Gen[i] = e.Generation;
        Player[i] = player;
        if (i >= Slots) Slots = i + 1;
        return i;
    }

    private void Clear(int i)
    {
        Gen[i] = 0; Player[i] = 0;
        OpenNpc[i] = EntityId.None; OpenVendorCol[i] = 0;
        Array.Clear(BuyItem, i * B, B); Array.Clear(BuyPrice, i * B, B);
        BuyCount[i] = 0;
    }

    /// <summary>
    /// Frees the slot, then trims Slots past any trailing free slots.
    /// </summary>
    public void Remove(int i)
    {
        Clear(i);
        while (Slots > 0 && Gen[Slots - 1] == 0) Slots--;
    }

    /// <summary>
    /// Shifts the list one cell toward the end and puts the new entry at the front. With 3 entries,
    /// cells 2, 1 and 0 move to 3, 2 and 1, and the count becomes 4. With 10 entries, the count
    /// stays 10 and the entry in cell 9 is overwritten.
    /// </summary>
    public void PushBuyback(int i, ItemStack item, long price)
    {
        int n = BuyCount[i] < B ? BuyCount[i] + 1 : B;   // a full buffer loses its last line
        for (int j = n - 1; j > 0; j--)
        {
            BuyItem[i * B + j] = BuyItem[i * B + j - 1];
            BuyPrice[i * B + j] = BuyPrice[i * B + j - 1];
        }
        BuyItem[i * B] = item;
        BuyPrice[i * B] = price;
        BuyCount[i] = n;
    }

    /// <summary>
    /// Callers pass an index below BuyCount. Later entries shift down one: removing index 1 of 4
    /// moves cells 2 and 3 to 1 and 2, empties cell 3 and sets the count to 3.
    /// </summary>
    public void RemoveBuyback(int i, int index)
    {
        int n = BuyCount[i];
        for (int j = index; j < n - 1; j++)
        {
            BuyItem[i * B + j] = BuyItem[i * B + j + 1];
            BuyPrice[i * B + j] = BuyPrice[i * B + j + 1];
        }
        BuyItem[i * B + n - 1] = ItemStack.Empty;
        BuyPrice[i * B + n - 1] = 0;
        BuyCount[i] = n - 1;
    }

    /// <summary>Closes the character's open vendor and journals the close.</summary>
    public void Close(int i)
    {
        // The event takes the current player and NPC before they are cleared.
        Journal.Add(new VendorClosedEvent(Player[i], OpenNpc[i]));
        OpenNpc[i] = EntityId.None;
        OpenVendorCol[i] = 0;
    }

    /// <summary>An answer the client refreshes from: every character browsing the def.</summary>
    public void Changed(int v)
    {
        // Journals one change event per live character whose open vendor is def v, compared as v+1
        // to match the column's encoding.
        for (int i = 0; i < Slots; i++)
            if (Gen[i] != 0 && OpenVendorCol[i] == v + 1)
                Journal.Add(new VendorChangedEvent(Player[i], OpenNpc[i], Defs[v].Hash));
    }

    // ---- save --------------------------------------------------------

    public void Write(SimWriter w)
    {
        for (int s = 1; s < Off.Length; s++) w.WriteBool(Off[s]);
        w.WriteInt32(Defs.Length);
        for (int v = 0; v < Defs.Length; v++)
        {
            w.WriteUInt32(Defs[v].Hash);
            w.WriteInt64(RestockAt[v]);
            w.WriteInt32(LeftCol[v].Length);
            foreach (int left in LeftCol[v]) w.WriteInt32(left);
        }
        int live = 0;
        for (int i = 0; i < Slots; i++) if (Gen[i] != 0) live++;
        w.WriteInt32(live);
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            w.WriteInt32(Player[i]);
            w.WriteEntity(OpenNpc[i]);
            // The open vendor is saved by def hash, or 0 for none, and Read maps it back through
            // IndexOf.
            w.WriteUInt32(OpenVendorCol[i] == 0 ? 0u : Defs[OpenVendorCol[i] - 1].Hash);
            w.WriteInt32(BuyCount[i]);
            for (int n = 0; n < BuyCount[i]; n++)
            {
                // Each buyback is written field by field, in the order Read passes them to the
                // ItemStack constructor, followed by its instance data and price.
                ItemStack item = BuyItem[i * B + n];
                w.WriteUInt32(item.Def);
                w.WriteUInt16(item.Count);
                w.WriteInt64(item.ItemId);
                w.WriteByte((byte)item.Flags);
                w.WriteInt64(item.TradeUntilTick);
                w.WriteUInt32(item.TradeParty);
                InventoryTable.WriteInstance(w, in item);
                w.WriteInt64(BuyPrice[i * B + n]);
            }
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("vendors", version, 2, SaveVersion);
        // Clearing Gen frees every slot so each Ensure below starts fresh; the journal is cleared
        // so a load emits no events.
        Array.Clear(Gen);
        Slots = 0;
        Journal.Clear();
        for (int s = 1; s < Off.Length; s++) Off[s] = r.ReadBool();
        int defs = r.ReadInt32();
        // Stock is restored in place, so the def count, each hash at its index, and each line
        // count must match the defs loaded by SetDefs.
        if (defs != Defs.Length) throw new SimFormatException("vendors save: the vendor defs changed");
        for (int v = 0; v < defs; v++)
        {
            if (r.ReadUInt32() != Defs[v].Hash) throw new SimFormatException("vendors save: the vendor defs changed");
            RestockAt[v] = r.ReadInt64();
            int lines = r.ReadInt32();
            if (lines != LeftCol[v].Length) throw new SimFormatException("vendors save: a vendor's stock changed");
            for (int l = 0; l < lines; l++) LeftCol[v][l] = r.ReadInt32();
        }
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("vendors save: negative row count");
        int prev = -1;
        for (int n = 0; n < count; n++)
        {
            int idx = r.ReadInt32();
            uint gen = r.ReadUInt32();
            // Strictly rising indexes and non-zero generations rule out duplicate or free rows.
            if (idx <= prev || gen == 0) throw new SimFormatException("vendors save: rows out of order or without a generation");
            prev = idx;
            int i = Ensure(new EntityId((uint)idx, gen), r.ReadInt32());
            OpenNpc[i] = r.ReadEntity();
            uint hash = r.ReadUInt32();
            // An unknown hash makes IndexOf return -1, so the column becomes 0 and the next check
            // throws.
            OpenVendorCol[i] = hash == 0 ? 0 : IndexOf(hash) + 1;
            if (hash != 0 && OpenVendorCol[i] == 0) throw new SimFormatException("vendors save: an open vendor whose def is gone");
            int buybacks = r.ReadInt32();
            // More than B entries would run into the next character's cells, so such a list is
            // refused.
            if (buybacks < 0 || buybacks > B) throw new SimFormatException("vendors save: a buyback list over its length");
            for (int k = 0; k < buybacks; k++)
            {
                // C# evaluates arguments left to right, so the six reads follow the write order.
                var stack = new ItemStack(r.ReadUInt32(), r.ReadUInt16(), r.ReadInt64(), (ItemStates)r.ReadByte(), r.ReadInt64(), r.ReadUInt32());
                BuyItem[i * B + k] = InventoryTable.ReadInstance(ref r, stack);
                BuyPrice[i * B + k] = r.ReadInt64();
            }
            BuyCount[i] = buybacks;
        }
    }
}
