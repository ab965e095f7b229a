using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Tests;

/// <summary>One test per job of the shipped work recipe, cooking, rendering and talent casts, at
/// the pilot zone's workbench and cooking pot (data/zones/pilot.json) and its renderer.</summary>
public class CraftJobTests : PilotWorld
{
    /// <summary>Steps until the next step is judged at <paramref name="ms"/> on the shared clock.</summary>
    void Until(long ms) { while (Rewind.StateMs(_w.Tick) < ms) _w.Step(); }

    static int Held(Simulation w, EntityId e, string item) =>
        Enumerable.Range(0, 24).Select(s => w.View<IInventoryView>().At(e, s)).Where(s => s.Def == H(item)).Sum(s => s.Count);

    [Fact]
    public void BowlIsWorkedAtTheBenchAndSalvaged()
    {
        var me = Join(1);
        Ok(new GrantItemIdBlockCommand(1, 100), new GrantItemCommand(me, H("base:plank"), 2, ItemSource.Admin, 0),
            new GrantItemCommand(me, H("tardale:copper_ore"), 1, ItemSource.Admin, 0));
        long at = Rewind.StateMs(_w.Tick);
        // The property slot's log swapped for copper ore, which carries its property.
        Ok(new CraftStartCommand(H("base:wooden_bowl")) { Player = 1, Property = H("tardale:copper_ore") });
        // Two dead-centre draws for a fine finish, then strikes, one a swing cycle, until the progress bar is full.
        for (int k = 0; k < 8 && Bag(me, 0).Def != H("base:wooden_bowl"); k++)
        {
            Until(at + 900 + k * 1200);
            Ok(new CraftActCommand(k < 2 ? CraftAction.Draw : CraftAction.Strike) { Player = 1, ViewMs = -1 });
        }
        Assert.True(Bag(me, 0).IsUnique);
        Assert.Equal((H("base:wooden_bowl"), H("tardale:copper_bound")), (Bag(me, 0).Def, Bag(me, 0).Property));
        // Salvaged, the bowl gives back half its planks.
        Ok(new SalvageCommand(0, Bag(me, 0).ItemId) { Player = 1 });
        Assert.Equal((H("base:plank"), (ushort)1), (Bag(me, 0).Def, Bag(me, 0).Count));
    }

    [Fact]
    public void PerchIsCookedAtThePot()
    {
        var me = Join(1, X + 2000, Y - 4000);                     // beside the cooking pot at (2, 5) m
        Ok(new GrantItemCommand(me, H("tardale:pond_perch"), 1, ItemSource.Admin, 0));
        Ok(new CraftStartCommand(H("tardale:grilled_perch")) { Player = 1 });
        Steps(100);
        Ok(new CraftBatchStepCommand { Player = 1 });
        Assert.Equal((H("tardale:grilled_perch"), (ushort)1), (Bag(me, 0).Def, Bag(me, 0).Count));
        var skills = _w.View<ISkillsView>();
        Assert.True(skills.Xp(me, skills.Skills.Select(s => s.Id).ToList().IndexOf("base:cooking")) > 0);
    }

    /// <summary>The part wanted is in the table of the species killed: the fang in the root wolf's,
    /// the antler in the barkback's.</summary>
    [Theory]
    [InlineData("tardale:rot_elk_antler", "tardale:rootwolf_fang", "tardale:root_wolf")]
    [InlineData("tardale:rootwolf_fang", "tardale:rot_elk_antler", "tardale:barkback")]
    public void PartsAreRenderedIntoAnotherOnceItsMonsterIsKilled(string from, string into, string species)
    {
        var w = Hooked(X, Y + 2000, out var me);                  // two metres from the renderer
        OkEach(w, new SpawnNpcsCommand(H("base:pilot")), new GrantItemCommand(me, H(from), 3, ItemSource.Admin, 0));
        var bodies = w.View<IBodyView>();
        var renderer = bodies.EntityAt(Enumerable.Range(0, bodies.SlotCount).Single(i =>
            bodies.Kind[i] == BodyKind.Npc && w.View<INpcView>().NpcAt(i, bodies.Generation[i])?.Id == "base:renderer"));
        var render = new RenderPartsCommand(renderer, 0, H(from), H(into)) { Player = 1 };
        Assert.Equal("craft.not-hunted", w.Step([render]).Commands.Single().RejectCode);
        OkEach(w, new SpawnCampCommand(X + 1200, Y + 2000, 0, 1, 20_000) { Species = H(species) }, new TestKillCommand { Player = 1 });
        for (int i = 0; i < 5; i++) w.Step();
        int parts = Held(w, me, into);
        OkEach(w, render);
        Assert.Equal((0, parts + 1), (Held(w, me, from), Held(w, me, into)));
    }

    [Fact]
    public void FreezeThunderclapAndEmberFieldAreCastAtAWolf()
    {
        var w = Hooked(X, Y, out var me);
        OkEach(w, new AdminLevelCommand(10) { Player = 1 });
        for (int i = 0; i < 2; i++) w.Step();
        // The ember tree's second tier opens at level 10 with five points in its first.
        string[] ranks = ["base:ember_fireball", "base:ember_fireball", "base:ember_fireball", "base:ember_flashpoint",
            "base:ember_coal_mend", "base:ember_field", "base:frost_ice_freeze", "base:storm_thunderclap"];
        OkEach(w, [.. ranks.Select(n => new TalentRankCommand(H(n)) { Player = 1 })]);
        OkEach(w, new AbilityBindCommand(0, AbilityKind.Talent, H("base:frost_ice_freeze")) { Player = 1 },
            new AbilityBindCommand(1, AbilityKind.Talent, H("base:storm_thunderclap")) { Player = 1 },
            new AbilityBindCommand(2, AbilityKind.Talent, H("base:ember_field")) { Player = 1 },
            new SpawnMonsterCommand(X + 1200, Y));
        var bodies = w.View<IBodyView>();
        int wolf = Enumerable.Range(0, bodies.SlotCount).Single(i => bodies.Kind[i] == BodyKind.Monster);
        var hp = w.View<IHealthView>().Hp;
        for (byte slot = 0; slot < 3; slot++)
        {
            int before = hp[wolf];
            OkEach(w, new TestFocusCommand(100) { Player = 1 },
                new TalentCastCommand(slot) { Player = 1, ViewMs = -1, Aim = CastAim.Toward(1, 0) });
            for (int i = 0; i < 120; i++) w.Step();
            Assert.True(hp[wolf] < before, $"bar slot {slot}");
        }
    }
}
