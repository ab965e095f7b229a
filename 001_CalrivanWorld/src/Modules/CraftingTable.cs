/*
 * Keeps each entity's crafting work in parallel arrays indexed by entity slot, next to a recipe
 * list sorted by id whose positions serve as recipe indexes. SetDefs must run before anything
 * else, because R, IndexOf and the flat repeat arrays (R entries per slot) all depend on Defs.
 * Ensure claims or resets a slot for an entity's generation, Stop clears the work but keeps the
 * serial and repeat counters, and Remove frees the slot. Export and Import carry one entity's
 * serial and nonzero repeat counters as a per-entity section, while Write and Read save and
 * restore every live row with all its columns.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed class CraftingTable : ICraftingView, ICraftingSection, ICharacterSection
{
    public const int SaveVersion = 2;
    public const ushort SectionVersion = 1;
    /// <summary>
    /// The header is the 4-byte serial plus the 2-byte entry count, and each entry is a 4-byte
    /// hash, a 4-byte day and a 4-byte count, matching what Export writes.
    /// </summary>
    public const int SectionHeaderBytes = 6;
    public const int SectionEntryBytes = 12;

    int R => Defs.Length;

    /// <summary>The whole recipe definition list, sorted by id; the craft actions live in
    /// <see cref="Actions"/>.</summary>
    public RecipeDef[] Defs = System.Array.Empty<RecipeDef>();
    public CraftActionDef[] Actions = new CraftActionDef[5];

    public void SetDefs(DefDb defs)
    {
        var crafting = defs.All<RecipeDef>("crafting");
        Defs = new RecipeDef[crafting.Count];
        for (int i = 0; i < crafting.Count; i++) Defs[i] = crafting[i];
        // DefDb has no key-sorted reader, and EnumerateFolder is a case-insensitive file walk that is
        // not byte-stable across machines (cf. StoreModule.RecipeDefs) — so a jagged data file would
        // otherwise reorder this across OSes and Import would map R/T counters to the wrong recipe.
        Array.Sort(Defs, (a, b) => string.CompareOrdinal(a.Id, b.Id));
        // Each action kind may be defined only once, so a second definition of the same kind
        // throws instead of replacing the first.
        foreach (var d in defs.All<CraftActionDef>("crafting"))
        {
            var other = Actions[(int)d.Action];
            if (other != null)
                throw new System.FormatException($"craft actions {other.Id} and {d.Id} are both {d.Action}");
            Actions[(int)d.Action] = d;
        }
    }

    /// <summary>
    /// A linear scan over the sorted list, returning the first position whose hash matches, or -1
    /// when no recipe has that hash.
    /// </summary>
    public int IndexOf(uint hash)
    {
        for (int i = 0; i < Defs.Length; i++) if (Defs[i].Hash == hash) return i;
        return -1;
    }

    // ── The portable ──────────────────────────────────────────────────────────

    public uint[] Gen = System.Array.Empty<uint>();
    public int[] WRecipe = System.Array.Empty<int>(), WSerial = System.Array.Empty<int>();
    public int[] WStep = System.Array.Empty<int>(), WProgress = System.Array.Empty<int>();
    public int[] WFinish = System.Array.Empty<int>(), WTemper = System.Array.Empty<int>();
    public int[] WPatience = System.Array.Empty<int>();
    public int[] WCond = System.Array.Empty<int>(), WNext = System.Array.Empty<int>(), WFlags = System.Array.Empty<int>();
    public long[] WStartMs = System.Array.Empty<long>(), WLastCycle = System.Array.Empty<long>();
    public long[] WFloorMs = System.Array.Empty<long>();
    public int[] WX = System.Array.Empty<int>(), WY = System.Array.Empty<int>();
    public long[] WUntil = System.Array.Empty<long>();
    public int[] WBatchLeft = System.Array.Empty<int>();
    public long[] WBatchDue = System.Array.Empty<long>();
    /// <summary>The transformed item a working <see cref="PropertyTest"/> took off, or 0.</summary>
    public uint[] WProp = System.Array.Empty<uint>();
    public int[] RepDay = System.Array.Empty<int>();
    /// <summary>Completions of each recipe since the last day the count was reset on — spec 13.7, 16.1.</summary>
    public int[] RepCount = System.Array.Empty<int>();

    public const int FlagFold = 1, FlagSteady = 2;

    public int Slots;
    public readonly List<SimEvent> Journal = new();

    /// <summary>
    /// A generation of 0 never matches, so freed rows are never live. The unsigned cast also turns
    /// a negative index into a large value that fails the Slots test.
    /// </summary>
    public bool HasRow(int i, uint generation) =>
        generation != 0 && (uint)i < (uint)Slots && Gen[i] == generation;

    /// <summary>
    /// Stop sets WRecipe to -1, so any value of 0 or more means the row is working on the recipe at
    /// that index.
    /// </summary>
    public bool Busy(EntityId e) => HasRow((int)e.Index, e.Generation) && WRecipe[(int)e.Index] >= 0;

    /// <summary>
    /// If the row already belongs to this entity and generation, it is returned unchanged.
    /// Otherwise the arrays grow when i is past their length, and the slot is taken over and
    /// cleared of work, serial and repeat counters.
    /// </summary>
    public int Ensure(EntityId e)
    {
        int i = (int)e.Index;
        if (HasRow(i, e.Generation)) return i;
        if (i >= Gen.Length) Grow(EntityColumns.GrownCapacity(Gen.Length, i));
        Gen[i] = e.Generation;
        Stop(i);
        WSerial[i] = 0;
        if (R > 0)
        {
            System.MemoryExtensions.AsSpan(RepDay, i * R, R).Clear();
            System.MemoryExtensions.AsSpan(RepCount, i * R, R).Clear();
        }
        if (i >= Slots) Slots = i + 1;
        return i;
    }

    void Grow(int cap)
    {
        EntityColumns.Grow(ref Gen, cap);
        EntityColumns.Grow(ref WRecipe, cap);
        EntityColumns.Grow(ref WSerial, cap);
        EntityColumns.Grow(ref WStep, cap);
        EntityColumns.Grow(ref WProgress, cap);
        EntityColumns.Grow(ref WFinish, cap);
        EntityColumns.Grow(ref WTemper, cap);
        EntityColumns.Grow(ref WPatience, cap);
        EntityColumns.Grow(ref WCond, cap);
        EntityColumns.Grow(ref WNext, cap);
        EntityColumns.Grow(ref WFlags, cap);
        EntityColumns.Grow(ref WStartMs, cap);
        EntityColumns.Grow(ref WLastCycle, cap);
        EntityColumns.Grow(ref WFloorMs, cap);
        EntityColumns.Grow(ref WX, cap);
        EntityColumns.Grow(ref WY, cap);
        EntityColumns.Grow(ref WUntil, cap);
        EntityColumns.Grow(ref WBatchLeft, cap);
        EntityColumns.Grow(ref WBatchDue, cap);
        EntityColumns.Grow(ref WProp, cap);
        // The repeat arrays hold R entries per slot, and Max keeps them growing even while there
        // are no recipes.
        EntityColumns.Grow(ref RepDay, cap * IntMath.Max(1, R));
        EntityColumns.Grow(ref RepCount, cap * IntMath.Max(1, R));
    }

    /// <summary>
    /// Only the work columns are reset here. Gen, WSerial and the repeat counters are left as they
    /// are, so Stop can end a job without forgetting the bench's history.
    /// </summary>
    public void Stop(int i)
    {
        WRecipe[i] = -1;
        WStep[i] = WProgress[i] = WFinish[i] = WTemper[i] = WPatience[i] = WCond[i] = WNext[i] = WFlags[i] = 0;
        WStartMs[i] = 0;
        WLastCycle[i] = -1;
        WFloorMs[i] = long.MinValue / 4;
        WX[i] = WY[i] = 0;
        WUntil[i] = 0;
        WBatchLeft[i] = 0;
        WBatchDue[i] = 0;
        WProp[i] = 0;
    }

    public void Remove(int i)
    {
        Stop(i);
        Gen[i] = 0;
        while (Slots > 0 && Gen[Slots - 1] == 0) Slots--;
    }

    /// <summary>
    /// Returns the recipe's completion count for the current day before adding this one, so the
    /// first call on a new day returns 0. A tick of 8,640,000 gives day 2. The counter for slot i
    /// and recipe k sits at i*R+k, so with R = 3, slot 2 and recipe 1 use offset 7.
    /// </summary>
    public int CountRepeat(int i, int k, long tick)
    {
        int day = (int)(tick / 4_320_000);
        int o = i * R + k;
        if (RepDay[o] != day)
        {
            RepDay[o] = day;
            RepCount[o] = 0;
        }

        return RepCount[o]++;
    }

    // ICraftingView — what a machine's work IS (spec 12.7).

    public IReadOnlyList<RecipeDef> Recipes => Defs;

    public RecipeDef Recipe(uint hash)
    {
        int i = IndexOf(hash);
        return i >= 0 ? Defs[i] : null;
    }

    /// <summary>
    /// Rows that are not live, or that are idle, give the default state.
    /// </summary>
    public WorkState Working(EntityId entity)
    {
        int i = (int)entity.Index;
        return HasRow(i, entity.Generation) && WRecipe[i] >= 0 ? StateOf(i) : default;
    }

    /// <summary>The row's work as a state; the property item is the one taken off, else the recipe's
    /// own input in its property slot.</summary>
    public WorkState StateOf(int i)
    {
        // The caller must pass a working row, because a WRecipe of -1 would index outside Defs.
        var def = Defs[WRecipe[i]];
        int p = def.PropertySlot;
        return new WorkState(def.Hash, def.Kind, WStep[i], WProgress[i], WFinish[i], WTemper[i], WPatience[i],
            (CraftCondition)WCond[i], (CraftCondition)WNext[i], (WFlags[i] & FlagFold) != 0,
            (WFlags[i] & FlagSteady) != 0, WStartMs[i], WBatchLeft[i], WBatchDue[i])
        {
            PropertyItem = p >= 0 ? (WProp[i] != 0 ? WProp[i] : def.Inputs[p].Item) : 0,
        };
    }

    /// <summary>Every working batch past its mark and still carrying work.</summary>
    public void BatchDue(long tick, List<int> slots)
    {
        // The list is cleared and then filled in ascending slot order.
        slots.Clear();
        for (int i = 0; i < Slots; i++)
            if (Gen[i] != 0 && WRecipe[i] >= 0 && WBatchLeft[i] > 0 && WBatchDue[i] <= tick)
                slots.Add(i);
    }

    // ICraftingSection — one bench's serial and its repeat counters, carried per entity.

    public ushort SectionId => 10;
    public ushort Version => 1;
    public ushort OldestVersion => 1;

    /// <summary>
    /// The entry count is read from bytes 4 and 5, low byte first, and the length must match it
    /// exactly. For example, 2 entries need 6 + 2*12 = 30 bytes.
    /// </summary>
    public static bool SliceParses(System.ReadOnlySpan<byte> bytes, ushort version) =>
        version == 1 && bytes.Length >= SectionHeaderBytes &&
        bytes.Length == SectionHeaderBytes + ((bytes[4] | (bytes[5] << 8)) * SectionEntryBytes);

    public bool Export(EntityId e, SimWriter w)
    {
        int i = (int)e.Index;
        if (!HasRow(i, e.Generation)) return false;
        w.WriteInt32(WSerial[i]);
        int n = 0;
        // Only counters above zero are written, so the first pass counts them for the header.
        for (int k = 0; k < R; k++) if (RepCount[i * R + k] > 0) n++;
        w.WriteUInt16((ushort)n);
        for (int k = 0; k < R; k++)
        {
            if (RepCount[i * R + k] <= 0) continue;
            w.WriteUInt32(Defs[k].Hash);
            w.WriteInt32(RepDay[i * R + k]);
            w.WriteInt32(RepCount[i * R + k]);
        }
        return true;
    }

    public void Import(int i, ushort version, System.ReadOnlySpan<byte> bytes)
    {
        // Every per-slot array may still hold whatever previously occupied slot i, so the row is
        // reset before anything is read into it.
        Stop(i);
        WSerial[i] = 0;
        if (R > 0)
        {
            System.MemoryExtensions.AsSpan(RepDay, i * R, R).Clear();
            System.MemoryExtensions.AsSpan(RepCount, i * R, R).Clear();
        }
        // A slice that fails the check leaves the row cleared rather than half filled.
        if (!SliceParses(bytes, version)) return;
        var r = new SimReader(bytes);
        int serial = r.ReadInt32();
        // A negative serial or count is stored as 0.
        WSerial[i] = serial < 0 ? 0 : serial;
        int n = r.ReadUInt16();
        for (int k = 0; k < n; k++)
        {
            uint hash = r.ReadUInt32();
            int day = r.ReadInt32(), count = r.ReadInt32();
            // The hash is mapped to this build's recipe index, so saved entries still land on the
            // right counter after recipes are added or reordered.
            int j = IndexOf(hash);
            if (j < 0) continue; // a recipe removed since the save (spec 4.6)
            RepDay[i * R + j] = day;
            RepCount[i * R + j] = count < 0 ? 0 : count;
        }
    }

    // ── Save ──────────────────────────────────────────────────────────────────

    /// <summary>Written under the craft section of the save; the journal is not carried.</summary>
    public void Write(SimWriter w)
    {
        // The recipe hash list goes first, so Read can reject a save whose recipe indexes would
        // mean different recipes. Each live row then gives its index, generation, thirteen int
        // columns, five long columns, the property item and R pairs of day and count.
        w.WriteInt32(R);
        foreach (var d in Defs) w.WriteUInt32(d.Hash);
        int have = 0;
        for (int i = 0; i < Slots; i++) if (Gen[i] != 0) have++;
        w.WriteInt32(have);
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            foreach (int v in new[] { WRecipe[i], WSerial[i], WStep[i], WProgress[i], WFinish[i], WTemper[i],
                WPatience[i], WCond[i], WNext[i], WFlags[i], WX[i], WY[i], WBatchLeft[i] }) w.WriteInt32(v);
            foreach (long v in new[] { WStartMs[i], WLastCycle[i], WFloorMs[i], WUntil[i], WBatchDue[i] })
                w.WriteInt64(v);
            w.WriteUInt32(WProp[i]);
            for (int k = 0; k < R; k++)
            {
                w.WriteInt32(RepDay[i * R + k]);
                w.WriteInt32(RepCount[i * R + k]);
            }
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("crafting", version, SaveVersion, 2);
        // Clearing Gen makes every slot fail HasRow, so the Ensure call below resets each loaded
        // row before its fields are read.
        Array.Clear(Gen);
        Slots = 0;
        Journal.Clear();
        // The saved recipe census must match this build's exactly, count and order.
        int n = r.ReadInt32();
        if (n != R) throw new SimFormatException("crafting save: recipe count differs from this build's");
        foreach (var d in Defs) if (r.ReadUInt32() != d.Hash)
                throw new SimFormatException("crafting save: recipes differ from this build's");
        int have = r.ReadInt32();
        if (have < 0) throw new SimFormatException("crafting save: negative row count");
        int last = -1;
        for (int j = 0; j < have; j++)
        {
            int i = r.ReadInt32();
            uint g = r.ReadUInt32();
            // Row indexes must rise strictly and carry a nonzero generation, which rules out
            // duplicate rows.
            if (i <= last || g == 0) throw new SimFormatException("crafting save: rows out of order or without a generation");
            last = i;
            Ensure(new EntityId((uint)i, g));
            WRecipe[i] = r.ReadInt32(); WSerial[i] = r.ReadInt32(); WStep[i] = r.ReadInt32(); WProgress[i] = r.ReadInt32();
            WFinish[i] = r.ReadInt32(); WTemper[i] = r.ReadInt32(); WPatience[i] = r.ReadInt32();
            WCond[i] = r.ReadInt32(); WNext[i] = r.ReadInt32(); WFlags[i] = r.ReadInt32();
            WX[i] = r.ReadInt32(); WY[i] = r.ReadInt32(); WBatchLeft[i] = r.ReadInt32();
            WStartMs[i] = r.ReadInt64(); WLastCycle[i] = r.ReadInt64(); WFloorMs[i] = r.ReadInt64(); WUntil[i] = r.ReadInt64();
            WBatchDue[i] = r.ReadInt64();
            WProp[i] = r.ReadUInt32();
            for (int k = 0; k < R; k++)
            {
                RepDay[i * R + k] = r.ReadInt32();
                RepCount[i * R + k] = r.ReadInt32();
            }
            // A saved row is checked before it is trusted.
            if (WRecipe[i] < -1 || WRecipe[i] >= R || (uint)WCond[i] > 4 || (uint)WNext[i] > 4)
                throw new SimFormatException("crafting save: a work on an unknown recipe or condition");
        }
    }
}
