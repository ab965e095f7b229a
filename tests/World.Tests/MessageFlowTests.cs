using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Tests;

/// <summary>A message is readable only in a later phase of the tick it is sent in: one test per
/// job whose message once went out after its reader had run.</summary>
public class MessageFlowTests : PilotWorld
{
    /// <summary>These commands, one a step, then 120 steps.</summary>
    static void Run(Simulation w, params Command[] commands)
    {
        OkEach(w, commands);
        for (int i = 0; i < 120; i++) w.Step();
    }

    static int Hp(Simulation w, EntityId e) => w.View<IHealthView>().Hp[(int)e.Index];

    [Fact]
    public void AWoundedPlayerAtTheHearthWarmsBackUp()
    {
        var w = Hooked(X, Y - 5000, out var me);
        Run(w, new TestHealthCommand(50) { Player = 1 });
        Assert.True(Hp(w, me) > 50);
    }

    [Fact]
    public void EatenBreadHealsAWoundedPlayer()
    {
        // Away from the hearth, so only the bread heals: 20% of 100 in two drips.
        var w = Hooked(X + 40_000, Y, out var me);
        Run(w, new TestHealthCommand(50) { Player = 1 }, new GrantItemIdBlockCommand(1, 100),
            new GrantItemCommand(me, H("base:bread"), 1, ItemSource.Admin, 0), new EatCommand(0) { Player = 1 });
        Assert.Equal(70, Hp(w, me));
    }

    [Fact]
    public void ASporePoolHurtsThePlayerStandingInIt()
    {
        var w = Hooked(X + 40_000, Y, out var me);
        Run(w, new TestHazardCommand(HazardKind.SporePool, 10) { Player = 1 });
        Assert.True(Hp(w, me) < w.View<IHealthView>().MaxHp[(int)me.Index]);
    }

    [Fact]
    public void ASavedCharactersBuildReachesItsStatsWhenLoaded()
    {
        var me = Join(1);
        Ok(new AdminLevelCommand(2) { Player = 1 });
        Steps(2);
        Ok(new AttributeSpendCommand(CoreAttribute.Lore) { Player = 1 });
        Ok(new LoadCharacterCommand(5, CharacterSections.Export(_w, me, 5), X, Y) { Player = 2 });
        Steps(1);
        _w.View<IBodyView>().TryGetPlayer(2, out var loaded);
        Assert.Equal(1, _w.View<IStatView>().At((int)loaded.Index, loaded.Generation).Lore);
    }

    [Fact]
    public void AKillPaysItsKillerExperience()
    {
        var w = Hooked(X, Y, out var me);
        Run(w, new SpawnCampCommand(X + 3000, Y, 0, 1, 20_000) { Species = H("tardale:root_wolf") }, new TestKillCommand { Player = 1 });
        Assert.True(w.View<IStatView>().At((int)me.Index, me.Generation).Xp > 0);
    }
}
