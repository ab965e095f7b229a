using Obririx.Sim.Kernel;
using Calrivan.World.Modules;
using Calrivan.World.Ports;
using Calrivan.World.Village;

namespace Calrivan.World;

/// The game's module line-up — the one place the game assembles. The ORDER is
/// part of the world's identity: adding a module inserts it in line rather
/// than appends.
public static class HgWorld
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ApiDesign", "RS0030:Do not use banned APIs",
        Justification = "the composition root — the LIST is the line-up")]
    public static ModuleSet Modules(CombatTuning? tuning = null, ZoneData? zone = null,
        DungeonData? dungeon = null, VillageData? village = null)
    {
        var t = tuning ?? CombatTuning.Default;  // the world default balance
        var z = zone ?? ZoneData.Empty;          // no zone wired: locomotion inert
        var d = dungeon ?? DungeonData.Empty;    // no vertical world wired: a flat floor
        // Entries are factories rather than module instances, and their order is the line-up order
        // the doc comment above ties to the world's identity.
        return ModuleSet.Of(
            () => new BankModule(),
            () => new BodiesModule(),
            () => new CellsModule(),
            () => new CombatModule(),
            () => new CraftingModule(),
            () => new DescentModule(),
            () => new DungeonModule(d),
            () => new DurabilityModule(),
            () => new FoodModule(),
            () => new HazardsModule(),
            () => new HerdsModule(),
            () => new InventoryModule(),
            () => new DiscoveryModule(),
            () => new LoadoutModule(),
            () => new LootModule(),
            () => new MarketModule(),
            () => new MonstersModule(),
            () => new NpcsModule(),
            () => new PartyModule(),
            () => new QuestsModule(),
            () => new RunesModule(),
            () => new SkillsModule(),
            () => new StatsModule(),
            () => new SurfacesModule(),
            () => new TalentsModule(),
            () => new TradeModule(),
            () => new TuningModule(t),
            () => new VendorsModule(),
            () => new VillagersModule(village),
            () => new VillagesModule(),
            () => new WalletModule(),
            () => new WarmthModule(),
            () => new ZoneModule(z));
    }

    /// Assemble and found a new world: kernel defaults, the world line-up and
    /// the shipped content.
    public static Simulation Create(ulong seed, SimConfig? config = null,
        CombatTuning? tuning = null, ZoneData? zone = null, DefDb? defs = null,
        DungeonData? dungeon = null, VillageData? village = null) =>
        Simulation.New(config ?? SimConfig.Default,
                       Modules(tuning, zone, dungeon, village),
                       defs ?? HgContent.Shipped, seed);

    /// <summary>
    /// Only the village reaches the line-up here, so tuning, zone and dungeon modules are built
    /// with their defaults. Config passes through as given, null included, whereas Create
    /// substitutes SimConfig.Default.
    /// </summary>
    public static Simulation Load(System.ReadOnlySpan<byte> save,
        SimConfig? config = null, DefDb? defs = null,
        VillageData? village = null) =>
        Simulation.Load(save, Modules(village: village),
            defs ?? HgContent.Shipped, config);
}

/// Cross-wiring that crosses module lines: the game makes the fact explicit
/// here, in one reviewed place, each module still naming only its own subject.
public sealed record WorldSectionRow(
    ushort Id, ushort Version,
    System.Func<Simulation, long, byte[]> Export,
    System.Func<byte[], Command> Load);

/// <summary>
/// Ids must be unique across Rows: lookup and export both go by id.
/// </summary>
public static class WorldSections
{
    /// The market price book travels as a save section and is loaded back
    /// through a load command.
    public static readonly System.Collections.Generic.IReadOnlyList<WorldSectionRow> Rows = new[]
    {
        new WorldSectionRow(1, 1,
            (sim, tick) => sim.View<IMarketView>().Export(tick),
            static bytes => new LoadMarketCommand(bytes))
    };

    /// Row id → row; null for an id no row claims.
    public static WorldSectionRow? Row(ushort id)
    {
        // Linear scan; the first row with a matching id wins, so a duplicate id would shadow any
        // later row.
        foreach (var r in Rows)
            if (r.Id == id) return r;
        // Callers decide what to do with a section id no row claims.
        return null;
    }

    /// Every row's export appended to the save's section list, at the
    /// simulation's current tick.
    public static void Export(Simulation sim, System.Collections.Generic.List<WorldSlice> into)
    {
        // Slices are appended in Rows order, each tagged with its row's id and version; existing
        // entries in the list are kept.
        foreach (var r in Rows)
            into.Add(new WorldSlice(r.Id, r.Version, r.Export(sim, sim.Tick)));
    }
}
