using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
using static Obririx.Sim.Kernel.IntMath;

namespace Calrivan.World.Modules;

// Inventory state and its sim-owned id block. `Gen` is the occupancy signal: a row whose
// generation is 0 is free. Each row's bag is N slots in slot order; RowOf maps an entity index
// to its 1-based bag row, 0 for none.
internal sealed partial class InventoryTable : IInventoryView, IInventorySection, ICharacterSection
{
    public const int SaveVersion = 3;
    public const ushort SectionVersion = 3;
    private const int N = 24;
    public const int EntryBytes = 29;

    private int _rows;
    public uint[] Gen = [];
    public int[] RowOf = [];
    public ItemStack[] Bag = [];
    // The empty answer for an index without a row; `At` copies a slot out of it, never the buffer.
    private readonly ItemStack[] _none = new ItemStack[N];
    public int Slots;
    public readonly List<SimEvent> Journal = [];
    // Loadout defs in hash order; BinarySearch maps the hash `At` hands out back to its record.
    // Empty before SetDefs.
    private ItemDef[] _byHash = [];
    private uint[] _hashes = [];

    public void SetDefs(DefDb defs)
    {
        var all = defs.All<ItemDef>("loadout");
        _byHash = new ItemDef[all.Count];
        for (var i = 0; i < _byHash.Length; i++) _byHash[i] = all[i];
        // Def binary-searches _hashes, so this sort by hash must come before _hashes is built.
        Array.Sort(_byHash, (a, b) => a.Hash.CompareTo(b.Hash));
        _hashes = new uint[_byHash.Length];
        for (var i = 0; i < _byHash.Length; i++) _hashes[i] = _byHash[i].Hash;
    }

    public ItemDef? Def(uint def)
    {
        // A miss gives a negative index, which Def turns into null.
        var i = Array.BinarySearch(_hashes, def);
        return i >= 0 ? _byHash[i] : null;
    }

    // Clamped to int; Read refuses a save with NextId < 0 or EndId < NextId, so the difference
    // is never negative.
    public int IdsLeft => (int)Min(EndId - NextId, int.MaxValue);
    public long NextId, EndId;

    // True only while `generation` is the one this row was ensured under; a recycled index
    // fails the generation test.
    public bool Has(int index, uint generation) =>
        generation != 0 && (uint)index < (uint)Slots && Gen[index] == generation;

    public ItemStack At(EntityId entity, int slot) =>
        (uint)slot < N && Has((int)entity.Index, entity.Generation) ? Row((int)entity.Index)[slot] : ItemStack.Empty;

    // Slot section: one entity's bag. Export reads a row through Has, so no record carries
    // another entity's bag across a recycled index.
    public ushort SectionId => 4;
    public ushort Version => SectionVersion;
    public ushort OldestVersion => 3;

    public bool Export(EntityId e, SimWriter w)
    {
        var i = (int)e.Index;
        if (!Has(i, e.Generation)) return false;
        WriteBag(w, i);
        return true;
    }

    private void WriteBag(SimWriter w, int i) => WriteSlots(w, Row(i));

    // The occupied slots in ascending order, each as EntryBytes: the form ReadSlots reads back.
    internal static void WriteSlots(SimWriter w, ReadOnlySpan<ItemStack> slots)
    {
        var n = 0;
        foreach (var s in slots) if (!s.IsEmpty) n++;
        w.WriteByte((byte)n);
        for (var i = 0; i < slots.Length; i++)
        {
            var s = slots[i];
            if (s.IsEmpty) continue;
            w.WriteByte((byte)i);
            w.WriteUInt32(s.Def); w.WriteUInt16(s.Count); w.WriteInt64(s.ItemId); w.WriteByte((byte)s.Flags);
            w.WriteInt64(s.TradeUntilTick); w.WriteUInt32(s.TradeParty);
            WriteInstance(w, in s);
        }
    }

    internal static bool ReadSlots(ref SimReader r, scoped Span<ItemStack> into)
    {
        // Slots are bounded by `into`, which is N long for every reader, so a slot past it is
        // refused, never written out of range.
        into.Clear();
        // The count is a byte, but because slots must ascend below into.Length, no more than N
        // entries can pass.
        var n = r.ReadByte();
        var prior = -1;
        for (var i = 0; i < n; i++)
        {
            var slot = r.ReadByte();
            var s = new ItemStack(r.ReadUInt32(), r.ReadUInt16(), r.ReadInt64(), (ItemStates)r.ReadByte(),
                r.ReadInt64(), r.ReadUInt32());
            var def = s;
            s = ReadInstance(ref r, s);
            // An instance block on an id-less stack may set runes only, and only on a single item.
            if (s != def && s.ItemId == 0)
            {
                var bare = s;
                bare.Rune0 = 0; bare.Rune1 = 0; bare.Rune2 = 0;
                if (s.Count != 1 || bare != def) return false;
            }
            // Occupied only, strictly ascending, inside this build's slot page.
            if (slot <= prior || slot >= into.Length || s.Def == 0 || s.Count == 0 || s.ItemId < 0) return false;
            prior = slot;
            into[slot] = s;
        }
        return true;
    }

    // Whether a slot section parses under the current version, without touching any row.
    public static bool SliceParses(byte[] bytes, ushort version)
    {
        Span<ItemStack> buf = stackalloc ItemStack[N];
        try
        {
            var r = new SimReader(bytes);
            // Remaining == 0 makes trailing bytes after the slots fail the check.
            return version == SectionVersion && ReadSlots(ref r, buf) && r.Remaining == 0;
        }
        catch (SimFormatException) { return false; }
    }

    public int Ensure(EntityId e)
    {
        var i = (int)e.Index;
        // Ensuring a live entity again returns early and leaves its bag untouched. Only a new or
        // changed generation clears the row.
        if (Has(i, e.Generation)) return i;
        if (i >= Gen.Length)
        {
            var cap = EntityColumns.GrownCapacity(Gen.Length, i);  // Room
            EntityColumns.Grow(ref Gen, cap);
            EntityColumns.Grow(ref RowOf, cap);
        }
        // An index that once had a row keeps it across Remove and recycling, because Remove clears
        // only Gen. Only an index that never had a row takes a new one, so rows are never handed
        // back.
        if (RowOf[i] == 0)
        {
            // Grow to an explicit size, never Array.Resize.
            if ((_rows + 1) * N > Bag.Length)
                EntityColumns.Grow(ref Bag, EntityColumns.GrownCapacity(Bag.Length / N, _rows) * N);
            // Row numbers are 1-based so RowOf's zero default means no row. Row r owns Bag[(r - 1)
            // * N, r * N): row 1 is slots 0 to 23, row 2 is slots 24 to 47.
            RowOf[i] = ++_rows;
        }
        Gen[i] = e.Generation;
        Row(i).Clear();
        // Slots stays one past the highest live index. Remove trims it back over trailing free
        // rows.
        if (i >= Slots) Slots = i + 1;
        return i;
    }

    // _none is the shared buffer handed out for an unallocated row, so each call must clear it.
    public Span<ItemStack> Row(int i) { var r = (uint)i < (uint)RowOf.Length ? RowOf[i] : 0; if (r != 0) return Bag.AsSpan((r - 1) * N, N); Array.Clear(_none); return _none; }

    public void Remove(int i)
    {
        Gen[i] = 0;
        Row(i).Clear();
        while (Slots > 0 && Gen[Slots - 1] == 0) Slots--;
    }

    // Never throws on its input: an unknown version or a bad slice leaves an empty bag.
    public void Import(int i, ushort version, byte[] bytes, long recordTick, long now)
    {
        var bag = Row(i);
        if (version != SectionVersion) { bag.Clear(); return; }  // unknown format: empty bag
        Span<ItemStack> into = stackalloc ItemStack[N];
        try
        {
            var r = new SimReader(bytes);
            // A slice that fails to parse degrades to an empty bag instead of being refused.
            if (ReadSlots(ref r, into) && r.Remaining == 0)
                for (var k = 0; k < N; k++) bag[k] = into[k].Reanchored(recordTick, now);  // 0-C.10
            else bag.Clear();
        }
        catch (SimFormatException) { bag.Clear(); }
    }

    public void Write(SimWriter w)
    {
        w.WriteInt64(NextId);
        w.WriteInt64(EndId);
        var n = 0;
        // The count is written before the rows so Read knows how many follow. Both passes skip the
        // same free rows, so the count matches.
        for (var i = 0; i < Slots; i++) if (Gen[i] != 0) n++;
        w.WriteInt32(n);
        for (var i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            WriteBag(w, i);
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("inventory", version, SectionVersion, 3);
        Array.Clear(Gen); Slots = 0;
        NextId = r.ReadInt64();
        EndId = r.ReadInt64();
        // `IdsLeft` assumes 0 <= NextId <= EndId; refuse a save that breaks it.
        if (NextId < 0 || EndId < NextId) throw new SimFormatException("inventory save: bad id block");
        var count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("inventory save: negative row count");
        var prior = -1;
        for (var k = 0; k < count; k++)
        {
            var i = r.ReadInt32();
            // Strictly ascending, so a duplicate row index can never pair with the second
            // generation and leak the first.
            var g = r.ReadUInt32();
            if (i <= prior || g == 0) throw new SimFormatException("inventory save: rows out of order or without a generation");
            prior = i;
            // Gen was cleared above, so Has fails here and Ensure clears the row before ReadSlots
            // fills it.
            var row = Ensure(new EntityId((uint)i, g));  // the same grow path Ensure uses, no second copy
            if (!ReadSlots(ref r, Row(row))) throw new SimFormatException("inventory save: bad bag");
        }
    }

    // Capacity check: does this many of `def` fit in the free and mergeable slots here.
    public static bool FitsIn(ReadOnlySpan<ItemStack> bag, ItemDef def, int count)
    {
        var left = count;
        for (var i = 0; i < N && left > 0; i++)
        {
            var s = i < bag.Length ? bag[i] : ItemStack.Empty;
            // An empty slot takes a full StackMax, and a matching non-unique stack takes only its
            // headroom. With StackMax 20 and count 30, a stack of 15 then one empty slot leaves 30
            // - 5 - 20 = 5, so it does not fit.
            if (s.IsEmpty) left -= def.StackMax; else if (!def.IsUnique && s.Def == def.Hash && !s.IsUnique) left -= def.StackMax - s.Count;
        }
        return left <= 0;
    }

    // Slot rules: commit to a known-fit bag - merge first, then fresh slots.
    public static void AddTo(Span<ItemStack> bag, ItemDef def, int count)
    {
        var left = def.IsUnique ? 1 : count;
        // A unique def skips merging entirely and takes exactly one empty slot in the second loop.
        for (var i = 0; i < bag.Length && left > 0 && !def.IsUnique; i++)
        {
            if (bag[i].IsEmpty || bag[i].Def != def.Hash || bag[i].IsUnique || bag[i].Count >= def.StackMax) continue;
            // With StackMax 20, a stack of 15 and left 8, add is 5 and 3 remain for the fresh-slot
            // pass.
            var add = Min(left, def.StackMax - bag[i].Count);
            bag[i].Count = (ushort)(bag[i].Count + add);
            left -= add;
        }
        for (var i = 0; i < bag.Length && left > 0; i++)
        {
            if (!bag[i].IsEmpty) continue;
            var n = Min(left, def.StackMax);
            // A unique stack is stored with the -1 sentinel, every other stack with 0.
            bag[i] = new ItemStack(def.Hash, (ushort)n, def.IsUnique ? -1 : 0, ItemStates.None, 0, 0);
            left -= n;
        }
    }

    /// <summary>
    /// An unknown def counts as stacking to 1.
    /// </summary>
    public int StackMaxOf(uint def) => Def(def)?.StackMax ?? 1;

    // Orders stacks: empty last, then by def kind (a missing def after every kind), def hash
    // and item id.
    public int Compare(in ItemStack a, in ItemStack b)
    {
        // false sorts before true, so occupied stacks come first, and two empty stacks compare
        // equal.
        if (a.IsEmpty || b.IsEmpty) return a.IsEmpty.CompareTo(b.IsEmpty);
        // 256 is one past the largest byte value, so a stack whose def is missing sorts after
        // every known kind.
        var ka = Def(a.Def) is { } da ? (byte)da.Kind : 256;
        var kb = Def(b.Def) is { } db ? (byte)db.Kind : 256;
        if (ka != kb) return ka.CompareTo(kb);
        if (a.Def != b.Def) return a.Def.CompareTo(b.Def);
        return a.ItemId.CompareTo(b.ItemId);
    }

    // The instance block's one definition, so no two writers can disagree about its field order.
    internal static void WriteInstance(SimWriter w, in ItemStack s)
    {
        var has = s.HasInstanceFields;
        // The flag comes first and ReadInstance reads the fields in this same order.
        w.WriteBool(has);
        if (!has) return;
        w.WriteUInt16(s.Wear); w.WriteByte(s.Grade); w.WriteUInt32(s.Property); w.WriteInt64(s.MakerId);
        w.WriteUInt32(s.Rune0); w.WriteUInt32(s.Rune1); w.WriteUInt32(s.Rune2);
    }

    // Copy a grant's grade, property and maker onto every stack in the row holding piece `id`.
    internal void StampPiece(int row, long id, GrantItemCommand c)
    {
        var bag = Row(row);
        for (var i = 0; i < bag.Length; i++)
            if (bag[i].ItemId == id) { bag[i].Grade = c.Grade; bag[i].Property = c.Property; bag[i].MakerId = c.MakerId; }
    }

    internal static ItemStack ReadInstance(ref SimReader r, ItemStack s)
    {
        if (r.ReadBool()) { s.Wear = r.ReadUInt16(); s.Grade = r.ReadByte(); s.Property = r.ReadUInt32(); s.MakerId = r.ReadInt64(); s.Rune0 = r.ReadUInt32(); s.Rune1 = r.ReadUInt32(); s.Rune2 = r.ReadUInt32(); }
        return s;
    }
}
