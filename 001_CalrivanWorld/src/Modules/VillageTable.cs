/*
 * Keeps every village's state in parallel columns indexed by the def's place in an ordinal sort of
 * def Ids, plus a brand table from entity to village index and expiry tick, and a journal of
 * change events. SetDefs must run before any other member, since it sizes every column and builds
 * the hash-to-index map. Write keys each village record by its def hash, so Read places it by hash
 * rather than by position, and it refuses a hash that matches no current def. Brands are saved
 * with the village index shifted up by one and checked against the def count on load.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Every village's state, and every brand that was taken, with a journal for the interface's own copy.
/// </summary>
internal sealed class VillageTable : IVillageView
{
    public const int SaveVersion = 1;

    /// <summary>
    /// DefList and the columns after it share indices: entry i of On, StateCol, LitUntil, Kilns and
    /// Helpers all describe DefList[i].
    /// </summary>
    public VillageDef[] DefList = [];
    private readonly Dictionary<uint, int> _index = new();
    public bool[] On = [];
    public VillageState[] StateCol = [];
    public long[] LitUntil = [];
    /// <summary>
    /// Each entry is a bitmask in which bit k set means kiln k of that village has been lit.
    /// </summary>
    public int[] Kilns = [];
    /// <summary>
    /// AddHelper keeps each list sorted and free of duplicates.
    /// </summary>
    public List<EntityId>[] Helpers = [];

    public readonly EntityTable<BrandRow> Brands = new("villages");
    public readonly List<SimEvent> Journal = new();

    public void SetDefs(DefDb defs)
    {
        var all = defs.All<VillageDef>("villages");
        DefList = new VillageDef[all.Count];
        for (var i = 0; i < all.Count; i++) DefList[i] = all[i];
        // Sorting by ordinal Id makes the indices independent of the order in which All returns
        // the defs.
        Array.Sort(DefList, static (a, b) => string.CompareOrdinal(a.Id, b.Id));
        _index.Clear();
        // If two defs share a hash, the later one in sort order wins the map entry.
        for (var i = 0; i < DefList.Length; i++) _index[DefList[i].Hash] = i;
        On = new bool[DefList.Length];
        StateCol = new VillageState[DefList.Length];
        LitUntil = new long[DefList.Length];
        Kilns = new int[DefList.Length];
        Helpers = new List<EntityId>[DefList.Length];
        for (var i = 0; i < DefList.Length; i++) Helpers[i] = new List<EntityId>();
    }

    public IReadOnlyList<VillageDef> Defs => DefList;

    public int IndexOf(uint hash) => _index.TryGetValue(hash, out var i) ? i : -1;
    /// <summary>
    /// The unsigned cast turns a negative index, such as the -1 from IndexOf, into an out-of-range
    /// value, so Active(-1) is false; the accessors below do no such check.
    /// </summary>
    public bool Active(int v) => (uint)v < (uint)On.Length && On[v];
    public VillageState State(int v) => StateCol[v];
    public long LitUntilTick(int v) => LitUntil[v];
    public int KilnsLit(int v) => Kilns[v];

    /// <summary>
    /// -1 means the entity bears no brand.
    /// </summary>
    public int BrandOf(EntityId e) => Brands.TryGet(e, out var row) ? row.Village : -1;
    public void SetBrand(EntityId e, int village, long until) => Brands.Set(e, new BrandRow { Village = village, Until = until });

    public void AddHelper(int v, EntityId e)
    {
        var list = Helpers[v];
        // When the entity is absent, BinarySearch returns the complement of the insertion point,
        // e.g. [3, 7] searched for 5 gives ~2 and 5 goes in at index 2; an entity already present
        // is left alone.
        var at = list.BinarySearch(e);
        if (at < 0) list.Insert(~at, e);
    }

    // --- The save ---.

    public void Write(SimWriter w)
    {
        // The count comes first so Read knows how many records follow.
        w.WriteInt32(DefList.Length);
        for (var i = 0; i < DefList.Length; i++)
        {
            w.WriteUInt32(DefList[i].Hash);
            w.WriteBool(On[i]);
            w.WriteByte((byte)StateCol[i]);
            w.WriteInt64(LitUntil[i]);
            w.WriteInt32(Kilns[i]);
            w.WriteInt32(Helpers[i].Count);
            foreach (var h in Helpers[i]) w.WriteEntity(h);
        }

        Brands.Write(w, static (w, in row) =>
        {
            // Index 0 is written as 1; Read subtracts one and rejects anything outside 1 to the
            // def count.
            w.WriteInt32(row.Village + 1);
            w.WriteInt64(row.Until);
        });
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("villages", version, 1, SaveVersion);
        // Everything is cleared first, so a village missing from the save loads as off and cold,
        // and events journaled before the load are not published.
        Array.Clear(On);
        Array.Clear(StateCol);
        Array.Clear(LitUntil);
        Array.Clear(Kilns);
        foreach (var list in Helpers) list.Clear();
        Journal.Clear();
        var n = r.ReadInt32();
        if (n < 0) throw new SimFormatException("villages save: negative village count");
        for (var k = 0; k < n; k++)
        {
            var v = IndexOf(r.ReadUInt32());
            if (v < 0) throw new SimFormatException("villages save: a village whose def is gone");
            On[v] = r.ReadBool();
            StateCol[v] = (VillageState)r.ReadByte();
            LitUntil[v] = r.ReadInt64();
            Kilns[v] = r.ReadInt32();
            var count = r.ReadInt32();
            if (count < 0) throw new SimFormatException("villages save: negative helper count");
            // Helpers are appended in saved order; a save made by Write lists them already sorted.
            for (var h = 0; h < count; h++) Helpers[v].Add(r.ReadEntity());
        }

        // The def count is copied to a local for the row reader to capture.
        var known = DefList.Length;
        Brands.Read(ref r, version, 1, 1,
            (ref SimReader r, int _) =>
            {
                var village = r.ReadInt32();
                var until = r.ReadInt64();
                if (village < 1 || village > known) throw new SimFormatException("villages save: a brand of no village");
                return new BrandRow { Village = village - 1, Until = until };
            });
    }
}
