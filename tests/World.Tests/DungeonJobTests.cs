using Calrivan.Protocol;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

using static Calrivan.World.Tests.PilotWorld;

namespace Calrivan.World.Tests;

/// <summary>The dungeon and descent jobs on the shipped files, each world made as the host makes it:
/// the rootcellar's zone file cut to its tier 0, and a descent level laid from the rootcellar arenas.</summary>
public class DungeonJobTests
{
    /// <summary>The rootcellar entered: its file at its tier 0, the loot place set, player 1 at its spawn.</summary>
    static (Simulation W, DungeonFile File, EntityId Me) EnterRootcellar()
    {
        var file = DungeonFile.Load(DungeonFile.Find(AppContext.BaseDirectory)!);
        var tier = HgContent.DungeonTiers(HgContent.Shipped, file.Dungeon.Id).Single(t => t.Tier == 0);
        var cut = file.At(tier);
        var w = HgWorld.Create(7, tuning: new CombatTuning { TestHooks = true }, zone: cut.Zone, dungeon: cut.Dungeon);
        Ok(w, new SetLootPlaceCommand(cut.Dungeon.Id) { BonusRolls = tier.BonusRolls },
            new JoinCommand(cut.Zone.SpawnX, cut.Zone.SpawnY) { Player = 1 });
        w.View<IBodyView>().TryGetPlayer(1, out var me);
        return (w, cut, me);
    }

    [Fact]
    public void DungeonIsEnteredItsFloorHeldByItsPackAndLeftByItsExit()
    {
        var (w, file, me) = EnterRootcellar();
        var bodies = w.View<IBodyView>();
        int Room() => w.View<IDungeonView>().RoomOf(bodies.X[(int)me.Index], bodies.Y[(int)me.Index]);
        Assert.Equal(file.Room("rc_entry"), Room());
        // The host mounts the rootcellar's encounters; while the den's pack stands, the door down
        // to floor 2 holds the player in the den.
        var groups = EncounterFile.Load(DungeonFile.Find(EncounterFile.RootcellarPath, [AppContext.BaseDirectory])!, file);
        Steps(w, 250, [.. EncounterFile.Commands(groups, file.Dungeon), new MoveCommand(120, 0) { Player = 1 }]);
        Assert.Equal(file.Room("rc_den"), Room());
        // The pack killed (the test hook), the floor's door opens.
        Steps(w, 120, new TestKillCommand { Player = 1, All = true });
        var exit = file.Dungeon.Points[file.Point("rc_out")];
        Assert.Equal((exit.Room, 0), (Room(), Math.Abs(bodies.X[(int)me.Index] - exit.X) / 2000));
    }

    [Fact]
    public void ChestOfAKillInTheDungeonIsOpened()
    {
        var (w, _, me) = EnterRootcellar();
        var bodies = w.View<IBodyView>();
        // A lone wolf: the rootcellar's chest table is the root wolf's in this place.
        Ok(w, new SpawnMonsterCommand(bodies.X[(int)me.Index] + 1200, bodies.Y[(int)me.Index]));
        var wolf = bodies.EntityAt(Enumerable.Range(0, bodies.SlotCount).First(i => bodies.Kind[i] == BodyKind.Monster));
        LootChestSpawnedEvent? chest = null;
        for (int t = 0; t < 500 && chest is null; t++)
            chest = w.Step(t % 20 == 0 ? [new AttackCommand { Player = 1, Target = wolf }] : [])
                .Events.OfType<LootChestSpawnedEvent>().FirstOrDefault();
        var bag = w.View<IInventoryView>();
        int pelts = bag.At(me, 0).Count;
        Steps(w, 2, new OpenChestCommand(chest!.Chest) { Player = 1 });
        Assert.Equal((H("base:pelt"), pelts + 1), (bag.At(me, 0).Def, (int)bag.At(me, 0).Count));
    }

    [Fact]
    public void DescentRunDownIsRevivedForASpark()
    {
        var (w, level) = DenLevel();
        var zone = level.File.Zone;
        // data/descent/act1.json's lives and downs: 2 sparks, 1 second wind, 30 s to bleed out, up at 30 %.
        Ok(w, new RunLevelCommand(1, 1, 1, 2, 1, RunDownRules.Of(30_000, 30)),
            new RunCampCommand(42, H("tardale:act1"), 1, 2, KillShare.Whole, level.Landing!.Value),
            new JoinCommand(zone.SpawnX, zone.SpawnY) { Player = 1 }, new JoinCommand(zone.SpawnX + 800, zone.SpawnY) { Player = 2 });
        var bodies = w.View<IBodyView>();
        bodies.TryGetPlayer(1, out var a);
        bodies.TryGetPlayer(2, out var b);
        Ok(w, new SetPartyCommand(a, 1), new SetPartyCommand(b, 1), new MakeRunBodyCommand(a, 0), new MakeRunBodyCommand(b, 1));
        var run = w.View<IDescentView>();
        Assert.NotEqual(0u, run.Offer(a, 0));
        Ok(w, new RestoreRunDownCommand(b, Wisp: false, BleedTicks: 1000));
        var health = w.View<IHealthView>();
        Assert.True(health.IsDown((int)b.Index, w.Tick));
        Steps(w, 260, new ReviveCommand(b) { Player = 1 });
        Assert.Equal((false, 1), (health.IsDown((int)b.Index, w.Tick), run.Sparks));
    }
}
