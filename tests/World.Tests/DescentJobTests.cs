using Calrivan.Protocol;
using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

using static Calrivan.World.Tests.PilotWorld;

namespace Calrivan.World.Tests;

/// <summary>Descent act 1 run as the host runs it, from data/descent/act1.json: each level laid from the act's
/// arenas in a world of its own, its objective drawn by the act's planner, the run's camp on the act's
/// economy.</summary>
public class DescentJobTests
{
    /// <summary>A run seed whose first level draws a clear and whose first camp offers base:mod_bark_skin.</summary>
    const ulong Seed = 22;

    static readonly DescentAct Act = DescentActFile.Load(DungeonFile.Find(DescentActFile.Act1Path, [AppContext.BaseDirectory])!);
    static readonly LevelRecipe Recipe = Act.Arenas.Recipe(Act.Run, Act.Levels);
    static readonly Dictionary<string, MonsterSpeciesDef> Species =
        HgContent.Shipped.All<MonsterSpeciesDef>("monsters").ToDictionary(s => s.Id);

    /// <summary>A level's world at this depth: the run's level and camp set, player 1 brought in at the
    /// spawn, a new run body, or with the record it left the level above with.</summary>
    static (Simulation W, EntityId Me) Enter(DescentLevel level, int depth, byte[]? record = null, ulong camp = Seed)
    {
        var zone = level.File.Zone;
        var w = HgWorld.Create(7, tuning: new CombatTuning { TestHooks = true }, zone: zone, dungeon: level.File.Dungeon);
        Ok(w, new RunLevelCommand(Act.Act, depth, Act.Levels, Act.Sparks, Act.SecondWinds, Act.Downs),
            new RunCampCommand(camp, H(Act.Economy), depth, 1, KillShare.Whole, level.Landing!.Value),
            record is null ? new JoinCommand(zone.SpawnX, zone.SpawnY) { Player = 1 }
                : new LoadCharacterCommand(1, record, zone.SpawnX, zone.SpawnY) { Player = 1 });
        w.View<IBodyView>().TryGetPlayer(1, out var me);
        if (record is null) Ok(w, new MakeRunBodyCommand(me));
        return (w, me);
    }

    static DescentLevel Level() =>
        DescentLevel.Build(LevelAssembler.Assemble(Recipe, Seed, 1, []).Pieces, Act.Arenas);

    /// <summary>The level's objective as the planner draws it, set with its packs; a clear, its marked
    /// pack killed (the test hook, in reach from the landing).</summary>
    static ObjectivePlan Cleared(Simulation w, DescentLevel level)
    {
        var plan = ObjectivePlan.For(Act, level, Seed, 1);
        Assert.Equal(ObjectiveKind.Clear, plan.Kind);
        Ok(w, [plan.Set, .. plan.Spawns(Act, 1, Species)]);
        Steps(w, 5, new TestKillCommand { Player = 1, All = true });
        return plan;
    }

    [Fact]
    public void DescentLevelIsClearedByItsObjectiveAndThePartyGoesDownItsStairs()
    {
        var level = Level();
        var (w, me) = Enter(level, 1);
        var plan = Cleared(w, level);
        Assert.True(w.View<IObjectiveView>().Done);
        // The stairs rise at the level's stair marks, and the party stands on the first.
        Ok(w, new SetStairsCommand(level.Stairs[0], level.Stairs[1], 2000, 0, 250, 0, 0));
        Steps(w, 5, new WarpCommand(level.Stairs[0].X, level.Stairs[0].Y) { Player = 1 });
        Assert.Equal(0, w.View<IStairsView>().Chosen);
        // Depth 2: the level below that stair, the runner brought down with its embers, and its objective.
        var down = StairChoices.For(Act, Recipe, Seed, 2, [], plan.Kind, 0, [], [])[0];
        var (w2, me2) = Enter(down.Level, 2, CharacterSections.Export(w, me, 1));
        var run = w2.View<IDescentView>();
        Assert.Equal((2, w.View<IDescentView>().Embers(me)), (run.Depth, run.Embers(me2)));
        Ok(w2, ObjectivePlan.For(Act, down.Level, down.Seed, 2, stairKind: down.Kind).Set);
    }

    /// <summary>The refusals a level rests on: stairs before the level has its objective, and a light on a level
    /// whose objective is a clear.</summary>
    [Fact]
    public void StairsBeforeTheObjectiveAndALightOnAClearAreRefused()
    {
        var level = Level();
        var (w, _) = Enter(level, 1);
        var stairs = new SetStairsCommand(level.Stairs[0], level.Stairs[1], 2000, 0, 250, 0, 0);
        Assert.Equal("descent.no-objective", w.Step([stairs]).Commands.Single().RejectCode);
        Ok(w, ObjectivePlan.For(Act, level, Seed, 1).Set);
        Assert.Equal("descent.not-light", w.Step([new LightObjectiveCommand(0) { Player = 1 }]).Commands.Single().RejectCode);
    }

    [Fact]
    public void ModifierBoughtAtTheCampGrowsItsHoldersHealth()
    {
        var level = Level();
        var (w, me) = Enter(level, 1);
        // The level's pay, standing on the landing, buys the offer.
        Cleared(w, level);
        var run = w.View<IDescentView>();
        int offer = Enumerable.Range(0, 3).Single(k => run.Offer(me, k) == H("base:mod_bark_skin"));
        var health = w.View<IHealthView>();
        int max = health.MaxHp[(int)me.Index];
        Steps(w, 3, new BuyModifierCommand(offer, BuyModifierCommand.FirstEmpty) { Player = 1 });
        Assert.Equal(max * 1060 / 1000, health.MaxHp[(int)me.Index]);
    }

    [Fact]
    public void ARunSavedWhileSplitShotIsHeldLoadsBack()
    {
        var level = Level();
        var (w, me) = Enter(level, 1, camp: 1);                  // camp seed 1 offers base:mod_split_shot second
        Cleared(w, level);
        Assert.Equal(H("base:mod_split_shot"), w.View<IDescentView>().Offer(me, 1));
        Steps(w, 3, new BuyModifierCommand(1, BuyModifierCommand.FirstEmpty) { Player = 1 });
        Assert.Equal(w.StateHash(), HgWorld.Load(w.Save()).StateHash());
    }

    /// <summary>Split shot, bought at the camp (seed 1's second offer): a full-drawn bow shot that lands also
    /// strikes the monster beside the one it hit; a snap strikes that one alone.</summary>
    [Theory]
    [InlineData(31, 2)]
    [InlineData(1, 1)]
    public void AFullDrawnShotWithSplitShotHeldStrikesASecondMonster(int draw, int struck)
    {
        var level = Level();
        var (w, me) = Enter(level, 1, camp: 1);
        Cleared(w, level);
        Steps(w, 3, new BuyModifierCommand(1, BuyModifierCommand.FirstEmpty) { Player = 1 });
        Steps(w, 16, new SwapWeaponCommand { Player = 1 });
        Steps(w, draw, new DrawCommand { Player = 1 });
        var bodies = w.View<IBodyView>();
        int x = bodies.X[(int)me.Index] + 1500, y = bodies.Y[(int)me.Index];
        var hits = w.Step([new SpawnMonsterCommand(x, y), new SpawnMonsterCommand(x, y + 1500), new ReleaseCommand(1000, 0) { Player = 1 }])
            .Events.OfType<SwingHitEvent>().ToList();
        for (int t = 0; t < 5; t++) hits.AddRange(w.Step().Events.OfType<SwingHitEvent>());
        Assert.Equal(struck, hits.Select(h => h.Monster).Distinct().Count());
    }
}
