using Calrivan.World.Modules;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World;

/// <summary>
/// One character section: its id, the oldest and current versions it reads, its view, its port
/// interface, its fit test and its task. The roster is fixed by the save format: ids, order (the
/// record writer verifies it), versions. Row 15 is retired (runes).
/// </summary>
public sealed record CharacterSectionRow(ushort Id, ushort Oldest, ushort Current, Func<Simulation, ICharacterSection?> View)
{
    /// <summary>The port interface (to find the component). Required — the literal default is
    /// <c>null!</c>, which is a worse bug source than a compile error.</summary>
    public required Type Interface { get; init; }

    /// <summary>The task that graduates this row; empty once it's spoken for.</summary>
    public string Task { get; init; } = "";

    /// <summary>The checker's parse test: whether a slice of the given version fits.
    /// Null for a section with no fit test.</summary>
    public Func<byte[], ushort, bool>? Fits { get; init; }
}

/// <summary>The single character-section list and the derivations over it:
/// the versions the roster knows, the views, export, the checker's fit test and the place
/// rewrite.</summary>
public static class CharacterSections
{
    /// <summary>
    /// Ids ascend, and the record writer verifies that order. Exported slices follow this list, so
    /// new rows belong in id order.
    /// </summary>
    public static readonly IReadOnlyList<CharacterSectionRow> Rows =
    [
        new CharacterSectionRow(1, Oldest: 1, Current: 1, sim => sim.View<IBodiesSection>())
            { Interface = typeof(IBodiesSection), Fits = (b, _) => b.Length == 9 }, // T48.1
        new CharacterSectionRow(2, Oldest: 1, Current: 1, sim => sim.View<ICombatSection>())
            { Interface = typeof(ICombatSection), Fits = (b, _) => b.Length == 4 }, // T49.1
        new CharacterSectionRow(3, Oldest: 2, Current: 2, sim => sim.View<IStatsSection>())
            { Interface = typeof(IStatsSection), Fits = (b, v) => StatTable.SliceFits(b.Length, v) }, // T52.1
        new CharacterSectionRow(4, Oldest: 3, Current: 3, sim => sim.View<IInventorySection>())
            { Interface = typeof(IInventorySection), Fits = InventoryTable.SliceParses }, // T52.2
        new CharacterSectionRow(5, Oldest: 3, Current: 3, sim => sim.View<ILoadoutSection>())
            { Interface = typeof(ILoadoutSection), Fits = LoadoutTable.SliceParses }, // T52.2
        new CharacterSectionRow(7, Oldest: 1, Current: 1, sim => sim.View<IWalletSection>())
            { Interface = typeof(IWalletSection), Fits = (b, _) => b.Length == 3 * 8, Task = "T57" },
        // The quest log: no fit test.
        new CharacterSectionRow(8, Oldest: 2, Current: 2, sim => sim.View<IQuestsSection>())
            { Interface = typeof(IQuestsSection), Task = "T55" },
        // The skill table's persistence and the crafting table's crafted table.
        new CharacterSectionRow(9, Oldest: 1, Current: 1, sim => sim.View<ISkillsSection>())
            { Interface = typeof(ISkillsSection),
              Fits = (b, v) => SkillsTable.SliceParses(b, v), Task = "T59" },
        new CharacterSectionRow(10, Oldest: 1, Current: 1, sim => sim.View<ICraftingSection>())
            { Interface = typeof(ICraftingSection),
              Fits = (b, v) => CraftingTable.SliceParses(b, v), Task = "T60" },
        // The rep ledgers: two 8-byte values.
        new CharacterSectionRow(11, Oldest: 1, Current: 1, sim => sim.View<IStandingSection>())
            { Interface = typeof(IStandingSection), Fits = (b, _) => b.Length == 2 * 8, Task = "T54" },
        // The pair of targets: an entity id each.
        new CharacterSectionRow(12, Oldest: 2, Current: 2, sim => sim.View<IFocusSection>())
            { Interface = typeof(IFocusSection), Fits = (b, _) => b.Length == 2 * 8, Task = "T70" },
        // The history's food log.
        new CharacterSectionRow(13, Oldest: 1, Current: 1, sim => sim.View<IFoodSection>())
            { Interface = typeof(IFoodSection), Fits = (b, _) => b.Length == 4 + 4 + 2 + 2, Task = "T63" },
        // The discoveries.
        new CharacterSectionRow(14, Oldest: 1, Current: 1, sim => sim.View<IDiscoverySection>())
            { Interface = typeof(IDiscoverySection), Fits = (b, _) => b.Length == 32, Task = "T67" },
        // ID 15 (runes) is retired. ID 16 is talents.
        new CharacterSectionRow(16, Oldest: 1, Current: 1, sim => sim.View<ITalentsSection>())
            { Interface = typeof(ITalentsSection),
              Fits = (b, v) => TalentTable.SliceParses(b, v), Task = "talents" }, // T98.1
        // The bank (L1).
        new CharacterSectionRow(17, Oldest: 1, Current: 1, sim => sim.View<IBankSection>())
            { Interface = typeof(IBankSection),
              Fits = BankTable.SliceParses, Task = "L1" },
        // The fishing log (L3).
        new CharacterSectionRow(18, Oldest: 1, Current: 1, sim => sim.View<IFishingSection>())
            { Interface = typeof(IFishingSection),
              Fits = (b, v) => FishLogTable.SliceParses(b, v), Task = "L3b" },
        // The looting log.
        new CharacterSectionRow(19, Oldest: 1, Current: 1, sim => sim.View<ILootPartsSection>())
            { Interface = typeof(ILootPartsSection),
              Fits = (b, v) => LootTable.PartsSliceParses(b, v), Task = "T61" },
        // ID 20 — the descent: the character-level run state.
        new CharacterSectionRow(20, Oldest: 3, Current: 3, sim => sim.View<IDescentSection>())
            { Interface = typeof(IDescentSection),
              Fits = (b, _) => b.Length == 51, Task = "D2" },
    ];

    /// <summary>The versions of the rows that have a view.</summary>
    public static readonly IReadOnlyList<CharacterSectionVersion> Known = BuiltVersions();

    /// <summary>
    /// Runs once, during type initialization, after Rows is set. Known is also declared below Rows.
    /// </summary>
    static CharacterSectionVersion[] BuiltVersions()
    {
        var list = new List<CharacterSectionVersion>(Rows.Count);
        foreach (var row in Rows) if (row.View != null) list.Add(new(row.Id, row.Oldest, row.Current));
        return list.ToArray();
    }

    /// <summary>The section views of the rows that have one, in roster order.</summary>
    public static ICharacterSection?[] Views(Simulation sim)
    {
        var list = new List<ICharacterSection?>(Rows.Count);
        // Keeps roster order, which Export passes straight to the record writer.
        foreach (var row in Rows) if (row.View != null) list.Add(row.View(sim));
        return list.ToArray();
    }

    /// <summary>
    /// Static initializers run in textual order. Rows is declared above, so it is already filled
    /// when IndexRows runs. Moving this field above Rows would make IndexRows read a null list.
    /// </summary>
    static readonly CharacterSectionRow?[] ById = IndexRows();

    /// <summary>The checker's section-fit test: null when the slice's row has no fit test or the
    /// slice fits, else the error key.</summary>
    internal static string? CheckSlice(in CharacterSlice s)
    {
        // An id with no row yields null, so an unknown or retired id passes unchecked.
        var fits = ById[s.Id]?.Fits;
        // The fit test gets the slice's own version, so it can accept every layout from Oldest to
        // Current.
        return fits == null || fits(s.Bytes, s.Version) ? null : "character.bad-record";
    }

    /// <summary>Exports the entity's sections, in roster order, into a character record.</summary>
    public static byte[] Export(Simulation sim, EntityId entity, long characterId)
    {
        var views = Views(sim);
        // 5 only sets the starting capacity; the list grows past it.
        var slices = new List<CharacterSlice>(5);
        foreach (var v in views)
        {
            var w = new SimWriter(32);
            // A section whose Export returns false is left out of the record entirely.
            if (v!.Export(entity, w)) slices.Add(new CharacterSlice(v.SectionId, v.Version, w.ToArray()));
        }
        // The record is stamped with the simulation's current tick.
        return CharacterRecord.Write(characterId, sim.Tick, slices);
    }

    /// <summary>Rewrites the record's bodies slice with the given place, keeping its visits (0 when
    /// the record has no bodies slice, which is then inserted in id order); every other section
    /// rides through. Throws when the record does not parse.</summary>
    public static byte[] WithPlace(byte[] record, int x, int y)
    {
        var list = new List<CharacterSlice>(5);
        // Reading against Known limits accepted versions to those the roster declares.
        var error = CharacterRecord.Read(record, Known, out var cid, out var tick, list);
        if (error != null) throw new ArgumentException("record does not parse: " + error, nameof(record));
        byte visits = 0;
        // Id 1 is the bodies row.
        int i = list.FindIndex(s => s.Id == 1);
        // Item3 is the visits byte, so a position rewrite never resets visits.
        if (i >= 0) visits = BodiesSection.Read(list[i].Bytes).Item3;
        var w = new SimWriter(9);
        // 4 + 4 + 1 = 9 bytes, matching row 1's fit test of exactly 9.
        w.WriteInt32(x); w.WriteInt32(y); w.WriteByte(visits);
        // Version 1 is both the Oldest and Current of row 1.
        var s = new CharacterSlice(1, 1, w.ToArray());
        // Replacing in place keeps the slice's position. Otherwise the insert skips only ids below
        // 1, which puts bodies first and keeps id order.
        if (i >= 0) list[i] = s;
        else { var at = 0; while (at < list.Count && list[at].Id < 1) at++; list.Insert(at, s); }
        // The character id and tick read from the record are written back unchanged.
        return CharacterRecord.Write(cid, tick, list);
    }

    /// <summary>The rows indexed by id; ids without a row stay null.</summary>
    static CharacterSectionRow[] IndexRows()
    {
        // One slot for every possible ushort id, so indexing by a row's id never goes out of range
        // and lookup is a plain array read. Ids with no row (6, 15) stay null.
        var a = new CharacterSectionRow[65536];
        // A duplicated id would let the later row overwrite the earlier one here.
        foreach (var row in Rows) a[row.Id] = row;
        return a;
    }
}
