using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Tests;

/// <summary>A camp of root wolves as the host spawns it (SpawnCamp), on the pilot zone.</summary>
public class MonsterJobTests : PilotWorld
{
    [Fact]
    public void WolvesOfACampHurtAStandingPlayer()
    {
        var me = Join(1);
        Ok(new SpawnCampCommand(X + 3000, Y, 500, 3, 20_000) { Species = H("tardale:root_wolf") });
        var health = _w.View<IHealthView>();
        int full = health.Hp[(int)me.Index];
        Steps(600);
        Assert.True(health.Hp[(int)me.Index] < full);
    }

    [Fact]
    public void ARespawnedCampMonsterComesBackAtFullHealth()
    {
        Join(1);
        Ok(new SpawnCampCommand(X + 1200, Y, 0, 1, 20_000) { Species = H("tardale:root_wolf") });
        var bodies = _w.View<IBodyView>();
        var health = _w.View<IHealthView>();
        int wolf = Enumerable.Range(0, bodies.SlotCount).Single(i => bodies.Kind[i] == BodyKind.Monster);
        for (int k = 0; k < 100 && health.Hp[wolf] > 0; k++)
        {
            Do(new AttackCommand { Player = 1, Target = bodies.EntityAt(wolf) });
            Steps(30);
        }
        Assert.Equal(0, health.Hp[wolf]);
        // Walked off, the camp is due again 6000 ticks after its last death.
        Ok(new MoveCommand(-120, 0) { Player = 1 });
        Steps(6001);
        Assert.Equal(health.MaxHp[wolf], health.Hp[wolf]);
    }
}
