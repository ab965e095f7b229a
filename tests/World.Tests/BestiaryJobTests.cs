using Calrivan.Protocol;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

using static Calrivan.World.Tests.PilotWorld;

namespace Calrivan.World.Tests;

/// <summary>The shipped bestiary as the host places it: the pilot zone's camps, and the sunken mine's
/// and drowned crypt's encounters mounted on their files cut to tier 0. Each family's scripted attack
/// lands on a standing player; each boss's fight starts, runs a scripted phase and ends in its death.</summary>
public class BestiaryJobTests
{
    /// <summary>The action codes an attack takes: one, or one per repeat.</summary>
    static byte[] Codes(string attack) => MonsterAttackTable.Shipped.Of(attack) is { } a
        ? [.. Enumerable.Range((byte)a.Id, a.Repeats).Select(c => (byte)c)] : [];

    /// <summary>The pilot camp of this species spawned as the host spawns it, then player 1 joined
    /// <paramref name="awayMm"/> east of its first monster.</summary>
    static Simulation Camp(string species, int awayMm)
    {
        var camp = Pilot.Camps.Single(c => c.Species == species);
        var w = HgWorld.Create(7, zone: Pilot.Zone);
        Ok(w, new SpawnCampCommand(camp.X, camp.Y, camp.RadiusMm, camp.Count, camp.LeashMm) { Species = H(species), Level = camp.Level });
        var bodies = w.View<IBodyView>();
        int first = Enumerable.Range(0, bodies.SlotCount).First(i => bodies.Kind[i] == BodyKind.Monster);
        Ok(w, new JoinCommand(bodies.X[first] + awayMm, bodies.Y[first]) { Player = 1 });
        return w;
    }

    /// <summary>Steps until player 1 is hurt as a monster of the species lands one of these actions:
    /// in the live ticks of its strike, or on a charge's run; false when that never happens.</summary>
    static bool Hurts(Simulation w, string species, int steps, params byte[] actions)
    {
        var health = w.View<IHealthView>();
        var brain = w.View<IBrainView>();
        var bodies = w.View<IBodyView>();
        bodies.TryGetPlayer(1, out var me);
        bool Lands(int i) => brain.Species[i] == H(species) && actions.Contains(brain.Action[i])
            && (brain.Action[i] == MonsterAttacks.ChargeRunAction
                || brain.State[i] == MonsterState.Recover && MonsterAttacks.Of((AttackId)brain.Action[i]) is { } a
                    && a.RecoverTicks - (brain.StateUntilTick[i] - w.Tick) <= a.ActiveTicks);
        for (int t = 0, hp = health.Hp[(int)me.Index]; t < steps; t++, hp = health.Hp[(int)me.Index])
        {
            w.Step();
            if (health.Hp[(int)me.Index] < hp && Enumerable.Range(0, bodies.SlotCount).Any(i => bodies.Kind[i] == BodyKind.Monster && Lands(i)))
                return true;
        }
        return false;
    }

    [Theory]
    [InlineData("tardale:root_wolf", "tardale:root_wolf_lunge", 6000)]
    [InlineData("tardale:grey_wolf", "tardale:grey_wolf_rot_howl", 6000)]
    [InlineData("tardale:lynx", "tardale:lynx_pounce", 6000)]
    [InlineData("tardale:rotrat", "tardale:rotrat_nip", 6000)]
    [InlineData("tardale:sporecap", "tardale:sporecap_lob", 5000)]
    [InlineData("tardale:barkback", "tardale:barkback_slam", 6000)]
    public void CampMonsterStrikesAStandingPlayer(string species, string attack, int awayMm) =>
        Assert.True(Hurts(Camp(species, awayMm), species, 1500, Codes(attack)));

    [Fact]
    public void LivingStackOfTheCryptHallShedsOnAStandingPlayer() =>
        Assert.True(Hurts(Dungeon(DungeonFile.DrownedCryptPath, 23, 5).W, "tardale:living_stack", 1500, Codes("tardale:living_stack_shed")));

    [Fact]
    public void TarSowOfTheMinePenChargesAStandingPlayer() =>
        Assert.True(Hurts(Dungeon(DungeonFile.SunkenMinePath, 27, 5).W, "tardale:tar_sow", 1500, MonsterAttacks.ChargeRunAction));

    /// <summary>The boss of a dungeon's boss slot: its opening move lands, a blow past its phase line
    /// brings on its second phase, whose move lands too, and a last blow kills it and clears the slot.</summary>
    static void BossFight(string path, decimal x, decimal y, string slot, string boss, string opening, params string[] second)
    {
        var (w, file) = Dungeon(path, x, y);
        Assert.True(Hurts(w, boss, 1500, Codes(opening)));
        Ok(w, new TestBlowCommand(60) { Player = 1, Species = H(boss) });
        Assert.True(Hurts(w, boss, 1500, [.. second.SelectMany(Codes)]));
        Ok(w, new TestBlowCommand(100) { Player = 1, Species = H(boss) });
        w.Step();
        Assert.Equal(EncounterSlotState.Cleared, w.View<IDungeonView>().Slot(file.Slot(slot)));
    }

    [Fact]
    public void OldTaprootInTheMineHeartFightsItsRoomToItsDeath() =>
        BossFight(DungeonFile.SunkenMinePath, 47, 10, "sm_taproot", "tardale:old_taproot", "tardale:old_taproot_sweep",
            "tardale:old_taproot_eruption");

    [Fact]
    public void BloomMotherInTheCryptSumpFightsToItsDeath() =>
        BossFight(DungeonFile.DrownedCryptPath, 30, 8, "dc_mother", "tardale:bloom_mother", "tardale:bloom_mother_volley",
            "tardale:sump_mother_pool");

    /// <summary>A boss killed leaves the chest of its species' table for its dungeon.</summary>
    [Theory]
    [InlineData(DungeonFile.SunkenMinePath, 47, 10, "tardale:old_taproot")]
    [InlineData(DungeonFile.DrownedCryptPath, 30, 8, "tardale:bloom_mother")]
    public void BossKilledLeavesItsChest(string path, int x, int y, string boss)
    {
        var (w, _) = Dungeon(path, x, y);
        LootChestSpawnedEvent? chest = null;
        // A blow every 20 steps: those in its phase shift find it immune, and the first after it kills.
        for (int t = 0; t < 400 && chest is null; t++)
            chest = w.Step(t % 20 == 0 ? [new TestBlowCommand(100) { Player = 1, Species = H(boss) }] : [])
                .Events.OfType<LootChestSpawnedEvent>().FirstOrDefault();
        Assert.Equal(H(boss), chest?.Boss);
    }
}
