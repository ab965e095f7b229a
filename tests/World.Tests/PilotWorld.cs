using Calrivan.Protocol;
using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Tests;

/// <summary>A world as the host makes it: HgWorld on the shipped packs, with the pilot zone
/// (data/zones/pilot.json) as its zone; a player joins at the zone's spawn.</summary>
public abstract class PilotWorld
{
    protected const int X = 1_024_000, Y = 1_024_000;
    internal static readonly ZoneFile Pilot = ZoneFile.Load(ZoneFile.Find("", AppContext.BaseDirectory)!);
    protected readonly Simulation _w = HgWorld.Create(7, zone: Pilot.Zone);

    /// <summary>A pilot world with the test hooks on and player 1 joined at (x, y).</summary>
    protected static Simulation Hooked(int x, int y, out EntityId me)
    {
        var w = HgWorld.Create(7, tuning: new CombatTuning { TestHooks = true }, zone: Pilot.Zone);
        w.Step([new JoinCommand(x, y) { Player = 1 }]);
        w.View<IBodyView>().TryGetPlayer(1, out me);
        return w;
    }

    internal static uint H(string id) => ContentId.Hash(id);

    /// <summary>A rootcellar descent level laid from its den arena (seed 42), and a world of its own on it.</summary>
    internal static (Simulation W, DescentLevel Level) DenLevel()
    {
        var arenas = DescentArenas.Load(DungeonFile.Find(DescentArenas.RootcellarPath, [AppContext.BaseDirectory])!);
        var recipe = new LevelRecipe(1, 1, [arenas["rc_den"].Shape()], arenas["rc_landing"].Shape(), arenas["rc_stair"].Shape(), null);
        var level = DescentLevel.Build(LevelAssembler.Assemble(recipe, 42, 1, []).Pieces, arenas);
        return (HgWorld.Create(7, zone: level.File.Zone, dungeon: level.File.Dungeon), level);
    }

    /// <summary>A dungeon entered as the host enters it: its file at tier 0, its encounters mounted,
    /// player 1 at (x, y) metres of the file.</summary>
    internal static (Simulation W, DungeonFile File) Dungeon(string path, decimal x, decimal y)
    {
        var found = DungeonFile.Find(path, [AppContext.BaseDirectory])!;
        var file = DungeonFile.Load(found);
        var tier = HgContent.DungeonTiers(HgContent.Shipped, file.Dungeon.Id).Single(t => t.Tier == 0);
        var cut = file.At(tier);
        var w = HgWorld.Create(7, tuning: new CombatTuning { TestHooks = true }, zone: cut.Zone, dungeon: cut.Dungeon);
        var groups = EncounterFile.Load(EncounterFile.Beside(found)!, cut);
        Ok(w, [new SetLootPlaceCommand(cut.Dungeon.Id) { BonusRolls = tier.BonusRolls },
            new JoinCommand(cut.Zone.OriginX + (int)(x * 1000), cut.Zone.OriginY - (int)(y * 1000)) { Player = 1 },
            .. EncounterFile.Commands(groups, cut.Dungeon)]);
        return (w, cut);
    }

    /// <summary>One step of <paramref name="w"/> with these commands, each accepted.</summary>
    internal static void Ok(Simulation w, params Command[] commands) =>
        Assert.All(w.Step(commands).Commands, c => Assert.Null(c.RejectCode));

    /// <summary>These commands in one step of <paramref name="w"/>, each accepted, then n - 1 steps more.</summary>
    internal static void Steps(Simulation w, int n, params Command[] commands)
    {
        Ok(w, commands);
        for (int i = 1; i < n; i++) w.Step();
    }

    /// <summary>These commands, one a step of <paramref name="w"/>, each accepted.</summary>
    internal static void OkEach(Simulation w, params Command[] commands)
    {
        foreach (var c in commands) Assert.Null(w.Step([c]).Commands.Single().RejectCode);
    }

    /// <summary>One step with these commands; the reject code of each (null when accepted).</summary>
    protected string?[] Do(params Command[] commands) => [.. _w.Step(commands).Commands.Select(c => c.RejectCode)];

    protected void Ok(params Command[] commands) => Ok(_w, commands);

    protected void Steps(int n) { for (int i = 0; i < n; i++) _w.Step(); }

    protected EntityId Join(int player, int x = X, int y = Y)
    {
        Ok(new JoinCommand(x, y) { Player = player });
        _w.View<IBodyView>().TryGetPlayer(player, out var e);
        return e;
    }

    protected ItemStack Bag(EntityId e, int slot) => _w.View<IInventoryView>().At(e, slot);

    protected long Coins(EntityId e) => _w.View<IWalletView>().Coins(e);

    /// <summary>The npcs of the pilot zone spawned by the host, and the one of this id.</summary>
    protected EntityId Npc(string id)
    {
        Ok(new SpawnNpcsCommand(H("base:pilot")));
        var bodies = _w.View<IBodyView>();
        for (int i = 0; i < bodies.SlotCount; i++)
            if (bodies.Kind[i] == BodyKind.Npc && _w.View<INpcView>().NpcAt(i, bodies.Generation[i])?.Id == id)
                return bodies.EntityAt(i);
        throw new InvalidOperationException(id);
    }
}
