using Calrivan.Protocol;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

using static Calrivan.World.Tests.PilotWorld;

namespace Calrivan.World.Tests;

/// <summary>A dungeon's objects used in the sunken mine as the host makes its world (its zone file), and the
/// pilot zone's cave entered by its door (data/zones/pilot.json with its cave file).</summary>
public class DungeonObjectJobTests
{
    [Fact]
    public void MineObjectsAreUsedAndAFallenPlayerRisesAtTheLitRestHearth()
    {
        var file = DungeonFile.Load(DungeonFile.Find(DungeonFile.SunkenMinePath, [AppContext.BaseDirectory])!);
        var w = HgWorld.Create(7, tuning: new CombatTuning { TestHooks = true }, zone: file.Zone, dungeon: file.Dungeon);
        Ok(w, new JoinCommand(file.Zone.SpawnX, file.Zone.SpawnY) { Player = 1 });
        // Each object used from where it stands: the brand taken lights the lantern.
        void Use(string id, Command c)
        {
            var p = file.Dungeon.Points[file.Point(id)];
            Steps(w, 2, new WarpCommand(p.X, p.Y) { Player = 1 });
            Ok(w, c with { Player = 1 });
        }
        Use("sm_brand", new TakeBrandCommand(H("sm_brand")));
        Use("sm_lantern", new LightLanternCommand(H("sm_lantern")));
        Use("sm_vent", new TurnVentCommand(H("sm_vent")));
        Use("sm_rest", new LightHearthCommand(H("sm_rest")));
        var dungeon = w.View<IDungeonView>();
        Assert.All(new[] { "sm_lantern", "sm_vent", "sm_rest" }, id => Assert.True(dungeon.PointOn(file.Point(id))));
        // Back at the spawn, at 1 % health, a wolf's bite fells the player.
        Steps(w, 2, new WarpCommand(file.Zone.SpawnX, file.Zone.SpawnY) { Player = 1 }, new TestHealthCommand(1) { Player = 1 });
        w.View<IBodyView>().TryGetPlayer(1, out var me);
        Ok(w, new SpawnMonsterCommand(file.Zone.SpawnX + 1200, file.Zone.SpawnY));
        var health = w.View<IHealthView>();
        for (int t = 0; t < 500 && !health.IsDown((int)me.Index, w.Tick); t++) w.Step();
        // Felled alone, the wolf gone, the player rises where the down runs out: by the lit rest hearth.
        Steps(w, new CombatTuning().DownTicks + 5, new TestKillCommand { Player = 1 });
        var bodies = w.View<IBodyView>();
        var rest = file.Dungeon.Points[file.Point("sm_rest")];
        Assert.False(health.IsDown((int)me.Index, w.Tick));
        Assert.InRange(IntGeometry.DistSq(bodies.X[(int)me.Index], bodies.Y[(int)me.Index], rest.X, rest.Y),
            0, (long)file.Zone.RespawnRadiusMm * file.Zone.RespawnRadiusMm);
    }

    /// <summary>The refusals the objects rest on: a lantern lit with no brand in hand, a vent turned from out of
    /// reach, and an id that is no object of the kind asked for.</summary>
    [Fact]
    public void LanternWithoutABrandVentOutOfReachAndAWrongObjectAreRefused()
    {
        var file = DungeonFile.Load(DungeonFile.Find(DungeonFile.SunkenMinePath, [AppContext.BaseDirectory])!);
        var w = HgWorld.Create(7, zone: file.Zone, dungeon: file.Dungeon);
        var lantern = file.Dungeon.Points[file.Point("sm_lantern")];
        Ok(w, new JoinCommand(file.Zone.SpawnX, file.Zone.SpawnY) { Player = 1 });
        Steps(w, 2, new WarpCommand(lantern.X, lantern.Y) { Player = 1 });
        Assert.Equal("dungeon.no-brand dungeon.out-of-reach dungeon.no-such-object", string.Join(' ', w.Step([
            new LightLanternCommand(H("sm_lantern")) { Player = 1 }, new TurnVentCommand(H("sm_vent")) { Player = 1 },
            new TurnVentCommand(H("sm_lantern")) { Player = 1 }]).Commands.Select(c => c.RejectCode)));
    }

    /// <summary>A vent turned: the crypt's opens the sluice of its flooded entry, whose water runs out; the mine's
    /// sends the seam's fire to the heart's braziers while the Old Taproot holds its slot.</summary>
    [Fact]
    public void TurnedVentDrainsTheCryptFloodAndLightsTheTaprootsBraziers()
    {
        var (crypt, cf) = Dungeon(DungeonFile.DrownedCryptPath, 10, 8);
        var flood = cf.Dungeon.Points[cf.Point("dc_flood")];
        Steps(crypt, Surfaces.WaterTicks + 10, new TurnVentCommand(H("dc_vent")) { Player = 1 });
        Assert.NotEqual(SurfaceType.Water, crypt.View<ISurfaceView>().TypeAt(flood.X, flood.Y));
        var (mine, mf) = Dungeon(DungeonFile.SunkenMinePath, 10, 8);
        Steps(mine, 2, new TurnVentCommand(H("sm_vent")) { Player = 1 });
        var dungeon = mine.View<IDungeonView>();
        Assert.Equal(EncounterSlotState.Live, dungeon.Slot(mf.Slot("sm_taproot")));
        Assert.All(["nw", "ne", "se", "sw"], b => Assert.True(dungeon.PointOn(mf.Point("sm_heart_brazier_" + b))));
    }

    /// <summary>The mine's tar barrel lays no tar while clean, from the first tick, and lays it once spilled.</summary>
    [Fact]
    public void MineBarrelLaysTarOnlyOnceSpilled()
    {
        var (w, file) = Dungeon(DungeonFile.SunkenMinePath, 6, 2);
        var tar = file.Dungeon.Points[file.Point("sm_tar")];
        var surfaces = w.View<ISurfaceView>();
        Assert.NotEqual(SurfaceType.Tar, surfaces.TypeAt(tar.X, tar.Y));
        Steps(w, 2, new TestBarrelsCommand(TestBarrelsOp.Spill, 0) { Player = 1 });
        Assert.Equal(SurfaceType.Tar, surfaces.TypeAt(tar.X, tar.Y));
    }

    [Fact]
    public void CaveDoorOfThePilotZoneTakesAPlayerIntoTheCave()
    {
        var zone = ZoneFile.Load(ZoneFile.Find("", AppContext.BaseDirectory)!).Zone;
        var door = zone.Doors[zone.DoorIndex(H("base:pilot_cave_door"))];
        var w = HgWorld.Create(7, zone: zone);
        Ok(w, new JoinCommand(door.OuterX, door.OuterY) { Player = 1 });
        Steps(w, door.FadeTicks + 2, new UseDoorCommand(door.Id) { Player = 1 });
        var bodies = w.View<IBodyView>();
        bodies.TryGetPlayer(1, out var me);
        Assert.True(zone.Caves[door.Cave].Contains(bodies.X[(int)me.Index], bodies.Y[(int)me.Index]));
    }
}
